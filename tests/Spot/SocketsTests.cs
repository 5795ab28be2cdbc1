/*
 * Runs the socket layer end to end on the loopback address. One SocketServer listens, a second
 * connects to it as a client, and packets flow both ways through Listener callbacks. Listener
 * turns status, connection and receive callbacks into a wait handle, a counter and a blocking
 * queue, so the test thread can wait with timeouts while socket threads report. Other tests write
 * a LauncherPacket to bytes and read it back through InterfaceSocket, and check that TEA
 * encryption round-trips and refuses bad input.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using Spot.Common;
using Spot.Common.Wrappers;
using Spot.Sockets;
using Xunit;

namespace Tests.SpotLibrary
{
    public class SocketsTests
    {
        private const string Key = "Please enter here your installer code";

        private class Listener : ISocketServerListener
        {
            /// <summary>
            /// Set once the server reports it is ready, before the client connects.
            /// </summary>
            public readonly ManualResetEventSlim Ready = new ManualResetEventSlim();
            /// <summary>
            /// Incremented with Interlocked because connection callbacks arrive on socket threads.
            /// </summary>
            public int Connects;
            public readonly BlockingCollection<Tuple<string, LauncherPacket>> Received = new BlockingCollection<Tuple<string, LauncherPacket>>();

            public void ServerStatus(bool ready)
            {
                if (ready) Ready.Set();
            }

            public void SocketStatus(string peerId, bool connected)
            {
                if (connected) Interlocked.Increment(ref Connects);
            }

            public void SocketReceive(string peerId, LauncherPacket packet)
            {
                Received.Add(Tuple.Create(peerId, packet));
            }
        }

        [Fact]
        public void ClientSendsEncryptedCommandToListeningServer()
        {
            var logger = new SpotSocketsLoggerWrapper();
            var serverListener = new Listener();
            var server = new SocketServer(logger, serverListener);
            var clientListener = new Listener();
            // The client gets its own peer id, client-peer; the server reports it as the sender
            // and later uses it as the address for replies.
            var client = new SocketServer(logger, clientListener, "client-peer", new SocketFactory(), new PeerThreadFactory(), new ConcurrentDictionary<string, PeerThread>());
            try
            {
                server.StartServer();
                Assert.True(serverListener.Ready.Wait(5000));

                // The client registers the server under the name service, which Send then uses to
                // pick the connection.
                client.ConnectClient("service", "127.0.0.1", server.Port);
                Assert.True(client.Send("service", LauncherServiceCmd.COPY_FILE, new TEA(Key).Encrypt("CopyFile$a$b")));

                Assert.True(serverListener.Received.TryTake(out var received, 5000));
                Assert.Equal("client-peer", received.Item1);
                Assert.Equal((byte)LauncherServiceCmd.COPY_FILE, received.Item2.Cmd);
                // Only the data is encrypted; the command arrives as a plain byte that is compared
                // with Cmd directly.
                Assert.Equal("CopyFile$a$b", Encoding.UTF8.GetString(new TEA(Key).Decrypt(received.Item2.Data)));

                // A large packet that arrives in two segments is read whole.
                using (var raw = new System.Net.Sockets.TcpClient("127.0.0.1", server.Port))
                {
                    byte[] bytes = new LauncherPacket(logger, (byte)LauncherServiceCmd.COPY_FILE, "raw-peer", new byte[100000]).GetBytes();
                    // The first 50000 bytes go out, then a 200 ms pause, then the rest, so the
                    // reader sees a partial packet first; one packet with all 100000 data bytes
                    // must still arrive.
                    raw.GetStream().Write(bytes, 0, 50000);
                    Thread.Sleep(200);
                    raw.GetStream().Write(bytes, 50000, bytes.Length - 50000);
                    Assert.True(serverListener.Received.TryTake(out var large, 5000));
                    Assert.Equal(100000, large.Item2.Data.Length);
                }

                // A second connection under the same peer id ends and leaves the first one served.
                int connects = serverListener.Connects;
                using (var duplicate = new System.Net.Sockets.TcpClient("127.0.0.1", server.Port))
                {
                    byte[] hello = new LauncherPacket(logger, LauncherPacket.HELLO, "client-peer", new byte[0]).GetBytes();
                    duplicate.GetStream().Write(hello, 0, hello.Length);
                    // Waits until the server has counted the duplicate connection before that
                    // connection is closed.
                    Assert.True(SpinWait.SpinUntil(() => serverListener.Connects > connects, 5000));
                }
                Thread.Sleep(1000);
                // This send succeeds and its reply reaches clientListener, so client-peer still
                // maps to the first connection.
                Assert.True(server.Send("client-peer", LauncherServiceCmd.COPY_FILE, new byte[] { 1 }));
                Assert.True(clientListener.Received.TryTake(out var answer, 5000));
            }
            finally
            {
                // Stopped in finally so the listening port and socket threads are released even
                // when an assertion fails.
                client.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void PacketWrittenIsReadBack()
        {
            var packet = new LauncherPacket(new SpotSocketsLoggerWrapper(), LauncherPacket.PING, "peer-1", new byte[] { 1, 2, 3 });

            // CreateFrom reads the packet straight from the socket interface, which is fed here
            // with the bytes GetBytes produced.
            var read = LauncherPacket.CreateFrom(new InterfaceSocket(packet.GetBytes()), new SpotSocketsLoggerWrapper());

            Assert.Equal(LauncherPacket.PING, read.Cmd);
            Assert.Equal("peer-1", read.FromPeerId);
            Assert.Equal(new byte[] { 1, 2, 3 }, read.Data);
        }

        [Fact]
        public void TeaRoundTripsAndRejectsBadInput()
        {
            var tea = new TEA(Key);
            byte[] crypt = tea.Encrypt("KeepAlive$True$user$Launcher$False");

            // The ciphertext holds an odd number of four-byte words.
            Assert.Equal(1, (crypt.Length / 4) % 2);
            Assert.Equal("KeepAlive$True$user$Launcher$False", Encoding.UTF8.GetString(tea.Decrypt(crypt)));
            // A different key must not give back the plaintext.
            Assert.NotEqual("KeepAlive$True$user$Launcher$False", Encoding.UTF8.GetString(new TEA("another key of 16+ bytes").Decrypt(crypt)));
            // Eight arbitrary bytes are refused with an exception rather than decrypted.
            Assert.Throws<Exception>(() => tea.Decrypt(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }));
            // A five-character key is refused when the TEA is built.
            Assert.Throws<Exception>(() => new TEA("short"));
        }

        /// <summary>
        /// Hands out a byte array in the pieces the reader asks for, as a socket would.
        /// </summary>
        private class InterfaceSocket : ISocket
        {
            private readonly MemoryStream _stream;

            public InterfaceSocket(byte[] bytes)
            {
                _stream = new MemoryStream(bytes);
            }

            public System.Net.EndPoint RemoteEndPoint => null;
            public System.Net.EndPoint LocalEndPoint => null;
            public bool NoDelay { set { } }
            public void Connect(System.Net.IPEndPoint remoteEndpoint) { }
            public void Close() { }
            /// <summary>
            /// Returns at most buffer.Length bytes, and 0 once the array is used up, like a socket
            /// whose peer has finished sending.
            /// </summary>
            public int Receive(byte[] buffer) => _stream.Read(buffer, 0, buffer.Length);
            /// <summary>
            /// Reports every byte as sent without storing anything.
            /// </summary>
            public int Send(byte[] buffer) => buffer.Length;
            public void Bind(System.Net.IPEndPoint endpointToBind) { }
            public void SetSocketOption(System.Net.Sockets.SocketOptionLevel optionLevel, System.Net.Sockets.SocketOptionName optionName, bool optionValue) { }
            public void Shutdown(System.Net.Sockets.SocketShutdown how) { }
            public void Listen(int backlog) { }
            public SocketAdapter Accept() => null;
        }
    }
}
