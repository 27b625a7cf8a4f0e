using System.Linq;
using System.Threading;
using Xunit;

namespace Desktop.Tests
{
    public class SyncerTests
    {
        private static MainWindow Window(string userId)
        {
            return Fixture.Run(() => new MainWindow(
                new User(userId, "tok-" + userId, "f", "ws://localhost:9020/websocket", "ws://localhost:9020/notify", false, false)));
        }

        private static string Page(MainWindow window)
        {
            return Fixture.Run(() => Listener.PageText(window.WebView));
        }

        private static int Open(SocketServer server)
        {
            return server.Connections.Count(connection => connection.Open);
        }

        [Fact]
        public void MessagesReachThePageWithTheConnectionHeaders()
        {
            Fixture.Reset();
            using (var server = new SocketServer(9020))
            {
                var window = Window("s1");
                Fixture.WaitFor(() => Page(window).Contains("onWebSocketConnection(true)"));
                var connection = server.Connections.Single();
                Assert.Equal("Bearer tok-s1", connection.Headers["Authorization"]);
                Assert.Equal(DeviceVersion.Instance().GetDeviceVersion(), connection.Headers["X-Jaltetra-Device-Version"]);

                // Opcode 2 is a binary frame; bytes 1, 2, 3 reach the page Base64-encoded as AQID.
                connection.Send(2, new byte[] { 1, 2, 3 });

                Fixture.WaitFor(() => Page(window).Contains("onWebSocketMessage('AQID')"));
                // Disconnected before the server goes away, since a server-side close is followed
                // by a reconnect.
                Fixture.Run(() => window.Syncer.Disconnect());
            }
        }

        /// <summary>
        /// One window's socket is closed by the server, the other's by Disconnect; only the first
        /// comes back, after the code's reconnect period.
        /// </summary>
        [Fact]
        public void AClosedConnectionComesBackButADisconnectedOneDoesNot()
        {
            Fixture.Reset();
            using (var server = new SocketServer(9020))
            {
                var closed = Window("s2");
                Fixture.WaitFor(() => Open(server) == 1);
                var disconnected = Window("s3");
                Fixture.WaitFor(() => Open(server) == 2);

                // Index 0 is s2's socket, because s3 was created only after one connection was
                // open.
                server.Connections[0].Send(8, new byte[0]);
                Fixture.Run(() => disconnected.Syncer.Disconnect());

                Fixture.WaitFor(() => Page(closed).Contains("onWebSocketConnection(false)"));
                Fixture.WaitFor(() => Open(server) == 0);
                // A reconnect adds a third connection, allowed up to 30 seconds.
                Fixture.WaitFor(() => server.Connections.Length == 3, 30);
                // The pause gives any reconnect from s3 time to show before open sockets are
                // counted.
                Thread.Sleep(1000);
                Assert.Equal("Bearer tok-s2", server.Connections[2].Headers["Authorization"]);
                Assert.Equal(1, Open(server));
                Fixture.Run(() => closed.Syncer.Disconnect());
            }
        }
    }
}
