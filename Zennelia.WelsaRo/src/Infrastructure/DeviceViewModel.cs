/*
 * Holds one polled device's settings and self-test readings as bindable properties. Every setter
 * that goes through ViewModelBase.Set raises PropertyChanged, and only when the value actually
 * changes. Etype and Ename pair the device with the entity numbers in parsed replies, and
 * StateValues collects the parameters of those replies. The port fields start at 9600 baud, 8 data
 * bits, 1 stop bit and parity "none". IsEthernet tells an IP-addressed device from a serial one by
 * the text of Device alone.
 */
using System;
using System.Net;
using Zennelia.Bll;
using Zennelia.Bll.Infrastructure;

namespace Zennelia.WelsaRo.Infrastructure
{
    /// <summary>
    /// A device the controller polls (meter, ЭПУ, ПВВ, ДГУ, МКДД) and its uci section.
    /// </summary>
    public class DeviceViewModel : ViewModelBase
    {
        private bool _isEnable;
        private int _type;
        private string _address;
        private string _device;
        private int _baudrate = 9600;
        private int _databits = 8;
        private int _stopbit = 1;
        private string _parity = "none";
        private int _sendtimeout = 1000;
        private int _recvtimeout = 3000;
        private int _betweentimeout = 100;
        private string _radioCmd = "";
        private int _radioType;
        private string _hex = "";
        private DateTime? _poverka;
        private string _ktran = "";
        private int _bindport;
        private string _communityRead;
        private string _communityWrite;

        /// <summary>
        /// Description, ConfigString, Etype and Ename are plain auto-properties, so changing them
        /// raises no PropertyChanged, unlike the properties below.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The uci section type: "ecounter", "ibp", "free" or "dgu".
        /// </summary>
        public string ConfigString { get; set; }

        /// <summary>
        /// Etype together with Ename identifies the device. MainParamsViewModel.ParsingData adds a
        /// reply parameter here only when both numbers equal the parameter's EType and EName.
        /// </summary>
        public int Etype { get; set; }

        public int Ename { get; set; }

        public bool IsEnable { get => _isEnable; set => Set(ref _isEnable, value); }

        public int Type { get => _type; set => Set(ref _type, value); }

        public string Address { get => _address; set => Set(ref _address, value); }

        /// <summary>
        /// A serial port such as /dev/ttyAPP3, or the IP address of a device on Ethernet.
        /// </summary>
        public string Device { get => _device; set => Set(ref _device, value); }

        public int Baudrate { get => _baudrate; set => Set(ref _baudrate, value); }

        public int Databits { get => _databits; set => Set(ref _databits, value); }

        public int Stopbit { get => _stopbit; set => Set(ref _stopbit, value); }

        public string Parity { get => _parity; set => Set(ref _parity, value); }

        public int Sendtimeout { get => _sendtimeout; set => Set(ref _sendtimeout, value); }

        public int Recvtimeout { get => _recvtimeout; set => Set(ref _recvtimeout, value); }

        public int Betweentimeout { get => _betweentimeout; set => Set(ref _betweentimeout, value); }

        public string RadioCmd { get => _radioCmd; set => Set(ref _radioCmd, value); }

        public int RadioType { get => _radioType; set => Set(ref _radioType, value); }

        public string Hex { get => _hex; set => Set(ref _hex, value); }

        public DateTime? Poverka { get => _poverka; set => Set(ref _poverka, value); }

        public string Ktran { get => _ktran; set => Set(ref _ktran, value); }

        public int Bindport { get => _bindport; set => Set(ref _bindport, value); }

        public string CommunityRead { get => _communityRead; set => Set(ref _communityRead, value); }

        public string CommunityWrite { get => _communityWrite; set => Set(ref _communityWrite, value); }

        /// <summary>
        /// Values of the self-test, filled from a worker thread.
        /// </summary>
        public AsyncObservableCollection<SimpleTextData> StateValues { get; } = new AsyncObservableCollection<SimpleTextData>();

        public bool IsEthernet()
        {
            // Any text IPAddress.TryParse accepts counts as Ethernet, IPv6 included, and so does a
            // bare number such as "5", which parses as 0.0.0.5. A path like /dev/ttyAPP3 fails to
            // parse, and a null Device gives false.
            return IPAddress.TryParse(Device, out _);
        }
    }
}
