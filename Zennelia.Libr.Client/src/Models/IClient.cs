using System.Net;
using System.Net.Sockets;

namespace Zennelia.Libr.Client.Models
{
    /// <summary>
    /// Интерфейс клиента, работающего с удаленными устройствами
    /// </summary>
    public interface IClient
    {
        /// <summary>
        /// Задает или получает время ожидания входящего пакета
        /// </summary>
        int ReceiveTimeout { get; set; }

        /// <summary>
        /// Получает или задает сетевое конечную точку, с который работает данный клиент
        /// </summary>
        EndPoint RemoteEndPoint { get; set; }

        /// <summary>
        /// Задает или получает сетевой адрес
        /// </summary>
        IPAddress Address { get; }

        /// <summary>
        /// Задает или получает тип протокола
        /// </summary>
        ProtocolType ProtocolType { get; }

        /// <summary>
        /// Получить поток, с которым работает данный клиент
        /// </summary>
        /// <returns>Сетевой поток</returns>
        NetworkStream GetStream();

        /// <summary>
        /// Определяет установлена ли связь
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Возвращает количество доступных байт в потоке
        /// </summary>
        int Available { get; }

        /// <summary>
        /// Устанавливает связь с удаленной сущностью
        /// </summary>
        /// <param name="hostname">Сетевой адрес</param>
        /// <param name="port">Сетевой порт</param>
        void Connect(string hostname, int port);

        /// <summary>
        /// Устанавливает связь с удаленной сущностью
        /// </summary>
        void Connect();

        /// <summary>
        /// Закрыть соединение
        /// </summary>
        void Close();
        
        /// <summary>
        /// Отправить массив байт 
        /// </summary>
        /// <param name="buffer">Массив байт</param>
        /// <returns>Количество отправленных байт</returns>
        int Send(byte[] buffer);

        /// <summary>
        /// Принять массив байт
        /// </summary>
        /// <param name="buffer">Массив байт для принятия</param>
        /// <param name="size">Количество байт для принятия</param>
        /// <returns>Количество принятых байт</returns>
        int Receive(byte[] buffer, int size);
    }
}
