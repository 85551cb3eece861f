using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using log4net;

namespace Zennelia.Libr.Client
{
    /// <summary>
    /// UDP-сокет на заданном локальном порту: запрос устройству и прием его ответа
    /// </summary>
    public class SocketUdpClientServer
    {
        /// <summary>
        /// Интерфейс отладки и мониторинга ПО
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private Socket _socket;
        private int _port;

        /// <summary>
        /// Открывает UDP-сокет на локальном порту
        /// </summary>
        /// <param name="port">Локальный порт</param>
        public SocketUdpClientServer(int port)
        {
            Open(port);
        }

        private Socket Open(int port)
        {
            if (_socket == null)
            {
                _port = port;
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                _socket.Bind(new IPEndPoint(IPAddress.Any, port));
            }
            return _socket;
        }

        /// <summary>
        /// Отправить датаграмму; закрытый сокет открывается снова на том же порту
        /// </summary>
        public void SendTo(byte[] data, int length, string ip, int port)
        {
            Open(_port).SendTo(data, length, SocketFlags.None, new IPEndPoint(IPAddress.Parse(ip), port));
        }

        /// <summary>
        /// Принять следующую датаграмму либо пустой массив, если за время ожидания ничего не пришло
        /// </summary>
        /// <param name="timeoutMs">Таймаут принятия (мсек)</param>
        public byte[] ReceiveFrom(int timeoutMs)
        {
            var socket = Open(_port);
            socket.ReceiveTimeout = timeoutMs;
            var buffer = new byte[ushort.MaxValue];
            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                var count = socket.ReceiveFrom(buffer, ref remote);
                return buffer.Take(count).ToArray();
            }
            catch (SocketException e)
            {
                Log.WarnFormat("SocketUdpClientServer ReceiveFrom Error={0}", e.SocketErrorCode);
                return new byte[0];
            }
        }

        /// <summary>
        /// Принять следующую датаграмму на заданном локальном порту
        /// </summary>
        public byte[] Receive(int port, int timeoutMs)
        {
            if (_socket != null && port != _port)
            {
                Close();
            }
            Open(port);
            return ReceiveFrom(timeoutMs);
        }

        /// <summary>
        /// Закрыть сокет
        /// </summary>
        public void Close()
        {
            _socket?.Close();
            _socket = null;
        }
    }
}
