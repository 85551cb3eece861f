using System;
using System.Net;
using System.Net.Sockets;
using log4net;

namespace Zennelia.Libr.Client.Models
{
    /// <summary>
    /// Сокет-клиент для обмена данными с удаленной сущностью
    /// </summary>
    public class SocketClient : IClient
    {
        /// <summary>
        /// Интерфейс отладки и мониторинга ПО
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        Socket _socket;
        EndPoint _remote;
        readonly ProtocolType _protocol;

        /// <summary>
        /// Создает экземпляр класса
        /// </summary>
        /// <param name="p">Тип протокола</param>
        public SocketClient(ProtocolType p)
        {
            // TCP gets a stream socket, and every other protocol gets a datagram socket.
            var sockType = p == ProtocolType.Tcp ? SocketType.Stream : SocketType.Dgram;
            _socket = new Socket(AddressFamily.InterNetwork, sockType, p);
            _protocol = p;
        }

        /// <summary>
        /// Задает или получает время ожидания входящего пакета
        /// </summary>
        public int ReceiveTimeout { get { return _socket != null ? _socket.ReceiveTimeout : 0; } set { if (_socket != null) _socket.ReceiveTimeout = value; } }

        /// <summary>
        /// Получает или задает сетевое конечную точку, с который работает данный клиент
        /// </summary>
        public EndPoint RemoteEndPoint { get { return _remote ?? _socket.RemoteEndPoint; } set { _remote = value; } }

        /// <summary>
        /// Задает или получает сетевой адрес
        /// </summary>
        public IPAddress Address
        {
            get
            {
                IPEndPoint point = _socket.RemoteEndPoint as IPEndPoint;
                // With no IP remote endpoint, a fixed fallback address is returned instead of
                // null.
                return point != null ? point.Address : new IPAddress(new byte[] { 127, 0, 0, 0 });
            }
        }

        /// <summary>
        /// Задает или получает тип протокола
        /// </summary>
        public ProtocolType ProtocolType { get { return _socket.ProtocolType; } }
        
        /// <summary>
        /// Возвращает количество доступных байт в потоке
        /// </summary>
        public int Available { get { return _socket.Available; } }

        /// <summary>
        /// Определяет установлена ли связь
        /// </summary>
        public bool Connected { get { return _socket != null && _socket.Connected; } }

        /// <summary>
        /// Устанавливает связь с удаленной сущностью
        /// </summary>
        /// <param name="hostname">Сетевой адрес</param>
        /// <param name="port">Сетевой порт</param>
        public void Connect(string hostname, int port)
        {
            try
            {
                IPAddress addr;
                if (!IPAddress.TryParse(hostname, out addr) || port == 0)
                    throw new Exception("Неверный формат сетевого адреса либо неверное значение порта!");
                IPEndPoint ep = new IPEndPoint(addr, port);

                // A fresh socket is made when the current one is already connected or aimed at
                // another endpoint. On a new unconnected socket RemoteEndPoint is null, so this
                // branch also runs on the first call.
                if (_socket.Connected || !Equals(ep, RemoteEndPoint))
                {
                    _socket.Close();
                    var sockType = _protocol == ProtocolType.Tcp ? SocketType.Stream : SocketType.Dgram;
                    _socket = new Socket(AddressFamily.InterNetwork, sockType, _protocol);
                }

                if (_protocol == ProtocolType.Udp)
                {
                    // For UDP, the local port is bound to the same number as the remote port, on
                    // all local addresses.
                    IPEndPoint point = new IPEndPoint(IPAddress.Parse("0.0.0.0"), port);
                    _socket.Bind(point);
                }

                RemoteEndPoint = ep;
                _socket.Connect(RemoteEndPoint);
            }
            catch (Exception e)
            {
                // Failures are logged as warnings and not rethrown, so callers must check
                // Connected.
                Log.WarnFormat("SocketClient Connect Error={0}", e);
            }
        }

        /// <summary>
        /// Устанавливает связь с удаленной сущностью
        /// </summary>
        public void Connect()
        {
            try
            {
                // Without a stored endpoint this returns silently.
                if (RemoteEndPoint == null) return;
            
                if (_socket.Connected)
                {
                    _socket.Close();
                    _socket = new Socket(AddressFamily.InterNetwork, _protocol == ProtocolType.Tcp ? SocketType.Stream : SocketType.Dgram, _protocol);
                }

                _socket.Connect(RemoteEndPoint);
            }
            catch (Exception e)
            {
                Log.WarnFormat("SocketClient Connect Error={0}", e);
            }
        }

        /// <summary>
        /// Закрыть соединение
        /// </summary>
        public void Close()
        {
            _socket.Close();
        }

        /// <summary>
        /// Отправить массив байт 
        /// </summary>
        /// <param name="buffer">Массив байт</param>
        /// <returns>Количество отправленных байт</returns>
        public int Send(byte[] buffer)
        {
            return _socket.Send(buffer);
        }

        /// <summary>
        /// Принять массив байт
        /// </summary>
        /// <param name="buffer">Массив байт для принятия</param>
        /// <param name="size">Количество байт для принятия</param>
        /// <returns>Количество принятых байт</returns>
        public int Receive(byte[] buffer, int size)
        {
            // A ReceiveTimeout of 0 puts the deadline at once, so only a single pass is made.
            var timeToWait = TimeSpan.FromMilliseconds(_socket.ReceiveTimeout);
            var stopTime = DateTime.UtcNow.AddTicks(timeToWait.Ticks);
            int count = 0;

            do
            {
                // For TCP this polls Available without sleeping until size bytes have arrived or
                // the deadline passes. On timeout it returns fewer than size, or 0.
                if (ProtocolType == ProtocolType.Udp)
                {
                    EndPoint remote = RemoteEndPoint;
                    count += _socket.ReceiveFrom(buffer, count, size - count, SocketFlags.None, ref remote);
                }
                else if (_socket.Available > 0)
                {
                    count += _socket.Receive(buffer, count, _socket.Available > size - count ? size - count : _socket.Available, SocketFlags.None);
                }
            } while (DateTime.UtcNow < stopTime && count < size);

            return count;
        }

        /// <summary>
        /// Получить поток, с которым работает данный клиент
        /// </summary>
        /// <returns>Сетевой поток либо null, если связь не установлена</returns>
        public NetworkStream GetStream()
        {
            if (!Connected)
                return null;
            // A new stream wraps the socket on each call. The stream does not own the socket, so
            // disposing it leaves the connection open.
            return new NetworkStream(_socket);
        }
    }
}
