/*
 * Gathers the controller's site, network, server and GSM settings, its devices and expansion
 * modules, and the state of each job into one bindable model. The constructor builds fixed device
 * and module sets, and the flat DeviceViewModels and Modules lists hold those same instances.
 * Self-test replies arrive as bytes and AntlrParser turns them into parameters. Each parameter is
 * appended to the device or module whose Etype and Ename match its entity. Through IDataErrorInfo
 * the window gets error texts for the IP fields, the server name and the server port.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using Zennelia.Bll;
using Zennelia.CmdBuilder;

namespace Zennelia.WelsaRo.Infrastructure
{
    /// <summary>
    /// Everything the window shows and the jobs read or set: the site, network, server and GSM
    /// settings, the devices and modules, and the state of each job.
    /// </summary>
    public class MainParamsViewModel : ViewModelBase, IDataErrorInfo
    {
        // Entity types of the devices and modules that the commands do not fix.
        public const int EcounterEtype = 1;
        public const int IbpEtype = 2;
        public const int PvvEtype = 3;
        public const int DguEtype = 4;
        public const int MkabEtype = 70;

        private int _asduDesign;
        private bool _isDhcp;
        private string _ipAddress;
        private string _maskAddress;
        private string _gwAddress;
        private string _dnsAddress1;
        private string _dnsAddress2;
        private string _serverName;
        private int _serverPort;
        private int _serverTimeout;
        private string _apn;
        private string _login;
        private string _password;
        private string _currRegion;
        private int _objectId;
        private string _gcomLine;
        private int _gsmType;
        private DateTime? _vvod;
        private double _progress;
        private bool _inProgress;
        private bool _getDataProgress;
        private ModuleViewModel _selectedMkabModel;

        public MainParamsViewModel()
        {
            // Three meters, Ename 1 to 3, all on the same port /dev/ttyAPP2 with address "0".
            Ecounters = Enumerable.Range(1, 3).Select(i => new DeviceViewModel
            {
                Description = "Счетчик " + i, ConfigString = "ecounter", Etype = EcounterEtype, Ename = i,
                Device = "/dev/ttyAPP2", Address = "0"
            }).ToList();
            Ibps = Enumerable.Range(1, 3).Select(i => new DeviceViewModel
            {
                Description = "ЭПУ " + i, ConfigString = "ibp", Etype = IbpEtype, Ename = i,
                Device = "/dev/ttyAPP3", Type = 1, Address = "1"
            }).ToList();
            Pvv = new DeviceViewModel
            {
                Description = "ПВВ", ConfigString = "free", Etype = PvvEtype, Ename = 1,
                Device = "/dev/ttyAPP3", Type = 3, Address = "1"
            };
            // Each DGU gets its own port from its index: i = 1 gives /dev/ttyAPP0 and i = 2 gives
            // /dev/ttyAPP1.
            DguList = Enumerable.Range(1, 2).Select(i => new DeviceViewModel
            {
                Description = "ДГУ " + i, ConfigString = "dgu", Etype = DguEtype, Ename = i,
                Device = "/dev/ttyAPP" + (i - 1), Type = 3, Address = "1"
            }).ToList();
            // The two MKDD entries use the literal etypes 50 and 51 rather than the constants
            // above. They leave ConfigString null.
            MkddTermo = new DeviceViewModel { Description = "МКДД (температура)", Etype = 50, Ename = 1 };
            MkddDiscrete = new DeviceViewModel { Description = "МКДД (дискретные входы)", Etype = 51, Ename = 1 };
            // Order: meters, ЭПУ, ПВВ, DGU, then the MKDD pair. The Etype/Ename pairs (1,1..3),
            // (2,1..3), (3,1), (4,1..2), (50,1) and (51,1) are all distinct, so the FirstOrDefault
            // in ParsingData can match at most one device.
            DeviceViewModels = Ecounters.Concat(Ibps).Concat(new[] { Pvv }).Concat(DguList)
                .Concat(new[] { MkddTermo, MkddDiscrete }).ToList();

            // Six MKAB modules with Ename and Index 1 to 6 on addresses 11 to 16 (10 + i).
            MkabModels = Enumerable.Range(1, 6).Select(i => new ModuleViewModel
            {
                Name = "МКАБ " + i, Address = 10 + i, Etype = MkabEtype, Ename = i, Index = i
            }).ToList();
            // The climate module (Etype 60, address 2) comes first, followed by the same MKAB
            // instances held in MkabModels. An edit made through either list shows in both.
            Modules = new[] { new ModuleViewModel { Name = "Модуль климата", Address = 2, Etype = 60, Ename = 1 } }
                .Concat(MkabModels).ToList();
        }

        public int AsduDesign { get => _asduDesign; set => Set(ref _asduDesign, value); }

        public bool IsDhcp { get => _isDhcp; set => Set(ref _isDhcp, value); }

        public string IpAddress { get => _ipAddress; set => Set(ref _ipAddress, value); }

        public string MaskAddress { get => _maskAddress; set => Set(ref _maskAddress, value); }

        public string GwAddress { get => _gwAddress; set => Set(ref _gwAddress, value); }

        public string DnsAddress1 { get => _dnsAddress1; set => Set(ref _dnsAddress1, value); }

        public string DnsAddress2 { get => _dnsAddress2; set => Set(ref _dnsAddress2, value); }

        public string ServerName { get => _serverName; set => Set(ref _serverName, value); }

        public int ServerPort { get => _serverPort; set => Set(ref _serverPort, value); }

        public int ServerTimeout { get => _serverTimeout; set => Set(ref _serverTimeout, value); }

        public string Apn { get => _apn; set => Set(ref _apn, value); }

        public string Login { get => _login; set => Set(ref _login, value); }

        public string Password { get => _password; set => Set(ref _password, value); }

        public string GsmPort { get; set; }

        public string MspdIp { get; set; }

        public int ModulSettingPort { get; set; }

        /// <summary>
        /// UDP port of the controller's self-test, used on both ends.
        /// </summary>
        public int SelfTestingPort { get; set; } = 4002;

        /// <summary>
        /// How many times a device is asked before the self-test fails.
        /// </summary>
        public int PollCount { get; set; } = 3;

        public string CurrRegion { get => _currRegion; set => Set(ref _currRegion, value); }

        public ConfigDataList Objects { get; set; }

        public List<SimpleTextData> Regions { get; set; }

        public int ObjectId { get => _objectId; set => Set(ref _objectId, value); }

        /// <summary>
        /// The site whose Id is ObjectId.
        /// </summary>
        public ConfigData Object => Objects?.FirstOrDefault(o => o.Id == ObjectId);

        public string GcomLine { get => _gcomLine; set => Set(ref _gcomLine, value); }

        public int ModemType { get; set; }

        public int GsmType { get => _gsmType; set => Set(ref _gsmType, value); }

        public DateTime? Vvod { get => _vvod; set => Set(ref _vvod, value); }

        public string Installer { get; set; }

        public double Progress { get => _progress; set => Set(ref _progress, value); }

        public bool InProgress { get => _inProgress; set => Set(ref _inProgress, value); }

        public bool GetDataProgress { get => _getDataProgress; set => Set(ref _getDataProgress, value); }

        public StateViewModel SettingState { get; } = new StateViewModel();

        public StateViewModel GetDataStatus { get; } = new StateViewModel();

        public StateViewModel ModulesSettingState { get; } = new StateViewModel();

        public DiagnosticsViewModel Diagnostics { get; } = new DiagnosticsViewModel();

        public List<DeviceViewModel> Ecounters { get; }

        public List<DeviceViewModel> Ibps { get; }

        public DeviceViewModel Pvv { get; }

        public List<DeviceViewModel> DguList { get; }

        public DeviceViewModel MkddTermo { get; }

        public DeviceViewModel MkddDiscrete { get; }

        public List<DeviceViewModel> DeviceViewModels { get; }

        public List<ModuleViewModel> Modules { get; }

        public List<ModuleViewModel> MkabModels { get; }

        public ModuleViewModel SelectedMkabModel { get => _selectedMkabModel; set => Set(ref _selectedMkabModel, value); }

        /// <summary>
        /// Carries text between two encodings: the string whose characters in <paramref name="a"/>
        /// are the bytes of <paramref name="text"/> in <paramref name="b"/>.
        /// </summary>
        public static string ReEncode(Encoding a, Encoding b, string text)
        {
            // The bytes text has in b are read back as characters of a. For example, with b UTF-8
            // and a ISO-8859-1, "é" becomes bytes C3 A9 and then "Ã©". Characters that b cannot
            // encode are replaced before the bytes are read.
            return a.GetString(b.GetBytes(text));
        }

        private static IEnumerable<Parameter> Parse(byte[] data)
        {
            // The whole datagram is read as ASCII, so every byte above 0x7F turns into '?' before
            // parsing.
            return new AntlrParser().ParseNew(Encoding.ASCII.GetString(data)).Parameters;
        }

        private static SimpleTextData ToStateValue(Parameter prm)
        {
            // The state row is labelled with the parameter's type and name joined by a dot; type 1
            // and name 2 give "1.2".
            return new SimpleTextData { Text = prm.PType + "." + prm.PName, Value = prm.Value };
        }

        /// <summary>
        /// A self-test reply of a device: each parameter goes to the device of its entity.
        /// </summary>
        public void ParsingData(byte[] data)
        {
            foreach (var prm in Parse(data))
            {
                // A parameter whose entity matches no device is dropped silently. Values are
                // appended, never replaced, so repeated replies pile up until
                // ClearAllTreeStateValues empties the lists.
                DeviceViewModels.FirstOrDefault(d => d.Etype == prm.EType && d.Ename == prm.EName)?.StateValues.Add(ToStateValue(prm));
            }
        }

        /// <summary>
        /// A self-test reply of an expansion module: each parameter goes to the module of its entity.
        /// </summary>
        public void ParsingModulData(byte[] data)
        {
            foreach (var prm in Parse(data))
            {
                Modules.FirstOrDefault(m => m.Etype == prm.EType && m.Ename == prm.EName)?.StateValues.Add(ToStateValue(prm));
            }
        }

        /// <summary>
        /// Empties the self-test values of every device and module, so that the next replies start
        /// from empty lists.
        /// </summary>
        public void ClearAllTreeStateValues()
        {
            foreach (var device in DeviceViewModels)
            {
                device.StateValues.Clear();
            }

            foreach (var module in Modules)
            {
                module.StateValues.Clear();
            }
        }

        /// <summary>
        /// No error for the object as a whole; errors are reported per property through the indexer
        /// below.
        /// </summary>
        public string Error => null;

        public string this[string columnName]
        {
            get
            {
                // Only these six property names are checked. Every other name yields null and is
                // never marked as an error.
                switch (columnName)
                {
                    case nameof(IpAddress):
                        return CheckIp(IpAddress);
                    case nameof(MaskAddress):
                        return CheckIp(MaskAddress);
                    case nameof(DnsAddress1):
                        return CheckIp(DnsAddress1);
                    case nameof(DnsAddress2):
                        return CheckIp(DnsAddress2);
                    case nameof(ServerName):
                        return string.IsNullOrEmpty(ServerName) ? "Не задан адрес сервера" : null;
                    case nameof(ServerPort):
                        // Valid range is 1 to 65535; for example, 0 or 70000 returns the message.
                        return ServerPort < 1 || ServerPort > 65535 ? "Порт сервера должен быть от 1 до 65535" : null;
                }

                return null;
            }
        }

        private static string CheckIp(string value)
        {
            return string.IsNullOrEmpty(value) || (value.Split('.').Length == 4 && IPAddress.TryParse(value, out _))
                ? null
                : "Неверный формат IP адреса";
        }
    }
}
