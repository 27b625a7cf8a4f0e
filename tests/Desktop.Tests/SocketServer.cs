/*
 * Test helper: a WebSocket server on 127.0.0.1 (Mono's HttpListener has no WebSocket support). It
 * records each handshake's headers, can send a binary message or a close to a connection, and
 * tells which connections are still open.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Desktop.Tests
{
    class SocketServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly List<Connection> _connections = new List<Connection>();

        /// <summary>
        /// One accepted client; Open turns false once its read loop ends, by a close frame or a
        /// dropped stream.
        /// </summary>
        public class Connection
        {
            public NameValueCollection Headers = new NameValueCollection();
            public Stream Stream;
            public bool Open = true;

            public void Send(byte opcode, byte[] payload)
            {
                // 0x80 sets the final-frame bit; the length sits in one byte with no extended
                // length or mask, so frames are well formed for payloads of at most 125 bytes.
                var frame = new byte[] { (byte) (0x80 | opcode), (byte) payload.Length }.Concat(payload).ToArray();
                // Locks the connection so frames written from the test thread and the read loop's
                // close reply do not interleave.
                lock (this)
                {
                    Stream.Write(frame, 0, frame.Length);
                }
            }
        }

        public SocketServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    // Each client is served on its own task, so a blocked read never stops
                    // accepting.
                    Task.Run(() => Serve(client));
                }
            });
        }

        public Connection[] Connections
        {
            get
            {
                lock (_connections)
                {
                    return _connections.ToArray();
                }
            }
        }

        private void Serve(TcpClient client)
        {
            var connection = new Connection { Stream = client.GetStream() };
            var reader = new BinaryReader(connection.Stream);
            var line = new StringBuilder();
            // Reads one byte at a time until the blank line ending the handshake, so no frame
            // bytes are consumed early.
            while (!line.ToString().EndsWith("\r\n\r\n"))
            {
                line.Append((char) reader.ReadByte());
            }
            // Skip(1) drops the request line; a header repeated later overwrites the earlier
            // value.
            foreach (var header in line.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(1))
            {
                var parts = header.Split(new[] { ": " }, 2, StringSplitOptions.None);
                connection.Headers[parts[0]] = parts[1];
            }
            // The accept value is the SHA-1 of the client's key plus the fixed GUID, in Base64, as
            // the WebSocket handshake requires.
            var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(
                connection.Headers["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n" +
                "Connection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            connection.Stream.Write(response, 0, response.Length);
            lock (_connections)
            {
                _connections.Add(connection);
            }
            try
            {
                while (true)
                {
                    var opcode = reader.ReadByte() & 0x0f;
                    var length = reader.ReadByte() & 0x7f;
                    // Skips any extended length, the 4-byte mask key and a short payload; a 5-byte
                    // frame reads 4 + 5 = 9 bytes.
                    reader.ReadBytes((length == 126 ? 2 : length == 127 ? 8 : 0) + 4 + (length < 126 ? length : 0));
                    if (opcode == 8)
                    {
                        // A close from the client is answered with an empty close before the
                        // socket is shut.
                        connection.Send(8, new byte[0]);
                        break;
                    }
                }
            }
            catch (IOException)
            {
            }
            connection.Open = false;
            client.Close();
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
