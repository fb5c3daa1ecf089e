/*
 * Runs a console front end for the static Server. It subscribes handlers that print each client's
 * endpoint on connect, disconnect and receive, starts listening on loopback port 4444, then
 * broadcasts every typed console line to all connected clients.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace FTP_Server
{
    class Program
    {
        static void Main(string[] args)
        {
            // Subscribe before Start, because the accept and receive threads call these events
            // with Invoke as soon as they run.
            Server.OnConnected += Server_OnConnected;
            Server.OnDisconnected += Server_OnDisconnected;
            Server.OnReceived += Server_OnReceived;

            Server.Start(IPAddress.Loopback, 4444);

            // Loops forever, so the server is never stopped from here.
            while (true)
                Server.Send(Console.ReadLine());
        }

        static void Server_OnDisconnected(Socket client)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("Отключился клиент {0}", client.RemoteEndPoint.ToString());
            // Console colour is process-wide, so each handler resets it to white after printing.
            Console.ForegroundColor = ConsoleColor.White;
        }

        static void Server_OnConnected(Socket client)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("Подключился клиент {0}", client.RemoteEndPoint.ToString());
            Console.ForegroundColor = ConsoleColor.White;
        }

        static void Server_OnReceived(Socket client, string mes)
        {
            Console.WriteLine("\n\t{0} сообщение:",client.RemoteEndPoint.ToString());
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(mes);
            Console.ForegroundColor = ConsoleColor.White;
        }
    }
}
