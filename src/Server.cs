using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace FTP_Server
{
    /// <summary>
    /// One static listener serves the process; clients is changed by the accept, receive and ping
    /// threads and read by Send, each under lock (clients).
    /// </summary>
    class Server
    {
        private static Socket server;

        private static bool isStarted;

        private static List<Socket> clients;

        public delegate void onConnected(Socket user);
        public static event onConnected OnConnected;

        public delegate void onDisconnected(Socket user);
        public static event onDisconnected OnDisconnected;

        public delegate void onReceived(Socket user, string message);
        public static event onReceived OnReceived;

        // Потоки для приема подключений и приема сообщений
        private static Thread accept;

        private static Thread receive;

        private static Thread ping;

        public static void Start(IPAddress ip, int port)
        {
            // Объявление объекта для прослушивания клиентов
            server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // Присваиваем сокету локальную конечную точку
            server.Bind(new IPEndPoint(ip, port));

            // Указываем, что сокет занял прослушивание
            server.Listen(100);

            isStarted = true;

            clients = new List<Socket>();

            accept = new Thread(Accept);
            receive = new Thread(Receive);
            ping = new Thread(Ping);

            accept.Start();
            receive.Start();
            ping.Start();
        }

        /// <summary>
        /// Call only after Start, which creates accept, receive, ping and clients. Closing the listener
        /// first ends a blocked server.Accept with an exception; Stop returns once the threads have ended.
        /// </summary>
        public static void Stop()
        {
            isStarted = false;
            if (server != null)
            {
                server.Close();
                server = null;
            }
            accept.Join();
            receive.Join();
            ping.Join();
            clients.Clear();
        }

        private static void Accept()
        {
            while (isStarted)
            {
                try
                {
                    // Blocks until a client connects; any exception here or in a handler is
                    // swallowed and the loop waits for the next client.
                    Socket client = server.Accept();
                    lock (clients)
                        clients.Add(client);
                    OnConnected.Invoke(client);
                }
                catch { }
            }
        }

        private static void Receive()
        {
            while (isStarted)
            {
                // Если список клиентов пуст, пропускаем шаг
                if (clients.Count == 0)
                    Thread.Sleep(1000);

                // Перебираем список клиентов
                lock (clients)
                    for (int i = 0; i < clients.Count; i++)
                    {
                        Socket client = clients[i];
                        try
                        {
                            // Если в буфере есть доступные данные
                            int receiveSize = client.Available;
                            // Checking Available first keeps Receive from blocking on an idle client
                            // and stalling the rest.
                            if (receiveSize > 0)
                            {
                                // Создаем буфер и получаем данные
                                byte[] msg = new byte[client.ReceiveBufferSize];
                                int received = client.Receive(msg);
                                string message = Encoding.UTF8.GetString(msg, 0, received);
                                OnReceived.Invoke(client, message);
                            }
                        }
                        catch
                        {
                            // Отключаем клиента
                            clients.RemoveAt(i);
                            // RemoveAt shifts later clients down one place; stepping i back keeps the
                            // next one from being skipped.
                            i--;
                            if (client != null)
                            {
                                OnDisconnected.Invoke(client);
                                client.Close();
                            }
                        }
                    }
            }
        }

        /// <summary>
        /// Broadcasts to every client; a client whose send fails is skipped, and Send itself
        /// removes no client.
        /// </summary>
        public static void Send(string mes)
        {
            lock (clients)
                for (int i = 0; i < clients.Count; i++)
                {
                    try
                    {
                        clients[i].Send(Encoding.UTF8.GetBytes(mes));
                    }
                    catch { }
                }
        }

        private static void Ping()
        {
            while (isStarted)
            {
                if (clients.Count == 0)
                    Thread.Sleep(5000);

                lock (clients)
                    for (int i = 0; i < clients.Count; i++)
                    {
                        Socket client = clients[i];
                        try
                        {
                            client.Send(Encoding.UTF8.GetBytes("PING"));
                        }
                        catch
                        {
                            // Отключаем клиента
                            clients.RemoveAt(i);
                            i--;
                            OnDisconnected.Invoke(client);
                            client.Close();
                        }
                    }

                Thread.Sleep(5000);
            }
        }
    }
}
