using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zennelia.Libr.Client;

namespace Zennelia.Tests
{
    public class LibrClientTests : IDisposable
    {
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

                Assert.Equal("\u0002,OK,\u0003", Encoding.ASCII.GetString(client.RecvMessage(1000)));
                client.Close();
            }
        }

        [Fact]
        public void RecvModbusReadsTheHeaderAndTheLengthItGives()
        {
            var client = ConnectedClient(out var peer);
            using (peer)
            {
                peer.Send(new byte[] { 0, 1, 0, 0, 0, 3, 1, 3, 0, 9, 9 });

                Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 3, 1, 3, 0 }, client.RecvModbus(1000));
                client.Close();
            }
        }

        [Fact]
        public void BeginReadAnswerRaisesDataReceived()
        {
            var client = ConnectedClient(out var peer);
            using (peer)
            {
                var received = new TaskCompletionSource<byte[]>();
                client.DataReceived += buffer => received.TrySetResult(buffer);

                client.BeginReadAnswer(16);
                peer.Send(new byte[] { 7, 8, 9 });

                Assert.True(received.Task.Wait(5000));
                Assert.Equal(new byte[] { 7, 8, 9 }, received.Task.Result);
                client.Close();
            }
        }

        [Fact]
        public void TcpClientChanalWritesAndReadsToTheEndMark()
        {
            var chanal = new TcpClientChanal();
            chanal.Init(new List<string> { "127.0.0.1", Port.ToString(), "2000" });
            chanal.Open();
            using (var peer = _listener.AcceptSocket())
            {
                chanal.Write("ping\n");
                var buffer = new byte[5];
                Assert.Equal(5, peer.Receive(buffer));
                Assert.Equal("ping\n", Encoding.ASCII.GetString(buffer));

                peer.Send(Encoding.ASCII.GetBytes("pong\rnext"));

                Assert.Equal("pong", chanal.ReadTo("\r"));
                chanal.Dispose();
            }
        }

        [Fact]
        public void TcpClientChanalOpenFailsWhenNobodyListens()
        {
            var port = Port;
            _listener.Stop();
            var chanal = new TcpClientChanal();
            chanal.Init(new List<string> { "127.0.0.1", port.ToString(), "2000" });

            var error = Assert.Throws<Exception>(() => chanal.Open());

            Assert.StartsWith("Невозможно установить соединение", error.Message);
            Assert.False(chanal.IsConnected);
        }
    }
}
