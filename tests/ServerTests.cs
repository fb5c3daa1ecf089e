/*
 * Unit tests that drive the static Server in-process on a port picked for each test, reusing the
 * connect and read helpers of ProgramTests. Each test stops the server at its end, because Server
 * is static and the next test starts it again.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace FTP_Server.Tests
{
    /// <summary>
    /// Calls the static Server directly on a free loopback port.
    /// </summary>
    public class ServerTests
    {
        static ServerTests()
        {
            // The server threads invoke the events with no null check.
            Server.OnConnected += client => { };
            Server.OnDisconnected += client => { };
            Server.OnReceived += (client, message) => { };
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the OS pick an unused port, which is read back and released
            // for Server to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void SendReachesLiveClientPastDeadOne()
        {
            int port = FreePort();
            Server.Start(IPAddress.Loopback, port);
            TcpClient dead = ProgramTests.Connect(out _, port);
            // The pauses let the server accept each client before the next step, so the dead
            // client is registered before the live one.
            Thread.Sleep(300);
            using TcpClient live = ProgramTests.Connect(out _, port);
            Thread.Sleep(300);

            dead.Close();
            // Sending once after the dead client closed, and again after a pause, checks that its
            // failed writes keep neither the live client nor the later send from getting data.
            Server.Send("first");
            Thread.Sleep(300);
            Server.Send("second");
            try
            {
                Assert.Contains("first", ProgramTests.Read(live, "second"));
            }
            finally
            {
                // Stopping in finally frees the port and the static state even when the assertion
                // fails.
                Server.Stop();
            }
        }

        [Fact]
        public void StopEndsServerAndFreesPort()
        {
            int port = FreePort();
            Server.Start(IPAddress.Loopback, port);
            using TcpClient client = ProgramTests.Connect(out _, port);

            Server.Stop();
            // A refused connection shows the listener is closed; starting again on the same port
            // shows that Stop released it.
            Assert.Throws<SocketException>(() => new TcpClient(AddressFamily.InterNetwork).Connect(IPAddress.Loopback, port));

            Server.Start(IPAddress.Loopback, port);
            Server.Stop();
        }
    }
}
