/*
 * End-to-end tests that launch the built server as a child process, connect to it over IPv4
 * loopback on port 4444, and check both its console output and what it sends back to clients. The
 * constructor starts the process and collects every output line into a shared buffer under a lock.
 * WaitForOutput polls that buffer, and Dispose kills the process so the next test can bind the
 * port again. Connect and Read are static so that ServerTests can reuse them on its own ports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The program always takes port 4444 and Server is static: no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FTP_Server.Tests
{
    /// <summary>
    /// Runs the built program as a user starts it, its standard input kept open as a console's is.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly Process program;

        private readonly StringBuilder output = new StringBuilder();

        public ProgramTests()
        {
            // Loads FTP_Server.dll from the test output directory through the dotnet host;
            // standard input is redirected but never closed, so the program keeps an open input,
            // as it would at a console.
            program = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "FTP_Server.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            });
            // Output arrives on a pool thread one line at a time, without its newline; appending
            // '\n' restores the line breaks that the multi-line texts in these tests depend on.
            program.OutputDataReceived += (sender, e) => { lock (output) output.Append(e.Data).Append('\n'); };
            program.BeginOutputReadLine();
        }

        public void Dispose()
        {
            program.Kill();
            // Waiting for exit ensures the process has ended and released port 4444 before the
            // next test starts another one.
            program.WaitForExit();
        }

        // Connects to the server, waiting for it to come up, and returns the client's endpoint as the server shows it.
        internal static TcpClient Connect(out string endPoint, int port = 4444)
        {
            // Each failure waits 200 ms, giving the program about 20 seconds to start listening;
            // once tries reaches 100 the filter is false and the SocketException escapes.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    TcpClient client = new TcpClient(AddressFamily.InterNetwork);
                    client.Connect(IPAddress.Loopback, port);
                    endPoint = client.Client.LocalEndPoint.ToString();
                    return client;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        private void WaitForOutput(string text)
        {
            // 150 polls 100 ms apart give the program about 15 seconds to print the text.
            for (int i = 0; i < 150; i++)
            {
                lock (output)
                    if (output.ToString().Contains(text))
                        return;
                Thread.Sleep(100);
            }
            Assert.Fail("Not shown: " + text + "\nOutput:\n" + output);
        }

        [Fact]
        public void ShowsConnectedClientAndItsMessage()
        {
            using TcpClient client = Connect(out string endPoint);
            WaitForOutput("Подключился клиент " + endPoint);

            client.GetStream().Write(Encoding.UTF8.GetBytes("привет, сервер"));
            WaitForOutput(endPoint + " сообщение:\nпривет, сервер\n");
        }

        [Fact]
        public void ServesClientsThatConnectSecondsApart()
        {
            TcpClient[] clients = new TcpClient[3];
            for (int i = 0; i < clients.Length; i++)
            {
                // The pause before each connection checks that clients arriving well after the
                // first are still accepted and heard.
                Thread.Sleep(1500);
                clients[i] = Connect(out string endPoint);
                WaitForOutput("Подключился клиент " + endPoint);
                clients[i].GetStream().Write(Encoding.UTF8.GetBytes("клиент " + i));
                WaitForOutput(endPoint + " сообщение:\nклиент " + i + "\n");
            }

            // A line written to the program's standard input is expected to reach every connected
            // client.
            program.StandardInput.WriteLine("to all");
            foreach (TcpClient client in clients)
                Assert.Contains("to all", Read(client, "to all"));
        }

        [Fact]
        public void AnnouncesClientThatLeftAndPingsTheRest()
        {
            using TcpClient staying = Connect(out string stayingEndPoint);
            TcpClient leaving = Connect(out string leavingEndPoint);
            WaitForOutput("Подключился клиент " + leavingEndPoint);

            leaving.Close();
            WaitForOutput("Отключился клиент " + leavingEndPoint);
            // Only the closed client may be reported as gone; the one still connected must not be.
            lock (output)
                Assert.DoesNotContain("Отключился клиент " + stayingEndPoint, output.ToString());
            Assert.Contains("PING", Read(staying, "PING"));
        }

        // Reads what the server sends until text has come; PING keeps coming, so the wait has its own end.
        internal static string Read(TcpClient client, string text)
        {
            StringBuilder received = new StringBuilder();
            byte[] buffer = new byte[1024];
            Stopwatch waited = Stopwatch.StartNew();
            // The socket timeout makes a blocked Read throw instead of hanging when nothing
            // arrives, while the stopwatch bounds the loop when data keeps coming without the
            // text.
            client.ReceiveTimeout = 15000;
            while (!received.ToString().Contains(text))
            {
                Assert.True(waited.Elapsed.TotalSeconds < 15, "Not received: " + text + "\nReceived: " + received);
                int size = client.GetStream().Read(buffer);
                // Zero bytes means the server closed the connection; without this check the loop
                // would spin until the time limit.
                Assert.NotEqual(0, size);
                received.Append(Encoding.UTF8.GetString(buffer, 0, size));
            }
            return received.ToString();
        }
    }
}
