using Zennelia.Libr.Client.Models;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Zennelia.Libr.Client
{
    /// <summary>
    /// Делегат, вызывается при получении данных по порту
    /// </summary>
    /// <param name="buffer">Полученные данные</param>
    public delegate void ReceiveEventHandler(byte[] buffer);

    /// <summary>
    /// Легкий клиент, сообщается с модулем удаленно по IP-порту
    /// </summary>
    public class MyClient : INotifyPropertyChanged
    {
        /// <summary>
        /// Интерфейс отладки и мониторинга ПО
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Клиент, сообщается с удаленной сущностью по протоколу
        /// </summary>
        IClient Client { get; set; }

        /// <summary>
        /// Задает или получает сетевой порт
        /// </summary>
        int Port { get; set; }

        /// <summary>
        /// Задает или получает сетевой адрес
        /// </summary>
        string IpAddress { get; set; }

        /// <summary>
        /// Событие, вызывается при поступлении сообщения
        /// </summary>
        public event ReceiveEventHandler DataReceived;

        /// <summary>
        /// Событие, вызывается при изменении свойства
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Тип протокола
        /// </summary>
        public ProtocolType ProtocolType { get { return _proto; } }

        /// <summary>
        /// Определяет, установлена ли соединение
        /// </summary>
        public bool IsConnected
        {
            // Both checks are needed because Close sets Client to null. A closed client reads as
            // not connected instead of throwing.
            get { var client = Client; return client != null && client.Connected; }
        }

        readonly ProtocolType _proto = ProtocolType.Tcp;

        /// <summary>
        /// Создает экземпляр класса. Параметры по умолчанию
        /// </summary>
        public MyClient()
        {
            Client = null;

            Port = 0;
            IpAddress = string.Empty;
        }

        /// <summary>
        /// Создает экземпляр класса
        /// </summary>
        /// <param name="proto">Тип протокола</param>
        public MyClient(ProtocolType proto)
        {
            Client = null;

            Port = 0;
            IpAddress = string.Empty;

            _proto = proto;
        }

        /// <summary>
        /// Устанавливает связь с удаленным сервером
        /// </summary>
        /// <param name="address">Сетевой адрес</param>
        /// <param name="port">Порт</param>
        public void Connect(string address, int port)
        {
            //Закрываем соединение если оно было
            Close();

            // A new SocketClient is made on every call, after Close has released the previous one.
            Client = new SocketClient(_proto);

            this.Port = port;
            IpAddress = address;

            IPAddress parseIpAddress;
            // Throws when the address fails to parse or the port is zero. A failed connection is
            // logged by SocketClient.Connect instead of thrown, so check IsConnected afterwards.
            if (!IPAddress.TryParse(IpAddress, out parseIpAddress) || Port == 0)
                throw new Exception("Неверный формат сетевого адреса либо неверное значение порта!");

            Client.Connect(IpAddress, Port);
        }

        /// <summary>
        /// Отправляет массив байт адресату
        /// </summary>
        /// <param name="message">Массив байт</param>
        public void Send(byte[] message)
        {
            // Connect must have been called once, since it gives the address and port. A closed
            // or dropped link is reconnected to them before sending.
            if (!IsConnected)
                Connect(IpAddress, Port);

            Client.Send(message);
        }

        public void BeginReadAnswer(int bufferLen)    //Запуск асинхронного чтения ответа
        {
            byte[] bufferArray = new byte[bufferLen];
            if (IsConnected)
            {
                NetworkStream stream = Client.GetStream();
                // ReadCallBack unpacks this array by position: the buffer at 0 and the stream at
                // 1.
                object[] objarr = new object[] { bufferArray, stream };

                stream.BeginRead(bufferArray, 0, bufferArray.Length, ReadCallBack, objarr);
            }
            else throw new Exception("Not connected!(BeginReadAnswer)" + Encoding.ASCII.GetString(bufferArray));
        }

        /// <summary>
        /// Принять сообщение, обрамленное взаимным куском
        /// </summary>
        /// <param name="timeout">Таймаут принятия (мсек)</param>
        /// <returns>Последовательность байт сообщения</returns>
        public byte[] RecvMessage(int timeout = 1000)
        {
            var res = new List<byte>();
            Client.ReceiveTimeout = timeout;

            byte[] single_byte = new byte[1];

            int count;

            // Reads one byte at a time until byte value 3 arrives or a byte read times out. Byte 3
            // is kept as the last element. The timeout applies to each byte, so the whole read can
            // take longer than timeout.
            do
            {
                count = Client.Receive(single_byte, single_byte.Length);
                if (count > 0)
                    res.Add(single_byte[0]);
            } while (count > 0 && single_byte[0] != 3);

            return res.ToArray();
        }

        /// <summary>
        /// Получить ответ с устройства по протоколу Modbus TCP
        /// </summary>
        /// <param name="timeout">Таймаут принятия (мсек)</param>
        /// <returns>Последовательность байт сообщения</returns>
        public byte[] RecvModbus(int timeout = 1000)
        {
            var res = new List<byte>();
            Client.ReceiveTimeout = timeout;

            byte[] single_byte = new byte[1];

            // Placeholder that keeps the loop running until the six-byte header is in. After the
            // sixth byte it is replaced by the Modbus TCP length field (bytes 4 and 5,
            // big-endian), which counts the bytes after the header.
            var count = 0xff;
            var counter = 0;
            // The timeout is spent only in 10 ms idle sleeps, and time spent receiving is not
            // counted. A timeout of 1000 ms gives 100 idle polls.
            var delayCounter = timeout / 10;

            try
            {
                do
                {
                    if (Client.Available <= 0)
                    {
                        Thread.Sleep(10);
                        delayCounter--;
                        continue;
                    }

                    var recv = Client.Receive(single_byte, single_byte.Length);

                    if (recv > 0)
                    {
                        res.Add(single_byte[0]);
                        count--;

                        // True exactly when the sixth byte has just been added, so res[4] and
                        // res[5] exist. Example: length bytes 00 06 give count 6, for 12 bytes in
                        // total.
                        if (counter++ == 5)
                            count = (res[4] << 8) | res[5];
                    }
                } while (count > 0 && delayCounter > 0);
            }
            catch(Exception ex)
            {
                // Errors are logged, not thrown, and the caller gets whatever bytes were read so
                // far, possibly none.
                Log.Error(ex);
            }

            return res.ToArray();
        }

        /// <summary>
        /// Коллбэк асинхронного чтения данных из порта
        /// </summary>
        /// <param name="result">Состояние чтения</param>
        private void ReadCallBack(IAsyncResult result)
        {
            try
            {
                if (IsConnected)
                {
                    var ar = (object[])result.AsyncState;
                    var stream = (NetworkStream)ar[1];
                    var readBuffer = (byte[])ar[0];
                    // Zero bytes (the remote side closed) still raise DataReceived with an empty
                    // array.
                    var countBytesReceived = stream.EndRead(result);
                    var inputBuffer = new byte[countBytesReceived];

                    for (int i = 0; i < countBytesReceived; i++)
                        inputBuffer[i] = readBuffer[i];

                    if (DataReceived != null)
                        DataReceived(inputBuffer);

                    // Each read starts the next one with a fixed 4096-byte buffer, whatever length
                    // the first call used.
                    BeginReadAnswer(4096);        //Следующее чтение
                }
                else
                    throw new Exception("Not connected!(ReadCallBack)");
            }
            catch (Exception ex)
            {
                // Any exception here is logged, closes the connection and ends the read chain,
                // including one thrown by a DataReceived handler.
                Log.Error(ex);
                Close();
            }
        }

        /// <summary>
        /// Закрывает текущее соединение
        /// </summary>
        public void Close()
        {
            try
            {
                if (Client != null)
                    Client.Close();

                Client = null;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            finally
            {
                GC.Collect();
            }
        }        
    }
}
