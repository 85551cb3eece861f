using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Zennelia.Libr.Client
{
	/// <summary>	
	/// Реализация TCP/IP клиент чтения с порта и записи в порт.
	/// </summary>
	public class TcpClientChanal
	{
		/// <summary>
		/// Синхронизирующий событие метод для асинхронного режима.
		/// </summary>
		private readonly ManualResetEvent ConnectDone = new ManualResetEvent(false);
		
		/// <summary>
		/// Синхронизирующий событие метод для отправки данных.
		/// </summary>
		private static ManualResetEvent _sendDone = new ManualResetEvent(false);
		
		/// <summary>
		/// Синхронизирующий событие метод для получения данных.
		/// </summary>
		private static ManualResetEvent _receiveDone = new ManualResetEvent(false);
		
		/// <summary>
		/// Статус соединения для проверки асинхронного соединения.
		/// </summary>
		private bool _isConnectionSuccessful;
		
		/// <summary>
		/// Получает или задает IP адрес.
		/// </summary>
		private string _ipAddress = string.Empty;
		
		/// <summary>
		/// Получает или задает порт.
		/// </summary>
		private int _port;
		
		/// <summary>
		/// Получает или задает объект клиента.
		/// </summary>
		private Socket _client;
		
		/// <summary>
		/// Получает или задает тайм-аут приема.
		/// </summary>
		private int _receiveTimeout;

		/// <summary>
		/// Определяет из скольки байт состоит целое число.
		/// </summary>
		private const int Bytesperlong = 4;

		/// <summary>
		/// Определяет из скольки бите состоит байт.
		/// </summary>
		private const int Bitsperbyte = 8;

		/// <summary>
		/// Открыт ли порт?
		/// </summary>
		public bool IsConnected
		{
			get
			{
				return _client != null && _client.Connected;
			}
		}
		
		/// <summary>
		/// Освободить ресурсы и закрыть соединение.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		/// <summary>
		/// Закрыть активное соединение.
		/// </summary>
		/// <param name="disposing">В зависимости от параметра - закрыть соединение."</param>
		protected void Dispose(bool disposing)
		{
			if (disposing)
				CloseConnection();
		}

		/// <summary>
		/// Задать параметры подключения к устройству по протоколу TCP/IP.
		/// </summary>
		/// <param name="paramsCtrls">Список параметров сетевых настроек.</param>
		public void Init(List<string> paramsCtrls)
		{
			// Expects at least three entries: address, port, and receive timeout in ms. int.Parse
			// throws FormatException on non-numeric text.
			_ipAddress = paramsCtrls[0];
			this._port = int.Parse(paramsCtrls[1]);
			this._receiveTimeout = int.Parse(paramsCtrls[2]);
		}

		/// <summary>
		/// Открыть соединение. Реализуем асинхронный. 
		/// </summary>
		public void Open()
		{
			if (_client != null && IsConnected)
				return;

			CloseConnection();

			_client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			_client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
			// Must be set before AsincConnect, which uses it as the connection wait.
			_client.ReceiveTimeout = _receiveTimeout;
			
			// Idle time of 3000 ms before the first probe, then a probe every 500 ms.
			SetKeepAlive(_client, 3000, 500);

			// IPAddress.Parse accepts only a literal IP, and a host name throws FormatException.
			AsincConnect(_client, IPAddress.Parse(this._ipAddress), this._port);
		}

		/// <summary>
		/// Обрабатывает обратный вызов соединения.
		/// </summary>
		/// <param name="client">Объект клиента.</param>
		/// <param name="address">IP адрес.</param>
		/// <param name="port">Порт.</param>
		private void AsincConnect(Socket client, IPAddress address, int port)
		{
			// Reset before starting, so a signal left from an earlier attempt cannot end the wait
			// early.
			ConnectDone.Reset();

			client.BeginConnect(address, port, ConnectCallback, client);

			// The wait is bounded by the socket's ReceiveTimeout, which Open sets. A value of 0 or
			// -1 means no limit, as it does for the socket.
			if (ConnectDone.WaitOne(client.ReceiveTimeout > 0 ? client.ReceiveTimeout : Timeout.Infinite, false) && _isConnectionSuccessful)
				return; // ок

			_isConnectionSuccessful = false;
			CloseConnection();

			throw new Exception("Невозможно установить соединение по адресу:" + address);
		}

		/// <summary>
		/// Обработать ответ асинхронного соединения.
		/// </summary>
		/// <param name="asyncresult">Результат подключения.</param>
		private void ConnectCallback(IAsyncResult asyncresult)
		{
			try
			{
				_isConnectionSuccessful = false;

				var client = asyncresult.AsyncState as Socket;

				if (client == null)
					return;

				client.EndConnect(asyncresult);

				_isConnectionSuccessful = true;
			}
			catch
			{
				_isConnectionSuccessful = false;
			}
			finally
			{
				// Signals whatever the outcome, even for a non-Socket state, so AsincConnect wakes
				// as soon as the attempt ends.
				ConnectDone.Set();
			}
		}

		/// <summary>
		/// Отправляет строку на инструмент.
		/// </summary>
		/// <param name="text">Текст для отправки.</param>
		public void Write(string text)
		{
			// ASCII gives one byte per character, so text.Length equals the byte count. Non-ASCII
			// characters are sent as '?'.
			_client.Send(Encoding.ASCII.GetBytes(text), text.Length, SocketFlags.None);
		}

		/// <summary>
		/// Отправляет массив байт на инструмент.
		/// </summary>
		/// <param name="buffer">Массив для отправки.</param>
		/// <param name="offset">Смещение в байтах.</param>
		/// <param name="count">Количество байт для отправки.</param>
		public void Write(byte[] buffer, int offset, int count)
		{
			_client.Send(buffer, offset, count, SocketFlags.None);
		}

		/// <summary>
		/// Чтение данных из потока до специального символа.
		/// </summary>
		/// <param name="value">Признак окончания.</param>
		/// <returns>Результат чтения до признака окончания.</returns>
		public string ReadTo(string value)
		{
			if (value == null)
				throw new ArgumentNullException("Значение места прекращения операции чтения");

			if (value.Length == 0)
				throw new ArgumentException("Неверное значение, отмечающее место прекращения операции чтения.");

			var endTag = Encoding.ASCII.GetBytes(value);
			var list = new List<byte>();

			while (true)
			{
				var i = ReadByte();

				// The whole value is compared. Its bytes are consumed but left out of the result. A
				// closed connection (-1) ends the read with what was collected, and a receive timeout
				// surfaces as a SocketException.
				if (i == -1)
					break;
				list.Add((byte)i);
				if (list.Count >= endTag.Length && list.Skip(list.Count - endTag.Length).SequenceEqual(endTag))
				{
					list.RemoveRange(list.Count - endTag.Length, endTag.Length);
					break;
				}
			}

			return Encoding.ASCII.GetString(list.ToArray());
		}

		/// <summary>
		/// Читает данные из сокета в буфер.
		/// </summary>
		/// <param name="buffer">Буфер для результатов</param>
		/// <param name="offset">Смещение в байтах для начала результата в буфере.</param>
		/// <param name="count">Количество байт считывания.</param>
		/// <returns>Возвращает количество прочитанных байт.</returns>
		public int Read(byte[] buffer, int offset, int count)
		{
			return _client.Receive(buffer, offset, count, SocketFlags.None);
		}

		/// <summary>
		/// Читает один байт из буфера.
		/// </summary>
		/// <returns>Возвращает 1 байт из буфера.</returns>
		public int ReadByte()
		{
			var oneByteBuf = new byte[1];
			// Zero bytes means the remote side closed the connection, and this is returned as -1,
			// as Stream.ReadByte does.
			var ret = _client.Receive(oneByteBuf, 1, SocketFlags.None);
			if (ret > 0)
				ret = oneByteBuf[0];
			else
				ret = -1;
			return ret;
		}

		/// <summary>
		/// Очищает буфер порта.
		/// </summary>
		public void DiscardInBuffer()
		{
		}

		/// <summary>
		/// Закрыть соединение.
		/// </summary>
		public void CloseConnection()
		{
			if (_client == null)
				return;

			// Linger on with zero time makes Close reset the connection at once and drop unsent
			// data instead of shutting down gracefully.
			var l = new LingerOption(true, 0);
			_client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, l);
			
			_client.Close();
			_client = null;
		}
		
		/// <summary>
		/// Логика keepalive моста
		/// </summary>
		private static void SetKeepAlive(Socket sock, ulong time, ulong interval)
		{
			try
			{
				// архив результатов.
				var vals = new byte[Bytesperlong * 3];
				var res = new ulong[3];

				// A zero time or interval turns keep-alive off for this socket.
				if (time == 0 || interval == 0)
					res[0] = 0;            //Выключает режим keepalive
				else
					res[0] = 1;            //в противном случае, включить его

				res[1] = time;
				res[2] = interval;

				// Packs three 32-bit little-endian values: the on/off flag, the idle time, and the
				// interval in ms. Example: 3000 is 0x00000BB8, stored as B8 0B 00 00. Only the low
				// 32 bits of each value are kept.
				for (var i = 0; i < res.Length; i++)
				{
					vals[i * Bytesperlong + 3] = (byte)((res[i] >> ((Bytesperlong - 1) * Bitsperbyte)) & 0xff);
					vals[i * Bytesperlong + 2] = (byte)((res[i] >> ((Bytesperlong - 2) * Bitsperbyte)) & 0xff);
					vals[i * Bytesperlong + 1] = (byte)((res[i] >> ((Bytesperlong - 3) * Bitsperbyte)) & 0xff);
					vals[i * Bytesperlong + 0] = (byte)((res[i] >> ((Bytesperlong - 4) * Bitsperbyte)) & 0xff);
				}

				var outArray = BitConverter.GetBytes(0);
				
				// Errors are swallowed, so the socket keeps working without these settings if the
				// call is refused.
				sock.IOControl(IOControlCode.KeepAliveValues, vals, outArray);
			}
			catch (Exception)
			{
				// Не сбоить в режиме выполнения нуждающихся в этой логике;
			}
		}
	}
}
