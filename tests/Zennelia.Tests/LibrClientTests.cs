/*
 * Exercises the client classes against a loopback TcpListener on a port the OS picks. The listener
 * is started in the constructor and stopped in Dispose. For each TCP test, ConnectedClient
 * connects a MyClient and hands back the server-side socket as the peer. The tests cover sending,
 * reading up to ETX, Modbus header-driven reads, the DataReceived event, split TCP reads,
 * reconnecting after Close, the TcpClientChanal text channel, and UDP request/answer through
 * SocketUdpClientServer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zennelia.CmdBuilder;
using Zennelia.Libr.Client;
using Zennelia.Libr.Client.Models;

namespace Zennelia.Tests
{
    public class LibrClientTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port, read back through Port once the listener has
        /// started.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public LibrClientTests()
        {
            _listener.Start();
        }

        private int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Dispose()
        {
            _listener.Stop();
        }

        private MyClient ConnectedClient(out Socket peer)
        {
            var client = new MyClient();
            client.Connect("127.0.0.1", Port);
            // AcceptSocket blocks until the client's connection arrives, so Connect must come
            // first.
            peer = _listener.AcceptSocket();
            return client;
        }

        [Fact]
        public void MyClientSendsAndReceivesAMessageUpToEtx()
        {
            var client = ConnectedClient(out var peer);
            using (peer)
            {
                client.Send(Encoding.ASCII.GetBytes("GetCfg"));
                var buffer = new byte[6];
                Assert.Equal(6, peer.Receive(buffer));
                Assert.Equal("GetCfg", Encoding.ASCII.GetString(buffer));

                peer.Send(Encoding.ASCII.GetBytes("\u0002,OK,\u0003,tail"));

                // Only the bytes up to and including ETX are returned; the trailing ",tail" is not
                // part of the message.
                Assert.Equal("\u0002,OK,\u0003", Encoding.ASCII.GetString(client.RecvMessage(1000)));
                client.Close();
            }
        }

        [Fact]
        public void ModuleAnswersGetCfgAsConfigModulesReadsIt()
        {
            var client = ConnectedClient(out var peer);
            using (peer)
            {
                var request = TCmdBuilder.CreateCmd(Token.Stx, Token.Etx, "TM_DPGSM", "999999911", "GetCfg", "", true, true, false);
                client.Send(Encoding.ASCII.GetBytes(request));

                var buffer = new byte[request.Length];
                var read = 0;
                // One Receive may return fewer bytes than were sent, so the loop keeps reading
                // until the whole request is in; request.Length equals its byte count because
                // ASCII uses one byte per character.
                while (read < buffer.Length)
                    read += peer.Receive(buffer, read, buffer.Length - read, SocketFlags.None);
                var asked = new AntlrParser().ParseNew(Encoding.ASCII.GetString(buffer));
                // 9999999 and 11 are the two id parts, matching the request's "999999911" under
                // the same split the first test file shows for 42 and 3.
                var answer = new Message { Header = new Header("TM_DPGSM", 9999999, 11, DateTime.Now, asked.Header.Cmd, "OK") };
                peer.Send(Encoding.ASCII.GetBytes(answer.ToString()));

                var parser = new AntlrParser();
                var message = parser.ParseNew(Encoding.ASCII.GetString(client.RecvMessage(1000)));

                Assert.False(parser.HasError);
                Assert.Contains("GetCfg", message.Header.Cmd);
                Assert.Contains("OK", message.Header.Indication);
                client.Close();
            }
        }

        [Fact]
        public void MyClientErrorPaths()
        {
            // Assert.Throws matches the exact type, so BeginReadAnswer on an unconnected client
            // must throw plain Exception.
            Assert.Throws<Exception>(() => new MyClient().BeginReadAnswer(16));

            var client = ConnectedClient(out var peer);
            using (peer)
            {
                peer.Send(Encoding.ASCII.GetBytes("\u0002,no end"));

                // No ETX arrives, so after the 300 ms timeout RecvMessage returns whatever was
                // read.
                Assert.Equal("\u0002,no end", Encoding.ASCII.GetString(client.RecvMessage(300)));
                client.Close();
                Assert.False(client.IsConnected);
            }

            // After Close, Send is expected to connect again to the same endpoint, which the
            // listener then accepts as a new connection.
            client.Send(Encoding.ASCII.GetBytes("GetCfg"));
            using (var again = _listener.AcceptSocket())
            {
                var buffer = new byte[6];
                Assert.Equal(6, again.Receive(buffer));
                client.Close();
            }
        }

        [Fact]
        public async Task SocketClientCollectsASplitReplyAndReconnects()
        {
            var client = new SocketClient(ProtocolType.Tcp);
            client.Connect("127.0.0.1", Port);
            using (var peer = _listener.AcceptSocket())
            {
                client.ReceiveTimeout = 2000;
                peer.Send(Encoding.ASCII.GetBytes("ab"));
                // The second half arrives about 200 ms later, well inside the 2000 ms
                // ReceiveTimeout, so Receive must keep reading until all four bytes are in.
                var later = Task.Delay(200).ContinueWith(t => peer.Send(Encoding.ASCII.GetBytes("cd")));
                var buffer = new byte[4];

                Assert.Equal(4, client.Receive(buffer, 4));
                Assert.Equal("abcd", Encoding.ASCII.GetString(buffer));
                // Awaiting the delayed send makes sure it has finished before the peer socket is
                // disposed.
                await later;
            }

            // Connect without arguments reuses the host and port from the earlier call.
            client.Connect();
            Assert.True(client.Connected);
            using (_listener.AcceptSocket())
            {
                client.Close();
            }
        }

        [Fact]
        public void SocketClientUdpTakesWholeDatagramsAfterConnectingAgain()
        {
            var port = FreeUdpPort();
            var client = new SocketClient(ProtocolType.Udp);
            client.Connect("127.0.0.1", port);
            // Connect is called a second time on the same endpoint, and the socket must still work
            // afterwards.
            client.Connect("127.0.0.1", port);
            client.ReceiveTimeout = 2000;

            client.Send(Encoding.ASCII.GetBytes("hello"));
            var buffer = new byte[5];

            // The datagram sent to the port is expected to come back to this same client, whole,
            // in a single Receive.
            Assert.Equal(5, client.Receive(buffer, 5));
            Assert.Equal("hello", Encoding.ASCII.GetString(buffer));
            client.Close();
        }

        [Fact]
        public void RecvModbusReadsTheHeaderAndTheLengthItGives()
        {
            var client = ConnectedClient(out var peer);
            using (peer)
            {
                // The first six bytes form a Modbus TCP header whose last two bytes give length 3,
                // so 6 + 3 = 9 bytes are returned and the final 9, 9 are left unread.
                peer.Send(new byte[] { 0, 1, 0, 0, 0, 3, 1, 3, 0, 9, 9 });

                Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 3, 1, 3, 0 }, client.RecvModbus(1000));
                client.Close();
            }
        }

        [Fact]
        public async Task BeginReadAnswerRaisesDataReceived()
        {
            var client = ConnectedClient(out var peer);
            using (peer)
            {
                var received = new TaskCompletionSource<byte[]>();
                // TrySetResult ignores any later call, so a second DataReceived event cannot
                // throw.
                client.DataReceived += buffer => received.TrySetResult(buffer);

                client.BeginReadAnswer(16);
                peer.Send(new byte[] { 7, 8, 9 });

                // Racing against a five-second delay makes the test fail rather than hang if the
                // event never fires.
                Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(5000)));
                Assert.Equal(new byte[] { 7, 8, 9 }, await received.Task);
                client.Close();
            }
        }

        [Fact]
        public void TcpClientChanalWritesAndReadsToTheEndMark()
        {
            var chanal = new TcpClientChanal();
            // The list holds host, port and a timeout in milliseconds.
            chanal.Init(new List<string> { "127.0.0.1", Port.ToString(), "2000" });
            chanal.Open();
            using (var peer = _listener.AcceptSocket())
            {
                chanal.Write("ping\n");
                var buffer = new byte[5];
                Assert.Equal(5, peer.Receive(buffer));
                Assert.Equal("ping\n", Encoding.ASCII.GetString(buffer));

                peer.Send(Encoding.ASCII.GetBytes("pong\rnext"));

                // ReadTo returns the text before the mark and consumes the mark, so "next" stays
                // buffered.
                Assert.Equal("pong", chanal.ReadTo("\r"));
                Assert.Throws<ArgumentException>(() => chanal.ReadTo(""));

                peer.Shutdown(SocketShutdown.Send);
                // Once the peer stops sending, ReadTo returns the rest without finding the mark.
                Assert.Equal("next", chanal.ReadTo("\r"));
                chanal.Dispose();
            }

            var untimed = new TcpClientChanal();
            // A timeout of "0" must still let Open connect; the listener's backlog takes the
            // connection without AcceptSocket.
            untimed.Init(new List<string> { "127.0.0.1", Port.ToString(), "0" });
            untimed.Open();
            Assert.True(untimed.IsConnected);
            untimed.Dispose();
        }

        [Fact]
        public void TcpClientChanalOpenFailsWhenNobodyListens()
        {
            var port = Port;
            // Stopping the listener first leaves the port with nobody listening, so the connection
            // is refused.
            _listener.Stop();
            var chanal = new TcpClientChanal();
            chanal.Init(new List<string> { "127.0.0.1", port.ToString(), "2000" });

            var error = Assert.Throws<Exception>(() => chanal.Open());

            Assert.StartsWith("Невозможно установить соединение", error.Message);
            Assert.False(chanal.IsConnected);
        }
    
        /// <summary>
        /// The probe binds to port 0, reads the port the OS gave it and releases it for the test to
        /// use.
        /// </summary>
        private static int FreeUdpPort()
        {
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        [Fact]
        public void UdpRequestIsAnsweredByThePeer()
        {
            var port = FreeUdpPort();
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var peerPort = ((IPEndPoint)peer.Client.LocalEndPoint).Port;
                var socket = new SocketUdpClientServer(port);
                var cmd = Encoding.ASCII.GetBytes("GetSelfTestData:1:1");

                socket.SendTo(cmd, cmd.Length, "127.0.0.1", peerPort);
                var from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal("GetSelfTestData:1:1", Encoding.ASCII.GetString(peer.Receive(ref from)));
                // The reply's source port equals the port given to the constructor, so that port
                // is the local port used for sending.
                Assert.Equal(port, from.Port);
                peer.Send(new byte[] { 1, 2, 3 }, 3, from);

                Assert.Equal(new byte[] { 1, 2, 3 }, socket.Receive(port, 2000));
                socket.Close();
            }
        }

        [Fact]
        public void UdpRetryAfterTimeoutAndCloseStillReachesThePeer()
        {
            var port = FreeUdpPort();
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var peerPort = ((IPEndPoint)peer.Client.LocalEndPoint).Port;
                var socket = new SocketUdpClientServer(port);
                var cmd = Encoding.ASCII.GetBytes("GetModulsTestData:11:70:1");
                socket.SendTo(cmd, cmd.Length, "127.0.0.1", peerPort);

                // No reply arrives within 200 ms, so ReceiveFrom returns an empty array.
                Assert.Empty(socket.ReceiveFrom(200));
                socket.Close();

                // SendTo after Close is expected to work again from the same local port.
                socket.SendTo(cmd, cmd.Length, "127.0.0.1", peerPort);
                var from = new IPEndPoint(IPAddress.Any, 0);
                peer.Receive(ref from);
                // The first Receive takes the datagram from before Close; the second takes the
                // retry, whose source port is then checked.
                peer.Receive(ref from);
                Assert.Equal(port, from.Port);
                peer.Send(new byte[] { 4 }, 1, from);

                Assert.Equal(new byte[] { 4 }, socket.ReceiveFrom(2000));
                socket.Close();
            }
        }
    }
}
