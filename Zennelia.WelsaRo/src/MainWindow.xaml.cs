using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Zennelia.WelsaRo
{
    using Zennelia.Bll;
    using Zennelia.Bll.Infrastructure;
    using Zennelia.CmdBuilder;
    using Zennelia.Libr.Client;
    using Zennelia.WelsaRo.Infrastructure;

    using log4net;

    using WinSCP;

    public partial class MainWindow : Window
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private DialogWindow wnd;
        /// <summary>
        /// One source is shared by all jobs and replaced on each start. The cancel buttons and
        /// OnTransferProgress act on whichever source was created last.
        /// </summary>
        private static CancellationTokenSource _token = new CancellationTokenSource();

        /// <summary>
        /// Initial values come from application settings, with DnsAddress1 starting as the gateway
        /// address. ServerTimeout 5000 is doubled into the receive timeout of ConfigModulesAsync.
        /// </summary>
        private readonly MainParamsViewModel _dcSettings = new MainParamsViewModel
        {
            AsduDesign = 0,
            IsDhcp = true,
            IpAddress = Properties.Settings.Default.WanIP,
            MaskAddress = Properties.Settings.Default.WanMask,
            GwAddress = Properties.Settings.Default.WanGW,
            DnsAddress1 = Properties.Settings.Default.WanGW,
            ServerName = Properties.Settings.Default.ServerAddr,
            ServerPort = Properties.Settings.Default.ServerPort,
            ServerTimeout = 5000,
            Apn = Properties.Settings.Default.APN,

            GsmPort = Properties.Settings.Default.GsmCommPort,
            MspdIp = Properties.Settings.Default.MspdIP,
            CurrRegion = "1234567890",
            ModulSettingPort = Properties.Settings.Default.ModulSettingPort,
            GcomLine = ""
        };

        /// <summary>
        /// Command execution fills the progress bar up to 60. The firmware upload jumps it to 90,
        /// and the reboot waits add 3 and 5 before 100.
        /// </summary>
        private const int MaxCmdPercent = 60;
        private const int MaxTransferPercent = 90;

        /// <summary>
        /// Walks the whole visual tree. Only whether the total is above zero is used, by
        /// Button3_Click before it writes settings.
        /// </summary>
        private static int GetErrors(DependencyObject obj)
        {
            // Проверка родительского элемента на наличие ошибки в связывании
            int iValidationErrors = 0;

            // Обход коллекции дочерних элементов
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                if (obj is TextBox || obj is DatePicker)
                    if (Validation.GetHasError(obj))
                        iValidationErrors += Validation.GetErrors(obj).Count;

                iValidationErrors += GetErrors(System.Windows.Media.VisualTreeHelper.GetChild(obj, i));
            }

            return iValidationErrors;
        }

        public MainWindow()
        {
            InitializeComponent();

            // ru-RU becomes the default culture of threads that have not set their own, including
            // the pool threads the jobs run on. Dates written to uci and parsed back therefore use
            // Russian formats.
            var ci = CultureInfo.CreateSpecificCulture("ru-RU");
            CultureInfo.DefaultThreadCurrentCulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;

            log4net.Config.XmlConfigurator.Configure();
            Log.Info("WelsaRo starting");

            // Config must load before DataContext is set, so the site and region lists exist when
            // the bindings first read them.
            Bll.Config.Load(Properties.Settings.Default.Config);
            _dcSettings.Objects = Bll.Config.ObjectConfig.Objects;
            _dcSettings.Regions = Bll.Config.ObjectConfig.GetRegions();
            DataContext = _dcSettings;
        }

        /// <summary>
        /// The Progress&lt;double&gt; given to each job is created on the UI thread and posts its
        /// reports back there, so these callbacks may set the bars directly.
        /// </summary>
        private void Progress1Callback(double progress) => ProgressBar1.Value = progress;

        private void Progress2Callback(double progress) => ProgressBar2.Value = progress;

        private void Progress3Callback(double progress) => ProgressBar3.Value = progress;

        /// <summary>
        /// A missing file gives an empty list. Empty lines are skipped, and every other line
        /// becomes one command with no status name.
        /// </summary>
        private static List<SshCmdData> GetCmdFromFile(string file)
        {
            var result = new List<SshCmdData>();

            var fi = new FileInfo(file);
            if (!fi.Exists)
            {
                return result;
            }

            using (var fileStream = fi.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var sr = new StreamReader(fileStream, Encoding.UTF8))
                {
                    // do/while reads once before testing EndOfStream. With an empty file ReadLine
                    // returns null, which the empty check skips.
                    do
                    {
                        var cmd = sr.ReadLine();
                        if (!string.IsNullOrEmpty(cmd))
                        {
                            result.Add(new SshCmdData { Cmd = cmd });
                        }
                    }

                    while (!sr.EndOfStream);
                }
            }

            return result;
        }

        /// <summary>
        /// Self-test loop. It first reads over SSH which MKDD inputs are enabled, then polls every
        /// enabled device and module over UDP, round after round. The task never finishes normally:
        /// it ends only by cancellation or by an exception, and both are rethrown to Button_Click.
        /// </summary>
        private Task GetDatasAsync(object config, CancellationToken token, IProgress<double> progress)
        {
            var cfg = config as MainParamsViewModel;
            // config is the DataContext. Any other value is rejected before a task starts, so the
            // exception reaches the click handler directly.
            if (cfg is null)
                throw new Exception("Параметр конфигурации в GetDatasAsync равен null!");

            return Task.Run(async () =>
            {
                cfg.GetDataProgress = true;
                SocketUdpClientServer socket = null;

                try
                {
                    cfg.ClearAllTreeStateValues();
                    cfg.GetDataStatus.Name = "";
                    cfg.GetDataStatus.CurrentState = "Off";
                    cfg.GetDataStatus.Name = "Попытка подключение к устройству АСДУ ТМ3";

                    // HostName comes from the saved setting, not from cfg.MspdIp, which only the
                    // UDP and TCP jobs use. Every job opens its own session with these options.
                    var sessionOptions = new SessionOptions
                    {
                        Protocol = Protocol.Scp,
                        PortNumber = 22,
                        HostName = Properties.Settings.Default.MspdIP,
                        UserName = "root",
                        Password = "<device-password>",
                        SshHostKeyFingerprint = Properties.Settings.Default.SshHostKeyFingerprint,
                        FtpSecure = FtpSecure.None,
                        Timeout = TimeSpan.FromSeconds(60)
                    };

                    using (var session = new Session())
                    {
                        session.Open(sessionOptions);

                        // Design 1 keeps discrete inputs in three mspd48 input sections, and any
                        // enabled one marks MKDD discrete as enabled. Other designs take both MKDD
                        // flags from module 0.
                        if (cfg.AsduDesign == 1)
                        {
                            var inputEnabled = false;
                            for (var i = 0; i < 3; i++)
                            {
                                var val = session.ExecuteCommand($"/sbin/uci get mspd48.@input[{i}].enable");
                                // A failed uci get aborts the check. Output that is empty or not a
                                // number counts as disabled, and the loop moves on to the next
                                // input.
                                if (!val.IsSuccess)
                                {
                                    throw new Exception($"Не удалось считать mspd48.@input[{i}].enable из устройства!");
                                }

                                var res = val.Output;
                                if (!string.IsNullOrEmpty(res) && int.TryParse(res, out var v))
                                {
                                    if (v > 0)
                                    {
                                        inputEnabled = true;
                                        break;
                                    }
                                }
                            }

                            cfg.MkddDiscrete.IsEnable = inputEnabled;
                        }
                        else
                        {
                            var val = session.ExecuteCommand("/sbin/uci get mspd48.@module[0].enable");
                            if (!val.IsSuccess)
                            {
                                throw new Exception("Не удалось считать mspd48.@module[0].enable из устройства!");
                            }

                            var res = val.Output;
                            // Output that cannot be parsed leaves both MKDD flags as they were.
                            if (!string.IsNullOrEmpty(res) && int.TryParse(res, out var i))
                            {
                                cfg.MkddTermo.IsEnable = i > 0;
                                cfg.MkddDiscrete.IsEnable = i > 0;
                            }
                        }
                    }

                    // A fresh socket is bound to SelfTestingPort at the start of every round. The
                    // same port is the destination on the controller.
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        socket = new SocketUdpClientServer(cfg.SelfTestingPort);

                        cfg.GetDataStatus.Name = "";
                        cfg.GetDataStatus.CurrentState = "Off";
                        progress.Report(0);

                        var polled = 0;

                        // Enabled flags are read once per round, so changes made in the window
                        // take effect at the next round.
                        var listDevice = cfg.DeviceViewModels.Where(w => w.IsEnable).ToList();
                        var listMk = cfg.Modules.Where(w => w.IsEnable).ToList();

                        // The divisions below run only after at least one item was polled, so sum
                        // is never zero there.
                        var sum = listDevice.Count + listMk.Count;

                        foreach (var device in listDevice)
                        {
                            token.ThrowIfCancellationRequested();

                            cfg.GetDataStatus.Name = "Опрос " + device.Description + " адрес: " + device.Address;

                            var isResponsed = false;
                            // Each item is asked at most PollCount times, with a 2 s pause after
                            // each miss. Cancellation is checked before every attempt.
                            for (var i = 0; i < cfg.PollCount; i++)
                            {
                                token.ThrowIfCancellationRequested();
                                // Devices are asked by entity, modules by bus address and entity.
                                // ParsingData and ParsingModulData route each reply by the same
                                // Etype and Ename.
                                var cmd = Encoding.ASCII.GetBytes(
                                    $"GetSelfTestData:{device.Etype}:{device.Ename}");

                                socket.SendTo(cmd, cmd.Length, cfg.MspdIp, cfg.SelfTestingPort);
                                var data = socket.ReceiveFrom(1000);
                                // Only a non-empty reply counts as an answer.
                                if (data.Length > 0)
                                {
                                    cfg.ParsingData(data);
                                    isResponsed = true;
                                    break;
                                }

                                cfg.GetDataStatus.Name = "Нет ответа от устройства! Повторный запрос №" + (i + 1);
                                socket.Close();

                                await Task.Delay(2000, token);
                            }

                            // One silent device ends the whole job with an exception, so later
                            // devices in that round are not polled.
                            if (!isResponsed)
                            {
                                throw new Exception("Попытка проверить устройство не удалась!");
                            }

                            polled++;
                            // This is the integer percent of items done: the 3rd of 9 enabled
                            // items reports 33.
                            int val = polled * 100 / sum;
                            progress.Report(val);
                            // A 1 s gap follows each device; modules are polled without one.
                            await Task.Delay(1000, token);
                        }

                        foreach (var mk in listMk)
                        {
                            token.ThrowIfCancellationRequested();

                            cfg.GetDataStatus.Name = "Опрос " + mk.Name + " адрес: " + mk.Address;

                            var isResponsed = false;
                            for (var i = 0; i < cfg.PollCount; i++)
                            {
                                token.ThrowIfCancellationRequested();
                                var cmd = Encoding.ASCII.GetBytes(
                                    $"GetModulsTestData:{mk.Address}:{mk.Etype}:{mk.Ename}");

                                socket.SendTo(cmd, cmd.Length, cfg.MspdIp, cfg.SelfTestingPort);
                                var data = socket.Receive(cfg.SelfTestingPort, 1000);
                                if (data.Length > 0)
                                {
                                    cfg.ParsingModulData(data);
                                    isResponsed = true;
                                    break;
                                }

                                cfg.GetDataStatus.Name = "Нет ответа от устройства! Повторный запрос №" + (i + 1);
                                socket.Close();

                                await Task.Delay(2000, token);
                            }

                            if (!isResponsed)
                            {
                                throw new Exception("Попытка проверить устройство не удалась!");
                            }

                            polled++;
                            var val = polled * 100 / sum;
                            progress.Report(val);
                        }

                        // After a full round the bar shows 100 for 2 s, then the next round resets
                        // it to 0.
                        progress.Report(100);
                        cfg.GetDataStatus.Name = "Успешно завершено.";
                        cfg.GetDataStatus.CurrentState = "Normal";
                        socket.Close();
                        await Task.Delay(2000, token);
                    }
                }
                catch
                {
                    // Every failure sets Alarm before rethrowing, cancellation included.
                    // Button_Click then turns the cancelled case into Off.
                    cfg.GetDataStatus.Name = "Ошибка проверки!";
                    cfg.GetDataStatus.CurrentState = "Alarm";

                    throw;
                }
                finally
                {
                    cfg.GetDataProgress = false;
                    // socket is still null when the SSH step failed before the first round.
                    socket?.Close();
                }
            }, token);
        }

        /// <summary>
        /// Writes the whole configuration over SSH. It checks the design, builds and runs a command
        /// list, uploads the firmware for the processor, sets cron, records installer and install
        /// time, commits and reboots. Progress runs 0 to 60 for commands, 90 after the upload, 93
        /// and 95 during the reboot wait, then 100.
        /// </summary>
        private Task SetParametersAsync(object config, CancellationToken token, IProgress<double> progress)
        {
            var cfg = config as MainParamsViewModel;
            if (cfg is null)
                throw new Exception("Параметр конфигурации в SetParametersAsync равен null!");

            return Task.Run(async () =>
            {
                // InProgress also blocks starting the self-test, and finally clears it on every
                // exit.
                cfg.InProgress = true;

                try
                {
                    token.ThrowIfCancellationRequested();
                    cfg.SettingState.Name = "";
                    cfg.SettingState.CurrentState = "Off";
                    cfg.SettingState.Name = "Попытка подключение к устройству АСДУ ТМ3";
                    var sessionOptions = new SessionOptions
                    {
                        Protocol = Protocol.Scp,
                        PortNumber = 22,
                        HostName = Properties.Settings.Default.MspdIP,
                        UserName = "root",
                        Password = "<device-password>",
                        SshHostKeyFingerprint = Properties.Settings.Default.SshHostKeyFingerprint,
                        FtpSecure = FtpSecure.None,
                        Timeout = TimeSpan.FromSeconds(60)
                    };

                    using (var session = new Session())
                    {
                        // The handler is attached before Open so upload progress reaches
                        // _dcSettings.Progress and a cancel can close the session during the
                        // transfer.
                        session.FileTransferProgress += OnTransferProgress;
                        session.Open(sessionOptions);

                        cfg.SettingState.Name = "Подключение к устройству АСДУ ТМ3 успешно";
                        Thread.Sleep(1000);

                        cfg.SettingState.Name = "Чтение серийного номера ядра";
                        var val = session.ExecuteCommand("/sbin/uci get mspd48.main.serial");
                        if (!val.IsSuccess)
                        {
                            throw new Exception("Не удалось считать серийный номер ядра из устройства!");
                        }

                        var res = val.Output;
                        // This only validates the serial: a value that is not an integer throws
                        // FormatException and stops the job. The trailing newline is allowed as
                        // white space.
                        int.Parse(res);

                        val = session.ExecuteCommand("/sbin/uci get mspd48.main.processor");
                        // A failed read falls back to IMX287. The processor name later selects the
                        // input ports, the tester script variant and the firmware folder.
                        var processor = val.IsSuccess ? val.Output.TrimEnd() : "IMX287";
                        if (!string.IsNullOrEmpty(processor))
                        {
                            processor = processor.ToUpper();
                        }

                        cfg.SettingState.Name = "Чтение исполнения";
                        var design = 0;
                        val = session.ExecuteCommand("/sbin/uci get mspd48.main.devicetype");
                        // A missing or non-numeric devicetype counts as design 0.
                        var strDesign = val.IsSuccess ? val.Output.TrimEnd() : "";
                        if (!string.IsNullOrEmpty(strDesign))
                        {
                            if (!int.TryParse(strDesign, out design))
                            {
                                design = 0;
                            }
                        }

                        // After this step, processor equals NUC9X-DEV only when the model file was
                        // empty or unreadable. The later NUC9X-DEV branches rely on that, and a
                        // model name picks its own firmware folder.
                        if (processor == "NUC9X-DEV")
                        {
                            val = session.ExecuteCommand("cat /tmp/sysinfo/model");
                            var strModel = val.IsSuccess ? val.Output.TrimEnd() : "";
                            if (!string.IsNullOrEmpty(strModel))
                            {
                                processor = strModel.ToUpper();
                            }
                        }

                        // The design chosen in the window must equal the device's devicetype
                        // exactly, so settings meant for one design are never written to another.
                        if (cfg.AsduDesign != design)
                        {
                            throw new Exception("Неправильно выбрано исполнение АСДУ_ТМ !!!");
                        }

                        // Commands run in list order and their results are not checked, so
                        // deleting a section that does not exist does not stop the run. Sections
                        // are rebuilt rather than edited: the deletes at the end of this list and
                        // the per-device deletes below remove old sections, then each device gets
                        // a new one appended.
                        var cmdList = new List<SshCmdData>
                        {
                            new SshCmdData
                            {
                                // ObjectId is written zero-padded to seven digits, so 1234 becomes
                                // 0001234. Name sets the status text when its command starts, and
                                // later commands without a Name keep that text.
                                Name = "Запись параметров устройства",
                                Cmd = $"/sbin/uci set mspd48.main.address='{cfg.ObjectId:D7}'"
                            },
                            new SshCmdData
                            {
                                Cmd = $"/sbin/uci set mspd48.socket.address='{cfg.ServerName}'"
                            },
                            new SshCmdData
                            {
                                Cmd = $"/sbin/uci set mspd48.socket.port='{cfg.ServerPort}'"
                            },
                            new SshCmdData
                            {
                                Cmd = $"/sbin/uci set mspd48.socket.recvtimeout='{cfg.ServerTimeout}'"
                            },

                            new SshCmdData {Cmd = "uci delete mspd48.@ecounter[-1]"},
                            new SshCmdData {Cmd = "uci delete mspd48.@ecounter[-1]"},
                            new SshCmdData {Cmd = "uci delete mspd48.@ibp[-1]"},
                            new SshCmdData {Cmd = "uci delete mspd48.@ibp[-1]"},
                            new SshCmdData {Cmd = "uci delete mspd48.@dgu[-1]"},
                            new SshCmdData {Cmd = "uci delete mspd48.ibp1"},
                            new SshCmdData {Cmd = "uci delete mspd48.ibp2"},
                            new SshCmdData {Cmd = "uci delete mspd48.free1"}
                        };

                        // Meters are written in list order, so section index i on the device
                        // matches Ecounters[i] when read back.
                        for (var i = 0; i < cfg.Ecounters.Count; i++)
                        {
                            var ecounter = cfg.Ecounters[i];

                            // A radio link overrides the chosen receive timeout with 6000, or 2000
                            // for type 2. The value is also written back to the view model.
                            if (ecounter.RadioType > 0)
                            {
                                ecounter.Recvtimeout = 6000;
                                if (ecounter.Type == 2)
                                {
                                    ecounter.Recvtimeout = 2000;
                                }
                            }

                            // Delete at index i, then add at the end. While this device's options
                            // are set, [-1] is its new section, so no other section of this type
                            // may be added until they are all written.
                            cmdList.Add(new SshCmdData { Cmd = $"uci delete mspd48.@{ecounter.ConfigString}[{i}]" });
                            cmdList.Add(new SshCmdData { Cmd = $"uci add mspd48 {ecounter.ConfigString}" });

                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ecounter.ConfigString}[-1].enable='{(ecounter.IsEnable ? 1 : 0)}'"
                            });

                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ecounter.ConfigString}[-1].type='{ecounter.Type}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ecounter.ConfigString}[-1].ename='{ecounter.Ename}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ecounter.ConfigString}[-1].address='{ecounter.Address}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ecounter.ConfigString}[-1].device='{ecounter.Device}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ecounter.ConfigString}[-1].baudrate='{ecounter.Baudrate}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ecounter.ConfigString}[-1].databits='{ecounter.Databits}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ecounter.ConfigString}[-1].stopbit='{ecounter.Stopbit}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ecounter.ConfigString}[-1].parity='{ecounter.Parity}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ecounter.ConfigString}[-1].sendtimeout='{ecounter.Sendtimeout}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ecounter.ConfigString}[-1].recvtimeout='{ecounter.Recvtimeout}'"
                            });

                            cmdList.Add(new SshCmdData
                            {
                                Cmd =
                                    $"uci set mspd48.@{ecounter.ConfigString}[-1].betweentimeout='{ecounter.Betweentimeout}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ecounter.ConfigString}[-1].cmd='{ecounter.RadioCmd}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ecounter.ConfigString}[-1].plc='{ecounter.RadioType}'"
                            });

                            // The controller only gets a flag: any non-empty Hex is written as 1,
                            // and ReadParametersAsync then shows it as the text "1".
                            var hex = string.IsNullOrEmpty(ecounter.Hex) ? "0" : "1";
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ecounter.ConfigString}[-1].hex='{hex}'"
                            });

                            // Written only when set, using the thread's current culture. A cleared
                            // date leaves the option out of the new section.
                            if (ecounter.Poverka != null)
                            {
                                cmdList.Add(new SshCmdData
                                {
                                    Cmd = $"uci set mspd48.@{ecounter.ConfigString}[-1].poverka='{ecounter.Poverka}'"
                                });
                            }
                        }

                        // portI counts the Ethernet ЭПУ already written. The first Ethernet one
                        // sees 0 and keeps its address.
                        var portI = 0;
                        for (var i = 0; i < cfg.Ibps.Count; i++)
                        {
                            var ibp = cfg.Ibps[i];

                            cmdList.Add(new SshCmdData { Cmd = $"uci delete mspd48.@{ibp.ConfigString}[{i}]" });
                            cmdList.Add(new SshCmdData { Cmd = $"uci add mspd48 {ibp.ConfigString}" });

                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ibp.ConfigString}[-1].enable='{(ibp.IsEnable ? 1 : 0)}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ibp.ConfigString}[-1].type='{ibp.Type}'"
                            });

                            // Only the written value changes; ibp.Device in the view model keeps
                            // the address the user entered.
                            var device = ibp.Device;
                            if (portI > 0)
                            {
                                var idx = device.LastIndexOf(".", StringComparison.Ordinal);
                                if (idx > 0)
                                {
                                    // Every Ethernet ЭПУ after the first gets a last octet of 10
                                    // plus its Ethernet rank: the second ends in .11, the third in
                                    // .12. ReadParametersAsync maps such addresses back to IbpIp.
                                    device = device.Substring(0, idx) + "." + (portI + 10);
                                }
                            }

                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ibp.ConfigString}[-1].ename='{ibp.Ename}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ibp.ConfigString}[-1].address='{ibp.Address}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ibp.ConfigString}[-1].device='{device}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ibp.ConfigString}[-1].baudrate='{ibp.Baudrate}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ibp.ConfigString}[-1].databits='{ibp.Databits}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ibp.ConfigString}[-1].stopbit='{ibp.Stopbit}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ibp.ConfigString}[-1].parity='{ibp.Parity}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ibp.ConfigString}[-1].sendtimeout='{ibp.Sendtimeout}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ibp.ConfigString}[-1].recvtimeout='{ibp.Recvtimeout}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd =
                                    $"uci set mspd48.@{ibp.ConfigString}[-1].betweentimeout='{ibp.Betweentimeout}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{ibp.ConfigString}[-1].ktran='{ibp.Ktran}'"
                            });
                            // A bindport of 0 is not written. For Ethernet ЭПУ other than type 2
                            // it is offset by portI, so with bindport 5000 the second Ethernet one
                            // gets 5001.
                            if (ibp.Bindport > 0)
                            {
                                var n = ibp.Bindport;
                                if (ibp.IsEthernet() && ibp.Type != 2)
                                {
                                    n += portI;
                                }

                                cmdList.Add(new SshCmdData
                                {
                                    Cmd = $"uci set mspd48.@{ibp.ConfigString}[-1].bindport='{n}'"
                                });
                            }

                            if (!string.IsNullOrEmpty(ibp.CommunityRead))
                            {
                                cmdList.Add(new SshCmdData
                                {
                                    Cmd = $"uci set mspd48.@{ibp.ConfigString}[-1].read='{ibp.CommunityRead}'"
                                });
                            }

                            if (!string.IsNullOrEmpty(ibp.CommunityWrite))
                            {
                                cmdList.Add(new SshCmdData
                                {
                                    Cmd = $"uci set mspd48.@{ibp.ConfigString}[-1].write='{ibp.CommunityWrite}'"
                                });
                            }

                            // The counter is raised after the writes above, so the current device
                            // used the count of the ones before it.
                            if (ibp.IsEthernet())
                            {
                                portI++;
                            }
                        }

                        for (var i = 0; i < cfg.DguList.Count; i++)
                        {
                            var dgu = cfg.DguList[i];

                            cmdList.Add(new SshCmdData { Cmd = $"uci delete mspd48.@{dgu.ConfigString}[{i}]" });
                            cmdList.Add(new SshCmdData { Cmd = $"uci add mspd48 {dgu.ConfigString}" });

                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{dgu.ConfigString}[-1].enable='{(dgu.IsEnable ? 1 : 0)}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{dgu.ConfigString}[-1].type='{dgu.Type}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{dgu.ConfigString}[-1].ename='{dgu.Ename}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{dgu.ConfigString}[-1].address='{dgu.Address}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{dgu.ConfigString}[-1].device='{dgu.Device}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{dgu.ConfigString}[-1].baudrate='{dgu.Baudrate}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{dgu.ConfigString}[-1].databits='{dgu.Databits}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{dgu.ConfigString}[-1].stopbit='{dgu.Stopbit}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{dgu.ConfigString}[-1].parity='{dgu.Parity}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{dgu.ConfigString}[-1].sendtimeout='{dgu.Sendtimeout}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"uci set mspd48.@{dgu.ConfigString}[-1].recvtimeout='{dgu.Recvtimeout}'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd =
                                    $"uci set mspd48.@{dgu.ConfigString}[-1].betweentimeout='{dgu.Betweentimeout}'"
                            });
                        }

                        // ПВВ is the single free section. Unlike the other sections, it also
                        // writes its etype.
                        var pvv = cfg.Pvv;
                        cmdList.Add(new SshCmdData { Cmd = $"uci delete mspd48.@{pvv.ConfigString}[0]" });
                        cmdList.Add(new SshCmdData { Cmd = $"uci add mspd48 {pvv.ConfigString}" });

                        cmdList.Add(new SshCmdData
                        {
                            Cmd = $"uci set mspd48.@{pvv.ConfigString}[-1].enable='{(pvv.IsEnable ? 1 : 0)}'"
                        });
                        cmdList.Add(new SshCmdData
                        {
                            Cmd = $"uci set mspd48.@{pvv.ConfigString}[-1].type='{pvv.Type}'"
                        });
                        cmdList.Add(new SshCmdData
                        {
                            Cmd = $"uci set mspd48.@{pvv.ConfigString}[-1].ename='{pvv.Ename}'"
                        });
                        cmdList.Add(new SshCmdData
                        {
                            Cmd = $"uci set mspd48.@{pvv.ConfigString}[-1].address='{pvv.Address}'"
                        });
                        cmdList.Add(new SshCmdData
                        {
                            Cmd = $"uci set mspd48.@{pvv.ConfigString}[-1].device='{pvv.Device}'"
                        });
                        cmdList.Add(new SshCmdData
                        {
                            Cmd = $"uci set mspd48.@{pvv.ConfigString}[-1].baudrate='{pvv.Baudrate}'"
                        });
                        cmdList.Add(new SshCmdData
                        {
                            Cmd = $"uci set mspd48.@{pvv.ConfigString}[-1].databits='{pvv.Databits}'"
                        });
                        cmdList.Add(new SshCmdData
                        {
                            Cmd = $"uci set mspd48.@{pvv.ConfigString}[-1].stopbit='{pvv.Stopbit}'"
                        });
                        cmdList.Add(new SshCmdData
                        {
                            Cmd = $"uci set mspd48.@{pvv.ConfigString}[-1].parity='{pvv.Parity}'"
                        });
                        cmdList.Add(new SshCmdData
                        {
                            Cmd = $"uci set mspd48.@{pvv.ConfigString}[-1].sendtimeout='{pvv.Sendtimeout}'"
                        });
                        cmdList.Add(new SshCmdData
                        {
                            Cmd = $"uci set mspd48.@{pvv.ConfigString}[-1].recvtimeout='{pvv.Recvtimeout}'"
                        });
                        cmdList.Add(new SshCmdData
                        {
                            Cmd = $"uci set mspd48.@{pvv.ConfigString}[-1].betweentimeout='{pvv.Betweentimeout}'"
                        });
                        cmdList.Add(new SshCmdData
                        {
                            Cmd = $"uci set mspd48.@{pvv.ConfigString}[-1].etype='{pvv.Etype}'"
                        });

                        // Design 1 keeps GSM on wan with proto 3g. Other designs keep the Ethernet
                        // settings on wan and GSM on wan2. ReadParametersAsync picks the same
                        // names.
                        var network = "wan2";
                        if (cfg.AsduDesign == 1)
                        {
                            network = "wan";
                            cmdList.Add(new SshCmdData
                            {
                                Name = "Запись параметров сети",
                                Cmd = "/sbin/uci set network.wan.proto='3g'"
                            });

                            val = session.ExecuteCommand("/sbin/uci get mspd48.@input[0].enable");
                            res = val.IsSuccess ? val.Output.TrimEnd() : "";

                            // A failed read counts as empty. Input sections are created only when
                            // input[0].enable reads empty, so existing discrete input settings on
                            // a configured device are left alone.
                            if (string.IsNullOrEmpty(res))
                            {
                                cmdList.Add(new SshCmdData { Name = "Запись конфигурации дискретных датчиков" });

                                for (var i = 0; i < 3; i++)
                                {
                                    // Each of the three inputs gets a processor-specific port. A
                                    // processor not listed here keeps 121 for all three.
                                    var port = 121;
                                    switch (processor)
                                    {
                                        case "NUC9X-DEV":
                                            port = 11;
                                            if (i == 1)
                                                port = 12;
                                            else if (i == 2)
                                                port = 201;
                                            break;

                                        case "IMX287":
                                            port = 121;
                                            if (i == 1)
                                                port = 120;
                                            else if (i == 2)
                                                port = 80;
                                            break;

                                        case "ASDU TM-V":
                                            port = 202;
                                            if (i == 1)
                                                port = 37;
                                            else if (i == 2)
                                                port = 36;
                                            break;
                                    }

                                    cmdList.Add(new SshCmdData
                                    {
                                        Cmd = $"uci delete mspd48.@input[{i}]"
                                    });
                                    cmdList.Add(new SshCmdData
                                    {
                                        Cmd = "uci add mspd48 input"
                                    });

                                    cmdList.Add(new SshCmdData
                                    {
                                        Cmd = "uci set mspd48.@input[-1].enable='1'"
                                    });
                                    cmdList.Add(new SshCmdData
                                    {
                                        Cmd = "uci set mspd48.@input[-1].etype='51'"
                                    });
                                    cmdList.Add(new SshCmdData
                                    {
                                        Cmd = "uci set mspd48.@input[-1].ename='1'"
                                    });
                                    cmdList.Add(new SshCmdData
                                    {
                                        Cmd = "uci set mspd48.@input[-1].ptype='200'"
                                    });
                                    // pname runs 9, 10, 11 for inputs 0, 1, 2.
                                    cmdList.Add(new SshCmdData
                                    {
                                        Cmd = $"uci set mspd48.@input[-1].pname='{9 + i}'"
                                    });

                                    cmdList.Add(new SshCmdData
                                    {
                                        Cmd = $"uci set mspd48.@input[-1].port='{port}'"
                                    });

                                    cmdList.Add(new SshCmdData
                                    {
                                        Cmd = "uci set mspd48.@input[-1].inv='0'"
                                    });
                                }
                            }
                        }
                        else
                        {
                            // Switching to DHCP deletes the static options so stale values do not
                            // stay in the section.
                            if (cfg.IsDhcp)
                            {
                                cmdList.Add(new SshCmdData
                                {
                                    Name = "Запись параметров сети",
                                    Cmd = "/sbin/uci set network.wan.proto='dhcp'"
                                });
                                cmdList.Add(new SshCmdData { Cmd = "/sbin/uci delete network.wan.ipaddr" });
                                cmdList.Add(new SshCmdData { Cmd = "/sbin/uci delete network.wan.netmask" });
                                cmdList.Add(new SshCmdData { Cmd = "/sbin/uci delete network.wan.gateway" });
                                cmdList.Add(new SshCmdData { Cmd = "/sbin/uci delete network.wan.dns" });
                            }
                            else
                            {
                                cmdList.Add(new SshCmdData
                                {
                                    Name = "Запись параметров сети",
                                    Cmd = "/sbin/uci set network.wan.proto='static'"
                                });
                                cmdList.Add(new SshCmdData { Cmd = $"/sbin/uci set network.wan.ipaddr='{cfg.IpAddress}'" });
                                cmdList.Add(new SshCmdData { Cmd = $"/sbin/uci set network.wan.netmask='{cfg.MaskAddress}'" });
                                cmdList.Add(new SshCmdData { Cmd = $"/sbin/uci set network.wan.gateway='{cfg.GwAddress}'" });
                                var dns = cfg.DnsAddress1;

                                // uci keeps both servers in one space-separated value, which
                                // ReadParametersAsync splits on the space. A second entry that
                                // does not parse as an address is dropped.
                                if (!string.IsNullOrEmpty(cfg.DnsAddress2) && System.Net.IPAddress.TryParse(cfg.DnsAddress2, out _))
                                {
                                    dns = dns + " " + cfg.DnsAddress2;
                                }

                                cmdList.Add(new SshCmdData { Cmd = $"/sbin/uci set network.wan.dns='{dns}'" });
                            }
                        }

                        // GSM credentials go to the section the design picked, wan or wan2.
                        cmdList.Add(new SshCmdData
                        {
                            Name = "Запись параметров GSM",
                            Cmd = $"/sbin/uci set network.{network}.apn='{cfg.Apn}'",
                        });
                        cmdList.Add(new SshCmdData
                        {
                            Cmd = $"/sbin/uci set network.{network}.username='{cfg.Login}'",
                        });
                        cmdList.Add(new SshCmdData
                        {
                            Cmd = $"/sbin/uci set network.{network}.password='{cfg.Password}'",
                        });

                        // dnsmasq's rebind protection blocks private answers for names not in
                        // rebind_domain, so the server name is listed to let it resolve to a
                        // private address. The list is deleted first so repeated runs do not pile
                        // up entries.
                        cmdList.Add(new SshCmdData { Cmd = "/sbin/uci delete dhcp.@dnsmasq[0].rebind_domain" });
                        cmdList.Add(new SshCmdData { Cmd = $"/sbin/uci add_list dhcp.@dnsmasq[0].rebind_domain='{cfg.ServerName}'" });

                        // Only design 0 sets tracking on wan here. The block after this one tracks
                        // the network chosen above, which is wan itself under design 1.
                        if (cfg.AsduDesign == 0)
                        {
                            cmdList.Add(new SshCmdData { Cmd = "/sbin/uci delete mwan3.wan.track_ip" });
                            // The second track address falls back to a fixed public host when
                            // Mwan2Ip is empty.
                            cmdList.Add(new SshCmdData { Cmd = $"/sbin/uci add_list mwan3.wan.track_ip='{Properties.Settings.Default.MwanIp}'" });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"/sbin/uci add_list mwan3.wan.track_ip='{(string.IsNullOrEmpty(Properties.Settings.Default.Mwan2Ip) ? "8.8.8.8" : Properties.Settings.Default.Mwan2Ip)}'"
                            });
                            cmdList.Add(new SshCmdData { Cmd = "/sbin/uci set mwan3.wan.timeout='5'" });
                            cmdList.Add(new SshCmdData { Cmd = "/sbin/uci set mwan3.wan.interval='10'" });
                            cmdList.Add(new SshCmdData { Cmd = "/sbin/uci set mwan3.wan.reliability='1'" });
                            cmdList.Add(new SshCmdData { Cmd = "/sbin/uci set mwan3.wan.down='5'" });
                        }
                        else if (processor == "NUC9X-DEV")
                        {
                            // Design 1 on a NUC9X-DEV disables the wan track entry; the block
                            // below still sets its options.
                            cmdList.Add(new SshCmdData { Cmd = "/sbin/uci set mwan3.wan.enabled='0'" });
                        }

                        // Deleting before add_list keeps repeated runs from adding duplicate track
                        // hosts.
                        cmdList.Add(new SshCmdData { Cmd = $"/sbin/uci delete mwan3.{network}.track_ip" });
                        cmdList.Add(new SshCmdData { Cmd = $"/sbin/uci add_list mwan3.{network}.track_ip='{Properties.Settings.Default.MwanIp}'" });
                        cmdList.Add(new SshCmdData
                        {
                            Cmd = $"/sbin/uci add_list mwan3.{network}.track_ip='{(string.IsNullOrEmpty(Properties.Settings.Default.Mwan2Ip) ? "8.8.8.8" : Properties.Settings.Default.Mwan2Ip)}'"
                        });

                        // The interface chosen above is tracked with timeout 10 and interval 20,
                        // longer than the design 0 wan timing.
                        cmdList.Add(new SshCmdData { Cmd = $"/sbin/uci set mwan3.{network}.timeout='10'" });
                        cmdList.Add(new SshCmdData { Cmd = $"/sbin/uci set mwan3.{network}.interval='20'" });
                        cmdList.Add(new SshCmdData { Cmd = $"/sbin/uci set mwan3.{network}.reliability='1'" });
                        cmdList.Add(new SshCmdData { Cmd = $"/sbin/uci set mwan3.{network}.down='5'" });

                        // watchcat, NTP and the tester script all check reachability of the same
                        // server name.
                        cmdList.Add(new SshCmdData { Cmd = $"/sbin/uci set system.@watchcat[-1].pinghosts='{cfg.ServerName}'" });

                        cmdList.Add(new SshCmdData { Cmd = $"/sbin/uci set ntpclient.@ntpserver[0].hostname='{cfg.ServerName}'" });
                        // Deleting before add_list keeps repeated runs from adding duplicate
                        // servers. The public pool follows the site server as a second source.
                        cmdList.Add(new SshCmdData { Cmd = "/sbin/uci delete system.ntp.server" });
                        cmdList.Add(new SshCmdData { Cmd = $"/sbin/uci add_list system.ntp.server='{cfg.ServerName}'" });
                        cmdList.Add(new SshCmdData { Cmd = "/sbin/uci add_list system.ntp.server='0.openwrt.pool.ntp.org'" });

                        // tester.sh is written one line per command. The first echo truncates the
                        // file and the rest append, so their order is the script's order. The
                        // script pings the server; on failure it pings MwanIp, and restarts the
                        // interfaces only if that fails too, otherwise it restarts just the
                        // firewall.
                        if (cfg.AsduDesign != 1)
                        {
                            cmdList.Add(new SshCmdData { Cmd = "echo '#!/bin/sh' > /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = $"echo 'if ! ping -q -c 3 -W 30 {cfg.ServerName} > /dev/null; then' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '   echo ping 1 err' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '   logger ping 1 err' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"echo '   if ! ping -q -c 2 -W 30 {Properties.Settings.Default.MwanIp} > /dev/null; then' >> /bin/tester.sh"
                            });
                            cmdList.Add(new SshCmdData { Cmd = "echo '       (ifup -a; sleep 20;/etc/init.d/firewall restart)&' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '       echo wan err: ifup all' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '       logger wan err: ifup all' >> /bin/tester.sh" });

                            cmdList.Add(new SshCmdData { Cmd = "echo '   else' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '       (/etc/init.d/firewall restart)&' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '       echo firewall restart' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '       logger firewall restart' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '   fi' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo 'else' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '   echo wan OK' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '   logger wan OK' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo 'fi' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo 'exit 0' >> /bin/tester.sh" });
                        }
                        else if (cfg.AsduDesign == 1)
                        {
                            cmdList.Add(new SshCmdData { Cmd = "echo '#!/bin/sh' > /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = $"echo 'if ! ping -q -c 3 -W 30 {cfg.ServerName} > /dev/null; then' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '   echo ping 1 err' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '   logger ping 1 err' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"echo '   if ! ping -q -c 2 -W 30 {Properties.Settings.Default.MwanIp} > /dev/null; then' >> /bin/tester.sh"
                            });
                            // The interface restart depends on the processor: the modem script
                            // followed by a full network restart, the modem script followed by
                            // ifup wan, or ifup wan alone.
                            if (processor == "NUC9X-DEV")
                            {
                                cmdList.Add(new SshCmdData
                                {
                                    Cmd =
                                        "echo '       (/usr/sbin/modemUP.sh; sleep 10; /etc/init.d/network restart; sleep 20;/etc/init.d/firewall restart)&' >> /bin/tester.sh"
                                });
                                cmdList.Add(new SshCmdData { Cmd = "echo '       echo wan err: wan restart' >> /bin/tester.sh" });
                            }
                            else if (processor == "IMX287")
                            {
                                cmdList.Add(new SshCmdData
                                {
                                    Cmd = "echo '       (/usr/sbin/modemUP.sh; sleep 10; ifup wan; sleep 20;/etc/init.d/firewall restart)&' >> /bin/tester.sh"
                                });
                                cmdList.Add(new SshCmdData { Cmd = "echo '       echo wan err: wan restart' >> /bin/tester.sh" });
                            }
                            else
                            {
                                cmdList.Add(new SshCmdData
                                {
                                    Cmd = "echo '       (ifup wan; sleep 20;/etc/init.d/firewall restart)&' >> /bin/tester.sh"
                                });
                                cmdList.Add(new SshCmdData { Cmd = "echo '       echo wan err: wan restart' >> /bin/tester.sh" });
                            }
                            cmdList.Add(new SshCmdData { Cmd = "echo '       logger wan err: wan restart' >> /bin/tester.sh" });

                            cmdList.Add(new SshCmdData { Cmd = "echo '   else' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '       (/etc/init.d/firewall restart)&' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '       echo firewall restart' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '       logger firewall restart' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '   fi' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo 'else' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '   echo wan OK' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo '   logger wan OK' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo 'fi' >> /bin/tester.sh" });
                            cmdList.Add(new SshCmdData { Cmd = "echo 'exit 0' >> /bin/tester.sh" });
                        }

                        // The script is made executable after its last line is written, so cron
                        // can run it.
                        cmdList.Add(new SshCmdData { Cmd = "chmod 755 /bin/tester.sh" });

                        if (cfg.AsduDesign == 0)
                        {
                            // The module 0 command list is rebuilt for design 0 only. Its et
                            // values 50 and 51 are the Etype of MkddTermo and MkddDiscrete, which
                            // the self-test matches on.
                            cmdList.Add(new SshCmdData { Cmd = "/sbin/uci delete mspd48.@module[0].command" });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd =
                                    "/sbin/uci add_list mspd48.@module[0].command='addr=1:func=3:reg=300:len=4:type=analog:et=50:en=1:pt=9:pn=1:max=[55,55,55,55]:min=[-50,5,5,0]'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd =
                                    "/sbin/uci add_list mspd48.@module[0].command='addr=1:func=2:reg=200:len=16:type=discrete:et=51:en=1:pt=200:pn=1'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd =
                                    "/sbin/uci add_list mspd48.@module[0].command='addr=1:func=2:reg=216:len=16:type=discrete:et=52:en=1:pt=201:pn=1'"
                            });
                        }
                        ////кключить модули
                        cmdList.Add(new SshCmdData
                        {
                            Cmd = "/sbin/uci delete mspd48.comport1.devices"
                        });
                        // The module list is rebuilt from the bus addresses of the enabled
                        // modules. ReadParametersAsync enables modules by matching these same
                        // addresses.
                        cmdList.Add(new SshCmdData { Cmd = "/sbin/uci delete mspd48.comport2.devices" });
                        var hasClimatModule = false;
                        foreach (var module in cfg.Modules.Where(w => w.IsEnable))
                        {
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = $"/sbin/uci add_list mspd48.comport1.devices='{module.Address}'"
                            });
                            // Address 2 is the climate module in Modules; its presence switches
                            // the climat section on with fixed thresholds.
                            if (module.Address == 2)
                            {
                                hasClimatModule = true;
                            }
                        }

                        if (hasClimatModule)
                        {
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = "uci set mspd48.climat.enable='1'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = "uci set mspd48.climat.etype='60'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = "uci set mspd48.climat.cond1on='23'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = "uci set mspd48.climat.cond1off='20'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = "uci set mspd48.climat.cond2on='25'"
                            });
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = "uci set mspd48.climat.cond2off='22'"
                            });
                        }
                        else
                        {
                            cmdList.Add(new SshCmdData
                            {
                                Cmd = "uci set mspd48.climat.enable='0'"
                            });
                        }

                        cmdList.Add(new SshCmdData
                        {
                            Name = "Передача команд из файла cmd.txt"
                        });
                        // cmd.txt is read from the current directory, after all generated commands
                        // and before commit, so its lines can override anything above.
                        cmdList.AddRange(GetCmdFromFile("cmd.txt"));

                        cmdList.Add(new SshCmdData { Name = "Сохранение изменений", Cmd = "/sbin/uci commit" });

                        cmdList.Add(new SshCmdData { Name = "Сохранение изменений", Cmd = "/sbin/uci commit" });
                        cmdList.Add(new SshCmdData
                        {
                            Name = "Остановка служб",
                            Cmd = "/etc/init.d/mspd48 stop"
                        });

                        // Entries without Cmd only change the status text, but they still count
                        // toward progress. With 200 entries, the 100th reports 100 * 60 / 200 =
                        // 30.
                        var cmdNumber = 0;
                        foreach (var cmd in cmdList)
                        {
                            token.ThrowIfCancellationRequested();
                            if (!string.IsNullOrEmpty(cmd.Name))
                            {
                                cfg.SettingState.Name = cmd.Name;
                            }

                            if (!string.IsNullOrEmpty(cmd.Cmd))
                            {
                                session.ExecuteCommand(cmd.Cmd);
                            }

                            var percent = (++cmdNumber) * MaxCmdPercent / cmdList.Count;
                            progress.Report(percent);
                            // A 100 ms pause follows each entry, and the token passed to the delay
                            // makes cancellation take effect between commands.
                            await Task.Delay(100, token);
                        }

                        cfg.SettingState.Name = "Остановка служб";
                        session.ExecuteCommand("/etc/init.d/mspd48 stop");
                        // The service is stopped and the old binary removed before the upload
                        // replaces it.
                        session.ExecuteCommand("rm /sbin/MSPD48");

                        cfg.SettingState.Name = "Копируем файлы";
                        token.ThrowIfCancellationRequested();

                        // The path is CurrentDirectory/FirmwarePath/<processor>/MSPD48, so a
                        // folder must exist for every upper-case processor or model name the
                        // device can report.
                        var firmwareMspd = Path.Combine(Environment.CurrentDirectory,
                            Properties.Settings.Default.FirmwarePath,
                            processor,
                            "MSPD48");

                        if (!File.Exists(firmwareMspd))
                        {
                            throw new Exception("Нет файла прошивки " + firmwareMspd);
                        }

                        var transferOptions = new TransferOptions
                        {
                            TransferMode = TransferMode.Binary
                        };
                        transferOptions.ResumeSupport.State = TransferResumeSupportState.Off;
                        transferOptions.FilePermissions = new FilePermissions(755);

                        // Check throws if the transfer failed, including when OnTransferProgress
                        // closed the session on cancel.
                        session.PutFiles(firmwareMspd, "/sbin/MSPD48", false, transferOptions).Check();
                        progress.Report(MaxTransferPercent);

                        session.ExecuteCommand("chmod 755 /sbin/MSPD48");

                        token.ThrowIfCancellationRequested();

                        //проверка фала crontabs
                        cfg.SettingState.Name = "Проверка файла диспетчера задач";
                        val = session.ExecuteCommand("cat /etc/crontabs/root");
                        var crontabs = val.IsSuccess ? val.Output : "";
                        // A crontab of 30 characters or more is kept as it is. A shorter one is
                        // replaced and must reach 50 characters afterwards, or the job fails.
                        if (crontabs.Length < 30)
                        {
                            // Schedule: tester.sh every 15 minutes, a service start every 20
                            // minutes and a restart at 03:00 on Thursdays. Design 2 also runs
                            // wdi_reset.sh every minute.
                            session.ExecuteCommand("echo '*/15 * * * * /bin/tester.sh' > /etc/crontabs/root").Check();
                            session.ExecuteCommand("echo '*/20 * * * * /etc/init.d/mspd48 start' >> /etc/crontabs/root").Check();
                            if (cfg.AsduDesign == 2)
                            {
                                session.ExecuteCommand("echo '* * * * * /usr/sbin/wdi_reset.sh' >> /etc/crontabs/root").Check();
                            }

                            session.ExecuteCommand("echo '0 3 * * 4 /etc/init.d/mspd48 restart' >> /etc/crontabs/root").Check();

                            val = session.ExecuteCommand("cat /etc/crontabs/root");
                            crontabs = val.IsSuccess ? val.Output : "";
                            if (crontabs.Length < 50)
                            {
                                throw new Exception("Поврежден файл диспетчера задач!");
                            }
                        }

                        token.ThrowIfCancellationRequested();

                        // The date uses the thread culture's short format, the same culture
                        // ReadParametersAsync parses it with.
                        if (cfg.Vvod != null)
                        {
                            session.ExecuteCommand(
                                $"/sbin/uci set mspd48.main.commissioning='{cfg.Vvod.Value.ToShortDateString()}'");
                            session.ExecuteCommand("/sbin/uci set mspd48.main.needsend='1'");
                        }

                        token.ThrowIfCancellationRequested();

                        if (!string.IsNullOrEmpty(cfg.Installer))
                        {
                            // The previous installer is kept in installer_back before the new
                            // value is written.
                            val = session.ExecuteCommand("/sbin/uci get mspd48.main.installer");
                            var oldInstaller = val.IsSuccess ? val.Output.TrimEnd() : "";
                            var encoding = Encoding.GetEncoding("koi8");
                            // The read text is reinterpreted: its cp1251 bytes are decoded as
                            // KOI8.
                            var inst2 = MainParamsViewModel.ReEncode(encoding, Encoding.GetEncoding("windows-1251"), oldInstaller);
                            if (!string.IsNullOrEmpty(inst2))
                            {
                                token.ThrowIfCancellationRequested();
                                // The whole command is re-encoded: each character becomes the
                                // cp1251 character whose byte is its KOI8 byte, so text sent as
                                // cp1251 lands as KOI8 bytes. ASCII parts are unchanged.
                                var s = MainParamsViewModel.ReEncode(Encoding.GetEncoding("windows-1251"),
                                encoding, $"uci set mspd48.main.installer_back='{inst2}'");
                                session.ExecuteCommand(s);
                            }
                            var s1 = MainParamsViewModel.ReEncode(Encoding.GetEncoding("windows-1251"),
                                Encoding.GetEncoding("koi8"), $"uci set mspd48.main.installer='{cfg.Installer}'");
                            session.ExecuteCommand(s1);
                        }

                        // Local time with offset, formatted by the thread culture. The previous
                        // value is kept in installtime_back first.
                        var d = new DateTimeOffset(DateTime.Now);

                        val = session.ExecuteCommand("/sbin/uci get mspd48.main.installtime");
                        var installTime = val.IsSuccess ? val.Output.TrimEnd() : "";
                        if (!string.IsNullOrEmpty(installTime))
                        {
                            token.ThrowIfCancellationRequested();
                            session.ExecuteCommand(
                                $"/sbin/uci set mspd48.main.installtime_back='{installTime}'");
                        }

                        token.ThrowIfCancellationRequested();
                        session.ExecuteCommand($"/sbin/uci set mspd48.main.installtime='{d}'");

                        // This commit covers the settings written after the command list, before
                        // reload and reboot.
                        session.ExecuteCommand("/sbin/uci commit");

                        await Task.Delay(3000, token);
                        token.ThrowIfCancellationRequested();

                        cfg.SettingState.Name = "Запуск служб";
                        session.ExecuteCommand("/etc/init.d/network reload");
                        session.ExecuteCommand("/etc/init.d/dnsmasq reload");

                        // The device reboots on its own after this. The three 40 s waits give it
                        // 120 s before the job reports success, and cancelling during them only
                        // stops the waiting.
                        session.ExecuteCommand("reboot");
                        await Task.Delay(40000, token);
                        progress.Report(MaxTransferPercent + 3);

                        await Task.Delay(40000, token);
                        progress.Report(MaxTransferPercent + 5);

                        await Task.Delay(40000, token);
                    }

                    progress.Report(100);
                    cfg.SettingState.Name = "Успешно завершено.";
                    cfg.SettingState.CurrentState = "Normal";
                }
                catch
                {
                    // Cancellation passes through here too, before Button3_Click replaces the
                    // text.
                    cfg.SettingState.Name = "Ошибка настройки!";
                    cfg.SettingState.CurrentState = "Alarm";

                    throw;
                }
                finally
                {
                    cfg.InProgress = false;
                }
            }, token);
        }

        /// <summary>
        /// Reads the controller's uci settings back into the view model; only fields read here
        /// change. A device whose enable reads 0 keeps what it shows, unless its Device is empty,
        /// in which case defaults are filled in.
        /// </summary>
        private Task ReadParametersAsync(object config, CancellationToken token, IProgress<double> progress)
        {
            var cfg = config as MainParamsViewModel;
            if (cfg is null)
                throw new Exception("Параметр конфигурации в SetParametersAsync равен null!");

            return Task.Run(
                () =>
                    {
                        cfg.InProgress = true;

                        try
                        {
                            token.ThrowIfCancellationRequested();

                            cfg.SettingState.Name = "";
                            cfg.SettingState.CurrentState = "Off";
                            progress.Report(0);
                            cfg.SettingState.Name = "Попытка подключение к устройству АСДУ ТМ3";
                            var sessionOptions = new SessionOptions
                            {
                                Protocol = Protocol.Scp,
                                PortNumber = 22,
                                HostName = Properties.Settings.Default.MspdIP,
                                UserName = "root",
                                Password = "<device-password>",
                                SshHostKeyFingerprint = Properties.Settings.Default.SshHostKeyFingerprint,
                                FtpSecure = FtpSecure.None,
                                Timeout = TimeSpan.FromSeconds(60)
                            };

                            using (var session = new Session())
                            {
                                session.Open(sessionOptions);

                                cfg.SettingState.Name = "Подключение к устройству АСДУ ТМ3 успешно";
                                Thread.Sleep(1000);

                                cfg.SettingState.Name = "Чтение номера станции";
                                var val = session.ExecuteCommand("/sbin/uci get mspd48.main.address");
                                if (!val.IsSuccess)
                                {
                                    throw new Exception("Не удалось считать номер станции из устройства!");
                                }

                                var res = val.IsSuccess ? val.Output.TrimEnd() : "";
                                // A non-numeric address leaves ObjectId and the region untouched.
                                if (!string.IsNullOrEmpty(res) && int.TryParse(res, out var intObj))
                                {
                                    cfg.ObjectId = intObj;
                                    // A BssNumber of the form region-number gives the region
                                    // before the hyphen. Any other shape leaves CurrRegion as it
                                    // was.
                                    var s = cfg.Object.BssNumber.Split('-');
                                    if (s.Length == 2 && !string.IsNullOrEmpty(s[0]))
                                    {
                                        cfg.CurrRegion = s[0];
                                    }

                                    Thread.Sleep(1000);
                                    // Setting CurrRegion can change the region selection, whose
                                    // handler moves the site list back to its first entry.
                                    // ObjectId is therefore set again after the pause.
                                    cfg.ObjectId = intObj;
                                }

                                cfg.SettingState.Name = "Чтение серийного номера ядра";
                                val = session.ExecuteCommand("/sbin/uci get mspd48.main.serial");
                                if (!val.IsSuccess)
                                {
                                    throw new Exception("Не удалось считать серийный номер ядра из устройства!");
                                }

                                res = val.Output;
                                // This only checks that the serial is an integer; FormatException
                                // stops the read.
                                int.Parse(res);

                                session.ExecuteCommand("/sbin/uci get mspd48.main.processor");

                                cfg.SettingState.Name = "Чтение исполнения";
                                var design = 0;
                                val = session.ExecuteCommand("/sbin/uci get mspd48.main.devicetype");
                                res = val.IsSuccess ? val.Output.TrimEnd() : "";
                                // Any positive devicetype is shown as design 1; zero, missing or
                                // unparseable gives 0.
                                if (!string.IsNullOrEmpty(res) && int.TryParse(res, out design) && design > 0)
                                {
                                    design = 1;
                                }

                                cfg.AsduDesign = design;
                                progress.Report(5);
                                cfg.SettingState.Name = "Чтение параметров сервера";

                                //значение сервера
                                val = session.ExecuteCommand("/sbin/uci get mspd48.socket.address");
                                if (!val.IsSuccess)
                                {
                                    throw new Exception("Не удалось считать адрес сервера из устройства!");
                                }

                                cfg.ServerName = val.Output.TrimEnd();

                                val = session.ExecuteCommand("/sbin/uci get mspd48.socket.port");
                                if (!val.IsSuccess)
                                {
                                    throw new Exception("Не удалось считать порт сервера из устройства!");
                                }

                                // A port that is not an integer throws and stops the read.
                                cfg.ServerPort = int.Parse(val.Output.TrimEnd());

                                val = session.ExecuteCommand("/sbin/uci get mspd48.socket.recvtimeout");
                                // A missing recvtimeout is shown as 10000.
                                var recvTimeout = val.IsSuccess ? val.Output.TrimEnd() : "10000";
                                cfg.ServerTimeout = int.Parse(recvTimeout);

                                progress.Report(10);
                                cfg.SettingState.Name = "Чтение параметров связи";
                                var network = "wan2";

                                // Only design 0 has static addressing on wan. An empty ipaddr
                                // leaves IsDhcp and the address fields as they were.
                                if (cfg.AsduDesign == 0)
                                {
                                    val = session.ExecuteCommand("/sbin/uci get network.wan.ipaddr");
                                    var ip = val.IsSuccess ? val.Output.TrimEnd() : "";
                                    if (!string.IsNullOrEmpty(ip))
                                    {
                                        cfg.IsDhcp = false;
                                        cfg.IpAddress = ip;
                                        val = session.ExecuteCommand("/sbin/uci get network.wan.netmask");
                                        var mask = val.IsSuccess ? val.Output.TrimEnd() : "";

                                        cfg.MaskAddress = mask;
                                        val = session.ExecuteCommand("/sbin/uci get network.wan.gateway");

                                        var gw = val.IsSuccess ? val.Output.TrimEnd() : "";

                                        cfg.GwAddress = gw;
                                        val = session.ExecuteCommand("/sbin/uci get network.wan.dns");
                                        var dns = val.IsSuccess ? val.Output.TrimEnd() : "";
                                        // dns holds the servers separated by spaces, as
                                        // SetParametersAsync writes them; a third server is
                                        // ignored.
                                        var arr = dns.Split(' ');

                                        if (arr.Length > 0)
                                        {
                                            cfg.DnsAddress1 = arr[0];
                                            if (arr.Length > 1)
                                            {
                                                cfg.DnsAddress2 = arr[1];
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    network = "wan";
                                }

                                val = session.ExecuteCommand($"/sbin/uci get network.{network}.apn");
                                // A missing APN is shown as internet.
                                cfg.Apn = val.IsSuccess ? val.Output.TrimEnd() : "internet";
                                val = session.ExecuteCommand($"/sbin/uci get network.{network}.username");
                                cfg.Login = val.IsSuccess ? val.Output.TrimEnd() : "";
                                val = session.ExecuteCommand($"/sbin/uci get network.{network}.password");
                                cfg.Password = val.IsSuccess ? val.Output.TrimEnd() : "";

                                val = session.ExecuteCommand("/sbin/uci get mspd48.main.commissioning");
                                var strVvod = val.IsSuccess ? val.Output.TrimEnd() : "";
                                if (!string.IsNullOrEmpty(strVvod) && DateTime.TryParse(strVvod, out var v))
                                {
                                    cfg.Vvod = v;
                                }

                                progress.Report(15);
                                cfg.SettingState.Name = "Чтение параметров настройки электросчетчиков";
                                // Indexes 0 to 2 follow the order SetParametersAsync writes the
                                // sections in. A failed enable read counts as 0.
                                for (var i = 0; i < 3; i++)
                                {
                                    val = session.ExecuteCommand($"/sbin/uci get mspd48.@ecounter[{i}].enable");
                                    var res1 = val.IsSuccess ? val.Output.TrimEnd() : "0";
                                    if (!string.IsNullOrEmpty(res1) && int.TryParse(res1, out var isE))
                                    {
                                        cfg.Ecounters[i].IsEnable = isE > 0;
                                        if (cfg.Ecounters[i].IsEnable == false)
                                        {
                                            // Defaults are filled only when Device is empty, so a
                                            // disabled meter keeps the values shown before.
                                            if (string.IsNullOrEmpty(cfg.Ecounters[i].Device))
                                            {
                                                // Значения по умолчанию
                                                cfg.Ecounters[i].Device = "/dev/ttyAPP2";
                                                cfg.Ecounters[i].Type = 0;
                                                cfg.Ecounters[i].Address = "0";
                                                cfg.Ecounters[i].RadioCmd = "";
                                                cfg.Ecounters[i].Hex = "";
                                                cfg.Ecounters[i].RadioType = 0;
                                            }
                                        }
                                        else
                                        {
                                            val = session.ExecuteCommand($"/sbin/uci get mspd48.@ecounter[{i}].type");
                                            // int.Parse throws on a non-numeric type and stops the
                                            // whole read.
                                            cfg.Ecounters[i].Type = int.Parse(val.IsSuccess ? val.Output.TrimEnd() : "0");
                                            val = session.ExecuteCommand($"/sbin/uci get mspd48.@ecounter[{i}].device");
                                            cfg.Ecounters[i].Device = val.IsSuccess ? val.Output.TrimEnd() : "/dev/ttyAPP2";
                                            val = session.ExecuteCommand($"/sbin/uci get mspd48.@ecounter[{i}].address");
                                            cfg.Ecounters[i].Address = val.IsSuccess ? val.Output.TrimEnd() : "0";
                                            val = session.ExecuteCommand($"/sbin/uci get mspd48.@ecounter[{i}].cmd");
                                            cfg.Ecounters[i].RadioCmd = val.IsSuccess ? val.Output.TrimEnd() : "";
                                            val = session.ExecuteCommand($"/sbin/uci get mspd48.@ecounter[{i}].hex");
                                            var hex = val.IsSuccess ? val.Output.TrimEnd() : "";
                                            // Stored as a 0/1 flag, so 0 shows as empty and any
                                            // other value shows as read.
                                            cfg.Ecounters[i].Hex = hex.Equals("0") ? "" : hex;
                                            val = session.ExecuteCommand($"/sbin/uci get mspd48.@ecounter[{i}].plc");
                                            var plcStr = val.IsSuccess ? val.Output.TrimEnd() : "";
                                            var plcRadioType = 0;
                                            if (!string.IsNullOrEmpty(plcStr) && int.TryParse(plcStr, out var t))
                                            {
                                                plcRadioType = t;
                                            }

                                            cfg.Ecounters[i].RadioType = plcRadioType;
                                        }
                                    }
                                }

                                progress.Report(30);
                                cfg.SettingState.Name = "Чтение параметров настройки ЭПУ";
                                for (var i = 0; i < 3; i++)
                                {
                                    val = session.ExecuteCommand($"/sbin/uci get mspd48.@ibp[{i}].enable");
                                    var res1 = val.IsSuccess ? val.Output.TrimEnd() : "0";

                                    if (!string.IsNullOrEmpty(res1) && int.TryParse(res1, out var isE))
                                    {
                                        cfg.Ibps[i].IsEnable = isE > 0;
                                        if (cfg.Ibps[i].IsEnable == false)
                                        {
                                            if (string.IsNullOrEmpty(cfg.Ibps[i].Device))
                                            {
                                                // Значения по умолчанию
                                                cfg.Ibps[i].Device = "/dev/ttyAPP3";
                                                cfg.Ibps[i].Type = 1;
                                                cfg.Ibps[i].Address = "1";
                                                cfg.Ibps[i].Ktran = "";
                                            }
                                        }
                                        else
                                        {
                                            val = session.ExecuteCommand($"/sbin/uci get mspd48.@ibp[{i}].type");
                                            cfg.Ibps[i].Type = int.Parse(val.IsSuccess ? val.Output.TrimEnd() : "1");
                                            val = session.ExecuteCommand($"/sbin/uci get mspd48.@ibp[{i}].device");
                                            cfg.Ibps[i].Device = val.IsSuccess ? val.Output.TrimEnd() : "/dev/ttyAPP3";
                                            val = session.ExecuteCommand($"/sbin/uci get mspd48.@ibp[{i}].address");
                                            cfg.Ibps[i].Address = val.IsSuccess ? val.Output.TrimEnd() : "1";
                                            // This undoes the octet rewrite of SetParametersAsync.
                                            // An Ethernet address that matches IbpIp in all but
                                            // its last character is shown as IbpIp itself.
                                            if (cfg.Ibps[i].IsEthernet() && cfg.Ibps[i].Device != Properties.Settings.Default.IbpIp
                                                && cfg.Ibps[i].Device.StartsWith(Properties.Settings.Default.IbpIp.Substring(0, Properties.Settings.Default.IbpIp.Length - 1)))
                                            {
                                                cfg.Ibps[i].Device = Properties.Settings.Default.IbpIp;
                                            }
                                            val = session.ExecuteCommand($"/sbin/uci get mspd48.@ibp[{i}].ktran");
                                            var ktran = val.IsSuccess ? val.Output.TrimEnd() : "";
                                            cfg.Ibps[i].Ktran = ktran;
                                        }
                                    }
                                }

                                progress.Report(55);
                                cfg.SettingState.Name = "Чтение параметров настройки ПВВ";
                                // Only one free section exists; the loop keeps the same shape as
                                // the others.
                                for (var i = 0; i < 1; i++)
                                {
                                    val = session.ExecuteCommand($"/sbin/uci get mspd48.@free[{i}].enable");
                                    var res1 = val.IsSuccess ? val.Output.TrimEnd() : "0";

                                    if (!string.IsNullOrEmpty(res1) && int.TryParse(res1, out var isE))
                                    {
                                        cfg.Pvv.IsEnable = isE > 0;
                                        if (cfg.Pvv.IsEnable == false)
                                        {
                                            if (string.IsNullOrEmpty(cfg.Pvv.Device))
                                            {
                                                // Значения по умолчанию
                                                cfg.Pvv.Type = 3;
                                                cfg.Pvv.Device = "/dev/ttyAPP3";
                                                cfg.Pvv.Address = "1";
                                            }
                                        }
                                        else
                                        {
                                            val = session.ExecuteCommand($"/sbin/uci get mspd48.@free[{i}].type");
                                            cfg.Pvv.Type = int.Parse(val.IsSuccess ? val.Output.TrimEnd() : "3");
                                            val = session.ExecuteCommand($"/sbin/uci get mspd48.@free[{i}].device");
                                            cfg.Pvv.Device = val.IsSuccess ? val.Output.TrimEnd() : "/dev/ttyAPP3";
                                            val = session.ExecuteCommand($"/sbin/uci get mspd48.@free[{i}].address");
                                            cfg.Pvv.Address = val.IsSuccess ? val.Output.TrimEnd() : "1";

                                            // An empty value from a successful read also falls
                                            // back to the default port.
                                            if (string.IsNullOrEmpty(cfg.Pvv.Device))
                                            {
                                                cfg.Pvv.Device = "/dev/ttyAPP3";
                                            }
                                        }
                                    }
                                }

                                progress.Report(60);
                                cfg.SettingState.Name = "Чтение параметров настройки ДГУ";
                                for (var i = 0; i < 2; i++)
                                {
                                    val = session.ExecuteCommand($"/sbin/uci get mspd48.@dgu[{i}].enable");
                                    var res1 = val.IsSuccess ? val.Output.TrimEnd() : "0";

                                    if (!string.IsNullOrEmpty(res1) && int.TryParse(res1, out var isE))
                                    {
                                        cfg.DguList[i].IsEnable = isE > 0;
                                        if (cfg.DguList[i].IsEnable == false)
                                        {
                                            if (string.IsNullOrEmpty(cfg.DguList[i].Device))
                                            {
                                                // Значения по умолчанию
                                                if (cfg.AsduDesign == 0)
                                                {
                                                    // Default ports depend on the design. Design 0 puts
                                                    // ДГУ 1 on ttyAPP0 and ДГУ 2 on ttyAPP1; the other
                                                    // designs share ttyAPP3.
                                                    cfg.DguList[i].Device = (i == 1) ? "/dev/ttyAPP1" : "/dev/ttyAPP0";
                                                }
                                                else
                                                {
                                                    cfg.DguList[i].Device = "/dev/ttyAPP3";
                                                }

                                                cfg.DguList[i].Type = 3;
                                                cfg.DguList[i].Address = "1";
                                            }
                                        }
                                        else
                                        {
                                            val = session.ExecuteCommand($"/sbin/uci get mspd48.@dgu[{i}].type");
                                            cfg.DguList[i].Type = int.Parse(val.IsSuccess ? val.Output.TrimEnd() : "3");
                                            val = session.ExecuteCommand($"/sbin/uci get mspd48.@dgu[{i}].device");
                                            cfg.DguList[i].Device =
                                               val.IsSuccess ? val.Output.TrimEnd() :
                                               (cfg.AsduDesign == 0) ? (i == 1) ? "/dev/ttyAPP1" : "/dev/ttyAPP0" : "/dev/ttyAPP3";
                                            val = session.ExecuteCommand($"/sbin/uci get mspd48.@dgu[{i}].address");
                                            cfg.DguList[i].Address = val.IsSuccess ? val.Output.TrimEnd() : "1";
                                        }
                                    }
                                }

                                progress.Report(65);
                                cfg.SettingState.Name = "Чтение параметров настройки модулей расширения";

                                // All modules are cleared first, so those missing from
                                // comport1.devices end up disabled.
                                foreach (var module in cfg.Modules)
                                {
                                    module.IsEnable = false;
                                }

                                val = session.ExecuteCommand("/sbin/uci get mspd48.comport1.devices");
                                var devices = val.IsSuccess ? val.Output.TrimEnd() : "";

                                if (!string.IsNullOrEmpty(devices))
                                {
                                    var mods = devices.Split(' ');
                                    foreach (var mod in mods)
                                    {
                                        if (int.TryParse(mod, out var addr))
                                        {
                                            // Addresses not in Modules are ignored; if addresses
                                            // repeat, only the first matching module is enabled.
                                            var m = cfg.Modules.FirstOrDefault(w => w.Address == addr);
                                            if (m != null)
                                            {
                                                m.IsEnable = true;
                                            }
                                        }
                                    }
                                }
                            }

                            progress.Report(85);
                            Thread.Sleep(1000);

                            progress.Report(100);
                            cfg.SettingState.Name = "Успешно завершено.";
                            cfg.SettingState.CurrentState = "Normal";
                        }
                        catch
                        {
                            cfg.SettingState.Name = "Ошибка чтение параметров настройки!";
                            cfg.SettingState.CurrentState = "Alarm";

                            throw;
                        }
                        finally
                        {
                            cfg.InProgress = false;
                        }
                    }, token);
        }

        /// <summary>
        /// Runs one shell command built from Diagnostics.Type and Address and shows its output.
        /// There is no cancellation token.
        /// </summary>
        private Task DiagnosticsAsync(object config)
        {
            var cfg = config as MainParamsViewModel;
            if (cfg is null)
                throw new Exception("Параметр конфигурации в DiagnosticsAsync равен null!");

            return Task.Run(async () =>
            {
                cfg.Diagnostics.InProgress = true;
                cfg.Diagnostics.Result = "Ожидание завершения команды...";
                try
                {
                    cfg.Diagnostics.SettingState.CurrentState = "Off";
                    cfg.Diagnostics.SettingState.Name = "";

                    var sessionOptions = new SessionOptions
                    {
                        Protocol = Protocol.Scp,
                        PortNumber = 22,
                        HostName = Properties.Settings.Default.MspdIP,
                        UserName = "root",
                        Password = "<device-password>",
                        SshHostKeyFingerprint = Properties.Settings.Default.SshHostKeyFingerprint,
                        FtpSecure = FtpSecure.None,
                        Timeout = TimeSpan.FromSeconds(60)
                    };

                    using (var session = new Session())
                    {
                        session.Open(sessionOptions);

                        var cmd = $"{cfg.Diagnostics.Type} {cfg.Diagnostics.Address}";
                        var val = session.ExecuteCommand(cmd);
                        if (val.IsSuccess == false)
                        {
                            throw new Exception("Не удалось выполнить команду: " + cmd + "!");
                        }

                        var res = val.Output;
                        // Empty output counts as a failed check even when the command succeeded.
                        cfg.Diagnostics.Result = string.IsNullOrEmpty(res) ? "Ошибка! Проверка не удалась!" : res;
                        await Task.Delay(100);

                        cfg.Diagnostics.Result += "Проверка завершена!";
                    }
                }
                catch
                {
                    cfg.Diagnostics.Result = "Ошибка!";
                    cfg.Diagnostics.SettingState.CurrentState = "Alarm";
                    cfg.Diagnostics.SettingState.Name = "Ошибка";

                    throw;
                }
                finally
                {
                    cfg.Diagnostics.InProgress = false;
                }
            });
        }

        /// <summary>
        /// Checks the path to the data server in three steps. First a single ping from the
        /// controller, then the server's work status over HTTP on port 8888, then the server's view
        /// of this site's connection. Any failed step throws.
        /// </summary>
        private Task ComplexDiagnosticsAsync(object config)
        {
            var cfg = config as MainParamsViewModel;
            if (cfg is null)
                throw new Exception("Параметр конфигурации в ComplexDiagnosticsAsync равен null!");

            return Task.Run(async () =>
            {
                cfg.Diagnostics.InProgress = true;
                cfg.Diagnostics.Result = "Ожидание завершения команды...";
                try
                {
                    cfg.Diagnostics.SettingState.CurrentState = "Off";
                    cfg.Diagnostics.SettingState.Name = "";

                    var sessionOptions = new SessionOptions
                    {
                        Protocol = Protocol.Scp,
                        PortNumber = 22,
                        HostName = Properties.Settings.Default.MspdIP,
                        UserName = "root",
                        Password = "<device-password>",
                        SshHostKeyFingerprint = Properties.Settings.Default.SshHostKeyFingerprint,
                        FtpSecure = FtpSecure.None,
                        Timeout = TimeSpan.FromSeconds(60)
                    };

                    using (var session = new Session())
                    {
                        session.Open(sessionOptions);

                        cfg.Diagnostics.Result = $"попытка ping -c 1 {cfg.ServerName}\r\n";
                        var cmd = $"ping -c 1 {cfg.ServerName}";
                        var val = session.ExecuteCommand(cmd);
                        if (val.IsSuccess == false)
                        {
                            throw new Exception("Не удалось выполнить команду: " + cmd + "!");
                        }

                        var res = val.Output;
                        if (string.IsNullOrEmpty(res))
                        {
                            throw new Exception("Проверка не удалась!");
                        }

                        cfg.Diagnostics.Result += res;
                    }

                    cfg.Diagnostics.Result += $"Определение текущего состояния сервера сбора данных {cfg.ServerName}\r\n";
                    // The HTTP calls go from this PC, not from the controller, so they test the
                    // server rather than the device's network.
                    var client = new HttpClient { BaseAddress = new Uri($"http://{cfg.ServerName}:8888") };

                    var response = await client.GetAsync("/api/workstatus");
                    WorkStatus workStatus = null;
                    if (response.IsSuccessStatusCode)
                    {
                        workStatus = await response.Content.ReadAsAsync<WorkStatus>();
                    }

                    // A non-success status leaves workStatus null, which fails the check the same
                    // way IsRuning false does.
                    if (workStatus == null || workStatus.IsRuning == false)
                    {
                        throw new Exception("Проверка не удалась!");
                    }

                    cfg.Diagnostics.Result += $"Состояние сервера: {workStatus.IsRuning}\r\n";
                    cfg.Diagnostics.Result += $"Проверка наличия соединения объекта {cfg.Object.BssNumber} c сервером сбора данных {cfg.ServerName}\r\n";

                    // The server looks the site up by ObjectId, the same number written to
                    // mspd48.main.address.
                    response = await client.GetAsync($"/api/workstatus/connection/{cfg.ObjectId}");
                    SimpleConnection connection = null;
                    if (response.IsSuccessStatusCode)
                    {
                        connection = await response.Content.ReadAsAsync<SimpleConnection>();
                    }

                    if (connection == null || connection.IsConnected == false)
                    {
                        throw new Exception("Проверка не удалась!");
                    }

                    cfg.Diagnostics.Result += $"Соединение с сервером: {connection.IsConnected}\r\n";
                    cfg.Diagnostics.Result += $"Параметры соединения: {connection.ConnectionString}\r\n";
                    cfg.Diagnostics.Result += $"Время последнего сообщения: {connection.LastPacketTime.ToLocalTime()}\r\n";
                    cfg.Diagnostics.Result += "Проверка успешно завершена!";
                    cfg.Diagnostics.SettingState.CurrentState = "Normal";
                    cfg.Diagnostics.SettingState.Name = "Успешно";
                }
                catch (Exception ex)
                {
                    // Unlike the other diagnostics, the error is appended, so the ping output and
                    // the steps already passed stay visible.
                    cfg.Diagnostics.Result += "Ошибка!\r\n" + ex.Message;
                    cfg.Diagnostics.SettingState.CurrentState = "Alarm";
                    cfg.Diagnostics.SettingState.Name = "Ошибка";

                    throw;
                }
                finally
                {
                    cfg.Diagnostics.InProgress = false;
                }
            });
        }

        /// <summary>
        /// Runs gcom on the modem's control port and, for a plain check, reads the modem's network
        /// mode into GsmType. With info set it runs gcom info instead, and afterwards clears
        /// GcomLine so the next plain run detects the port again.
        /// </summary>
        private Task GsmDiagnosticsAsync(object config, bool info = false)
        {
            var cfg = config as MainParamsViewModel;
            if (cfg is null)
                throw new Exception("Параметр конфигурации в GsmDiagnosticsAsync равен null!");

            return Task.Run(async () =>
            {
                cfg.Diagnostics.InProgress = true;
                cfg.Diagnostics.Result = "Ожидание завершения команды...";
                try
                {
                    cfg.Diagnostics.SettingState.CurrentState = "Off";
                    cfg.Diagnostics.SettingState.Name = "";

                    var sessionOptions = new SessionOptions
                    {
                        Protocol = Protocol.Scp,
                        PortNumber = 22,
                        HostName = Properties.Settings.Default.MspdIP,
                        UserName = "root",
                        Password = "<device-password>",
                        SshHostKeyFingerprint = Properties.Settings.Default.SshHostKeyFingerprint,
                        FtpSecure = FtpSecure.None,
                        Timeout = TimeSpan.FromSeconds(60)
                    };

                    using (var session = new Session())
                    {
                        session.Open(sessionOptions);
                        {
                            var cmd = "ls /dev/ttyU*";
                            var val = session.ExecuteCommand(cmd);
                            if (val.IsSuccess == false)
                            {
                                new Exception("Не удалось выполнить команду: " + cmd + "!");
                            }

                            // Result is replaced here, so each run starts from the modem port
                            // listing.
                            cfg.Diagnostics.Result = "Порты модема:\r\n" + val.Output;
                        }

                        var type = cfg.ModemType;
                        // Port detection runs when no gcom line is known yet, and always in info
                        // mode. Otherwise ModemType from an earlier run is reused.
                        if (string.IsNullOrEmpty(cfg.GcomLine) || info)
                        {
                            // wan2 is read first, then wan, matching where SetParametersAsync puts
                            // GSM for each design.
                            var val = session.ExecuteCommand("uci get network.wan2.device");
                            var dev = val.IsSuccess ? val.Output.Trim(new char[] { '\r', '\n' }) : "";

                            if (string.IsNullOrEmpty(dev))
                            {
                                val = session.ExecuteCommand("uci get network.wan.device");
                                dev = val.IsSuccess ? val.Output.Trim(new char[] { '\r', '\n' }) : "";
                            }

                            // The data port the network uses picks the control port for gcom and
                            // the modem type: ttyUSB0 gives type 3, ttyUSB3 type 2, ttyAPP4 type
                            // 1, anything else type 0.
                            if (dev == "/dev/ttyUSB0")
                            {
                                cfg.GcomLine = "-d /dev/ttyUSB2";
                                type = 3;
                            }
                            else if (dev == "/dev/ttyUSB3")
                            {
                                cfg.GcomLine = "-d /dev/ttyUSB2";
                                type = 2;
                            }
                            else if (dev == "/dev/ttyAPP4")
                            {
                                cfg.GcomLine = "-d /dev/ttyAPP0";
                                type = 1;
                            }
                            else
                            {
                                cfg.GcomLine = "-d /dev/ttyUSB1";
                                val = session.ExecuteCommand("lsusb | grep N58");
                                var data = val.IsSuccess ? val.Output : "";
                                // A module that this grep finds in lsusb is controlled through
                                // ttyUSB4 instead.
                                if (data.Contains("NEOWAY-N58"))
                                {
                                    cfg.GcomLine = "-d /dev/ttyUSB4";
                                }

                                type = 0;
                            }

                            if (info)
                            {
                                // The info prefix lives in GcomLine only for this run; finally
                                // empties it.
                                cfg.GcomLine = "info " + cfg.GcomLine;
                            }
                        }

                        var gcomCmd = $"gcom {cfg.GcomLine}";
                        var val1 = session.ExecuteCommand(gcomCmd);
                        if (val1.IsSuccess == false)
                        {
                            throw new Exception("Не удалось выполнить команду: " + gcomCmd + "!");
                        }

                        var res = val1.Output;

                        {
                            var signalQuality = "Signal Quality:";
                            var i = res.IndexOf(signalQuality);
                            if (i >= 0)
                            {
                                var s = res.Substring(i + signalQuality.Length).Split(',');
                                if (s.Length > 0)
                                {
                                    if (int.TryParse(s[0], out var d))
                                    {
                                        // Percent of 32, truncated: a reading of 16 shows 50%, and
                                        // 20 shows 62%.
                                        var percent = d * 100 / 32;
                                        res += $" ({percent}%)";
                                    }
                                }
                            }
                        }

                        cfg.Diagnostics.Result += string.IsNullOrEmpty(res) ? "Ошибка! Проверка не удалась!" : res;

                        // The mode query is skipped for type 1, in info mode, and when gcom
                        // returned nothing.
                        if (!string.IsNullOrEmpty(res) && !string.IsNullOrEmpty(cfg.GcomLine) && type != 1 && !info)
                        {
                            // проверка режима работы модема
                            cfg.Diagnostics.Result += "\r\nРежим работы:\r\n";
                            await Task.Delay(1000);
                            var gcmd = "AT+MODODR";
                            var mode = 0;
                            // The port is everything from the first slash in GcomLine, so "-d
                            // /dev/ttyUSB2" gives /dev/ttyUSB2.
                            var idx = cfg.GcomLine.IndexOf('/');
                            if (idx >= 0)
                            {
                                var comm = cfg.GcomLine.Substring(idx);
                                // Inside the single quotes \r\n stays literal in the script file,
                                // and the script's echo -e turns it into CR LF when it runs. Type
                                // 2 modems are asked for nwscanmode instead.
                                var cmd1 = $"echo 'echo -e \"{gcmd}?\\r\\n\" > {comm}' >> /tmp/gsmtester.sh";
                                if (type == 2)
                                {
                                    cmd1 = $"echo 'echo -e \"AT+QCFG=\\\"nwscanmode\\\"\\r\\n\" > {comm}' >> /tmp/gsmtester.sh";
                                }

                                // The script sends the query, captures the port for one second in
                                // the background, kills cat and prints the capture. The first line
                                // truncates the script and the rest append.
                                foreach (var s in new List<string>
                                {
                                    "echo '#!/bin/sh' > /tmp/gsmtester.sh",
                                    "echo 'rm -f /tmp/gsmsig' >> /tmp/gsmtester.sh",
                                    cmd1,
                                    "echo 'sleep 1s' >> /tmp/gsmtester.sh",
                                    $"echo 'cat {comm} > /tmp/gsmsig &' >> /tmp/gsmtester.sh",
                                    "echo 'sleep 1s && killall -9 cat' >> /tmp/gsmtester.sh",
                                    "echo 'r=`cat /tmp/gsmsig`' >> /tmp/gsmtester.sh",
                                    "echo 'echo $r' >> /tmp/gsmtester.sh",
                                    "echo 'exit 0' >> /tmp/gsmtester.sh",
                                    "chmod 755 /tmp/gsmtester.sh"
                                })
                                {
                                    if (string.IsNullOrEmpty(s)) continue;
                                    session.ExecuteCommand(s).Check();
                                }

                                var val = session.ExecuteCommand("/tmp/gsmtester.sh");
                                var res2 = val.IsSuccess ? val.Output : "";
                                if (!string.IsNullOrEmpty(res2))
                                {
                                    var idx1 = res2.IndexOf(" OK");
                                    if (idx1 >= 0)
                                    {
                                        var colonIdx = res2.IndexOf(":");
                                        if (colonIdx >= 0 && colonIdx < idx1)
                                        {
                                            // The value is the text between the first colon and "
                                            // OK", with whitespace removed: "+MODODR: 2 OK" gives
                                            // 2. For type 2 the part after the comma is taken.
                                            var s = res2.Substring(colonIdx + 1, idx1 - colonIdx)
                                                .Replace("\r","")
                                                .Replace("\n", "")
                                                .Replace(" ", "");

                                            if (type == 2)
                                            {
                                                var i2 = s.IndexOf(',');
                                                if (i2 >= 0)
                                                {
                                                    s = s.Substring(i2 + 1);
                                                }
                                            }

                                            if (int.TryParse(s, out var p))
                                            {
                                                // Type 2 scan modes map to GsmType as 0 to 2, 1 to 3
                                                // and 2 to 1, with anything else giving 0.
                                                // GsmSendAtCommandAsync applies the reverse mapping.
                                                if (type == 2)
                                                {
                                                    // 0: LTE only mode
                                                    // 1: WCDMA only mode
                                                    // 2: AUTO switch mode  (LTE->WCDMA/WCDMA->LTE)
                                                    // 3: GSM only mode
                                                    switch (p)
                                                    {
                                                        case 0:
                                                            {
                                                                mode = 2;
                                                                break;
                                                            }
                                                        case 1:
                                                            {
                                                                mode = 3;
                                                                break;
                                                            }
                                                        case 2:
                                                            {
                                                                mode = 1;
                                                                break;
                                                            }

                                                        default:
                                                            {
                                                                mode = 0;
                                                                break;
                                                            }
                                                    }
                                                }
                                                else
                                                {
                                                    mode = p;
                                                }
                                            }
                                        }
                                    }

                                    res = res2;
                                    cfg.Diagnostics.Result += res;
                                }
                            }

                            // Both values are stored even when no mode was parsed, in which case
                            // GsmType becomes 0.
                            cfg.GsmType = mode;
                            cfg.ModemType = type;
                        }
                    }

                    await Task.Delay(100);
                }
                catch
                {
                    cfg.Diagnostics.Result = "Ошибка!";
                    cfg.Diagnostics.SettingState.CurrentState = "Alarm";
                    cfg.Diagnostics.SettingState.Name = "Ошибка";

                    throw;
                }
                finally
                {
                    cfg.Diagnostics.InProgress = false;
                    if (info)
                    {
                        cfg.GcomLine = "";
                    }
                }
            });
        }

        /// <summary>
        /// Sends the mode in GsmType to the modem. Port detection matches GsmDiagnosticsAsync and
        /// also maps ttymxc4 to type 1; the type found here is not stored back.
        /// </summary>
        private Task GsmSendAtCommandAsync(object config)
        {
            var cfg = config as MainParamsViewModel;
            if (cfg is null)
                throw new Exception("Параметр конфигурации в GsmSendAtCommandAsync равен null!");

            return Task.Run(async () =>
            {
                cfg.Diagnostics.InProgress = true;
                cfg.Diagnostics.Result = "Ожидание завершения команды...";
                try
                {
                    cfg.Diagnostics.SettingState.CurrentState = "Off";
                    cfg.Diagnostics.SettingState.Name = "";
                    var result = "";

                    var sessionOptions = new SessionOptions
                    {
                        Protocol = Protocol.Scp,
                        PortNumber = 22,
                        HostName = Properties.Settings.Default.MspdIP,
                        UserName = "root",
                        Password = "<device-password>",
                        SshHostKeyFingerprint = Properties.Settings.Default.SshHostKeyFingerprint,
                        FtpSecure = FtpSecure.None,
                        Timeout = TimeSpan.FromSeconds(60)
                    };

                    using (var session = new Session())
                    {
                        session.Open(sessionOptions);

                        var type = cfg.ModemType;
                        if (string.IsNullOrEmpty(cfg.GcomLine))
                        {
                            var val = session.ExecuteCommand("uci get network.wan2.device");
                            var dev = val.IsSuccess ? val.Output.Trim(new char[] { '\r', '\n' }) : "";

                            if (string.IsNullOrEmpty(dev))
                            {
                                val = session.ExecuteCommand("uci get network.wan.device");
                                dev = val.IsSuccess ? val.Output.Trim(new char[] { '\r', '\n' }) : "";
                            }

                            if (dev == "/dev/ttyUSB0")
                            {
                                cfg.GcomLine = "-d /dev/ttyUSB2";
                                type = 3;
                            }
                            else if (dev == "/dev/ttyUSB3")
                            {
                                cfg.GcomLine = "-d /dev/ttyUSB2";
                                type = 2;
                            }
                            else if (dev == "/dev/ttyAPP4")
                            {
                                cfg.GcomLine = "-d /dev/ttyAPP0";
                                type = 1;
                            }
                            else
                            if (dev == "/dev/ttymxc4")
                            {
                                cfg.GcomLine = "-d /dev/ttyAPP0";
                                type = 1;
                            }
                            else
                            {
                                cfg.GcomLine = "-d /dev/ttyUSB1";
                                type = 0;
                            }
                        }

                        // Ports whose control line is ttyAPP0 get no mode setting. That leaves
                        // result empty, so the error text is shown.
                        if (!string.IsNullOrEmpty(cfg.GcomLine) && cfg.GcomLine != "-d /dev/ttyAPP0")
                        {
                            // проверка режима работы модема
                            cfg.Diagnostics.Result += "\r\nУстановка режима работы:\r\n";
                            await Task.Delay(1000);
                            var gcmd = "AT+MODODR";
                            var mode = cfg.GsmType;
                          
                                var idx = cfg.GcomLine.IndexOf('/');
                                if (idx >= 0)
                                {
                                    var comm = cfg.GcomLine.Substring(idx);
                                    var cmd1 = $"echo 'echo -e \"{gcmd}={mode}\\r\\n\" > {comm}' >> /tmp/gsmsetter.sh";
                                  
                                    // This reverses the mapping in GsmDiagnosticsAsync: GsmType 1
                                    // sends 2, 2 sends 0, 3 sends 1, and 0 sends 0, which reads
                                    // back as GsmType 2.
                                    if (type == 2)
                                    {
                                        // 0: LTE only mode
                                        // 1: WCDMA only mode
                                        // 2: AUTO switch mode  (LTE->WCDMA/WCDMA->LTE)
                                        // 3: GSM only mode
                                        var planGsmType = 0;
                                        if (mode == 1)
                                            planGsmType = 2;
                                        else if (mode == 2)
                                        {
                                            planGsmType = 0;
                                        }
                                        else if (mode == 3)
                                        {
                                            planGsmType = 1;
                                        }

                                       cmd1 = $"echo 'echo -e \"AT+QCFG=\\\"nwscanmode\\\",{planGsmType}\\r\\n\" > {comm}' >> /tmp/gsmsetter.sh";
                                    }

                                        foreach (var s in new List<string>
                                {
                                    "echo '#!/bin/sh' > /tmp/gsmsetter.sh",
                                    "echo 'rm -f /tmp/gsmsig' >> /tmp/gsmsetter.sh",
                                    cmd1,
                                    "echo 'sleep 1s' >> /tmp/gsmsetter.sh",
                                    $"echo 'cat {comm} > /tmp/gsmsig &' >> /tmp/gsmsetter.sh",
                                    "echo 'sleep 1s && killall -9 cat' >> /tmp/gsmsetter.sh",
                                    "echo 'r=`cat /tmp/gsmsig`' >> /tmp/gsmsetter.sh",
                                    "echo 'echo $r' >> /tmp/gsmsetter.sh",
                                    "echo 'exit 0' >> /tmp/gsmsetter.sh",
                                    "chmod 755 /tmp/gsmsetter.sh"
                                })
                                {
                                    if (string.IsNullOrEmpty(s)) continue;
                                    session.ExecuteCommand(s).Check();
                                }

                                var val = session.ExecuteCommand("/tmp/gsmsetter.sh");
                                var res2 = val.IsSuccess ? val.Output : "";
                                if (!string.IsNullOrEmpty(res2))
                                {
                                    result = res2;
                                    cfg.Diagnostics.Result += result;
                                    // Success is judged only by " OK" appearing in the captured
                                    // reply.
                                    var idx1 = res2.IndexOf(" OK");
                                    cfg.Diagnostics.Result += idx1 >= 0 ? "\r\nРежим работы модема успешно изменен!" : "\r\nОшибка при попытке изменения режима работы модема!";
                                }
                            }
                        }
                    }

                    await Task.Delay(100);

                    // An empty capture replaces all text shown so far with the error.
                    if (string.IsNullOrEmpty(result))
                    {
                        cfg.Diagnostics.Result = "\r\nОшибка! Проверка не удалась!";
                    }
                }
                catch
                {
                    cfg.Diagnostics.Result = "Ошибка!";
                    cfg.Diagnostics.SettingState.CurrentState = "Alarm";
                    cfg.Diagnostics.SettingState.Name = "Ошибка";

                    throw;
                }
                finally
                {
                    cfg.Diagnostics.InProgress = false;
                }
            });
        }

        /// <summary>
        /// Finds the attached MKAB by probing bus addresses 11 to 16 with GetCfg over TCP. It then
        /// sends SetCfg to give the module the address, Ename and Index of SelectedMkabModel. The
        /// job reaches 100 only after an OK reply to SetCfg.
        /// </summary>
        private Task ConfigModulesAsync(object config, CancellationToken token, IProgress<double> progress)
        {
            var cfg = config as MainParamsViewModel;
            if (cfg is null)
                throw new Exception("Параметр конфигурации в ConfigModulesAsync равен null!");

            return Task.Run(async () =>
            {
                cfg.InProgress = true;
                MyClient socket = null;
                try
                {
                    token.ThrowIfCancellationRequested();
                    cfg.ModulesSettingState.Name = "";
                    cfg.ModulesSettingState.CurrentState = "Off";
                    progress.Report(0);
                    cfg.ModulesSettingState.Name = "Попытка подключение к устройству АСДУ ТМ3";

                    socket = new MyClient();
                    Log.DebugFormat("Connect to ip={0} port={1}", cfg.MspdIp, cfg.ModulSettingPort);
                    socket.Connect(cfg.MspdIp, cfg.ModulSettingPort);

                    cfg.ModulesSettingState.Name = "Определение адреса подключенного МКАБ";
                    var devid = "";
                    var cmd = "GetCfg";
                    var param = "";
                    var request = "";
                    // Probing starts at 11, the lowest MKAB address in MkabModels.
                    var mkabaddr = 11;

                    var parser = new AntlrParser();

                    Message message = null;
                    progress.Report(20);
                    var j = 0;
                    // An empty reply moves on to the next address. A reply that fails to parse
                    // retries the same address but uses up one of the six tries. A parsed non-OK
                    // reply retries the same address without using a try, except at the first try;
                    // there are at most ten such retries across all addresses, after which the
                    // probe moves on.
                    for (var i = 0; i < 6; ++i)
                    {
                        token.ThrowIfCancellationRequested();
                        cfg.ModulesSettingState.Name = $"Проверка адреса {mkabaddr}";

                        // devid is seven nines followed by the address, so 11 gives 999999911.
                        devid = $"9999999{mkabaddr}";
                        request = TCmdBuilder.CreateCmd(Token.Stx, Token.Etx, "TM_DPGSM", devid, cmd, param, true, true, false);
                        Log.DebugFormat("socket.Send cmd=[{0}]", request);
                        socket.Send(Encoding.ASCII.GetBytes(request));

                        // The wait is twice ServerTimeout; the window's default of 5000 gives
                        // 10000.
                        var response = socket.RecvMessage(cfg.ServerTimeout * 2);
                        if (response.Any())
                        {
                            Log.DebugFormat("RecvMessage len=[{0}]", response.Length);
                            var resp = Encoding.ASCII.GetString(response);
                            message = parser.ParseNew(resp);
                            if (parser.HasError || message == null)
                            {
                                Log.DebugFormat("parser.HasError || message == null");
                                continue;
                            }

                            Log.DebugFormat("RecvMessage message=[{0}]", message.ToString());
                            if (message.Header.Cmd.Contains(cmd) && message.Header.Indication.Contains("OK"))
                            {
                                break;
                            }

                            if (j++ < 10)
                            {
                                if (i > 0)
                                {
                                    --i;
                                }

                                continue;
                            }
                        }

                        ++mkabaddr;
                    }

                    progress.Report(50);
                    // The non-OK count starts again for the SetCfg phase.
                    j = 0;

                    // Success is judged on the last reply only, so mkabaddr holds the address that
                    // answered OK.
                    if (message != null && !parser.HasError && message.Header.Cmd.Contains(cmd) && message.Header.Indication.Contains("OK"))
                    {
                        cfg.ModulesSettingState.Name = $"Адрес подключенного МКАБ {mkabaddr}";
                        await Task.Delay(1000, token);

                        var i = 11;
                        // At most twelve sends. Non-OK replies are allowed up to ten, and the
                        // eleventh throws before the sends run out, so the loop ends only on OK or
                        // an exception.
                        while (i-- >= 0)
                        {
                            cfg.ModulesSettingState.Name = $"Настройка МКАБ с адресом {mkabaddr}";

                            devid = $"9999999{mkabaddr}";
                            cmd = "SetCfg";

                            param = ">>,0,0,\r\n";
                            // SelectedMkabModel must be set; Button_Click_3 checks this before
                            // starting.
                            param += $">,111,1,{cfg.SelectedMkabModel.Address},\r\n";
                            param += $">,109,1,{cfg.SelectedMkabModel.Ename},\r\n";
                            param += $">,110,1,{cfg.SelectedMkabModel.Index},\r\n";

                            request = TCmdBuilder.CreateCmd(Token.Stx, Token.Etx, "TM_DPGSM", devid, cmd, param, true, true, false);

                            progress.Report(70);

                            socket.Send(Encoding.ASCII.GetBytes(request));

                            var resp2 = socket.RecvMessage(cfg.ServerTimeout * 2);
                            if (resp2.Any())
                            {
                                var resp = Encoding.ASCII.GetString(resp2);
                                message = parser.ParseNew(resp);

                                if (parser.HasError || message == null)
                                {
                                    throw new Exception(
                                        $"Ошибки в ответе при настройке МКАБ с адресом {mkabaddr}");
                                }

                                if (message.Header.Cmd.Contains(cmd) && message.Header.Indication.Contains("OK"))
                                {
                                    break;
                                }

                                if (j++ >= 10)
                                {
                                    throw new Exception(
                                        $"Неверный статус в ответе при настройке МКАБ с адресом {mkabaddr}");
                                }
                            }
                            else
                            {
                                throw new Exception($"Не получен ответ от МКАБ с адресом {mkabaddr}");
                            }
                        }
                    }
                    else
                    {
                        throw new Exception("Не удалось определить адрес устройства МКАБ, попробуйте снова!");
                    }

                    progress.Report(100);
                    cfg.ModulesSettingState.Name = "Успешно завершено.";
                    cfg.ModulesSettingState.CurrentState = "Normal";
                }
                catch
                {
                    cfg.ModulesSettingState.Name = "Ошибка настройки!";
                    cfg.ModulesSettingState.CurrentState = "Alarm";

                    throw;
                }
                finally
                {
                    cfg.InProgress = false;
                    socket?.Close();
                }
            }, token);
        }

        /// <summary>
        /// Runs on WinSCP's event thread. Cancelling closes the session, which makes the running
        /// PutFiles fail.
        /// </summary>
        void OnTransferProgress(object sender, FileTransferProgressEventArgs e)
        {
            // FileProgress runs from 0 to 1 and is shown as 0 to 100.
            _dcSettings.Progress = e.FileProgress * 100;
            if (_token.Token.IsCancellationRequested)
            {
                ((Session)sender).Close();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = Title + " ( АСДУ ТМ v" + Properties.Settings.Default.AsduVer + ")";
        }

        private void Button2_Click(object sender, RoutedEventArgs e)
        {
            _token.Cancel();
        }

        private async void Button3_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A site must be chosen, since ObjectId becomes mspd48.main.address.
                if (_dcSettings.ObjectId <= 0)
                    throw new Exception("Не выбрана базовая станция!");

                VvodDatePicker.SelectedDate = VvodDatePicker.SelectedDate;
                // Any validation error anywhere in the window blocks writing.
                if (GetErrors(this) > 0)
                    throw new Exception("Есть ошибки в значениях полей параметров!");

                // A new source is made for each run, because a cancelled one stays cancelled.
                _token = new CancellationTokenSource();
                await SetParametersAsync(DataContext, _token.Token, new Progress<double>(Progress1Callback));
            }
            catch (OperationCanceledException)
            {
                ProgressBar1.Value = 0;
                var cfg = DataContext as MainParamsViewModel;
                if (cfg != null)
                    cfg.SettingState.Name = "Настройка отменена пользователем";
            }
            catch (Exception exp)
            {
                ProgressBar1.Value = 0;
                Log.Error("Error: " + exp.Message);
                MessageBox.Show(exp.Message);
            }
        }

        private async void Button4_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                const string msg =
                    "В случае первого запуска АСДУ ТМ3 чтение конфигурации из устройства может привести к ошибкам при дальнейшем конфигурировании параметров. " +
                    "Используйте чтение конфигурации при повторном посещении объектов с уже настроенными АСДУ ТМ3. " +
                    "Продолжить чтение конфигурации?";

                // Reading overwrites the form with the device's values, so it asks for
                // confirmation first.
                if (MessageBox.Show(msg, "Подтвердите действие", MessageBoxButton.OKCancel, MessageBoxImage.Warning) ==
                    MessageBoxResult.OK)
                {
                    _token = new CancellationTokenSource();
                    await ReadParametersAsync(DataContext, _token.Token, new Progress<double>(Progress1Callback));
                }
                else
                {
                    var cfg = DataContext as MainParamsViewModel;
                    cfg.SettingState.Name = "Отменено пользователем!";
                }
            }
            catch (OperationCanceledException)
            {
                ProgressBar1.Value = 0;
                var cfg = DataContext as MainParamsViewModel;
                if (cfg != null)
                    cfg.SettingState.Name = "Чтение настройки отменено пользователем";
            }
            catch (Exception exp)
            {
                ProgressBar1.Value = 0;
                Log.Error("Error: " + exp.Message);
                MessageBox.Show(exp.Message);
            }
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The self-test cannot start while InProgress is set by the settings, read or
                // module jobs.
                if (_dcSettings.InProgress)
                {
                    throw new Exception("Нельзя начать проверку до завершения настройки!");
                }

                _token = new CancellationTokenSource();
                await GetDatasAsync(DataContext, _token.Token, new Progress<double>(Progress2Callback));
            }
            catch (OperationCanceledException)
            {
                ProgressBar2.Value = 0;
                var cfg = DataContext as MainParamsViewModel;
                if (cfg != null)
                {
                    cfg.GetDataStatus.Name = "Проверка отменена пользователем";
                    // Cancellation is the normal way to stop the check loop, so it ends in Off
                    // rather than Alarm.
                    cfg.GetDataStatus.CurrentState = "Off";
                }
            }
            catch (Exception exp)
            {
                ProgressBar2.Value = 0;
                Log.Error("Error: " + exp.Message);
                MessageBox.Show(exp.Message);
            }
        }

        private async void Button_Click_3(object sender, RoutedEventArgs e)
        {
            try
            {
                ProgressBar3.Value = 0;
                var cfg = DataContext as MainParamsViewModel;
                if (cfg == null || cfg.SelectedMkabModel == null)
                    throw new Exception("Не выбран МКАБ для настройки!");

                _token = new CancellationTokenSource();
                await ConfigModulesAsync(DataContext, _token.Token, new Progress<double>(Progress3Callback));
            }
            catch (OperationCanceledException)
            {
                ProgressBar3.Value = 0;
                var cfg = DataContext as MainParamsViewModel;
                if (cfg != null)
                    cfg.SettingState.Name = "Настройка отменена пользователем";
            }
            catch (Exception exp)
            {
                ProgressBar3.Value = 0;
                Log.Error("Error: " + exp.Message);
                MessageBox.Show(exp.Message);
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            _token.Cancel();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            wnd?.Close();
            // Cancelling lets a running job stop at its next token check.
            _token.Cancel();
            Thread.Sleep(1);
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        private async void Diagnostics_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    // The button's TabIndex picks the tool; any other index keeps the previous
                    // Type and Address.
                    switch (button.TabIndex)
                    {
                        case 0:
                            _dcSettings.Diagnostics.Type = "ping -c 5";
                            _dcSettings.Diagnostics.Address = PingAddress.Text;
                            break;

                        case 1:
                            _dcSettings.Diagnostics.Type = "traceroute -q 1 -w 1 -m 10";
                            _dcSettings.Diagnostics.Address = TracerouteAddress.Text;
                            break;

                        case 2:
                            _dcSettings.Diagnostics.Type = "nslookup";
                            _dcSettings.Diagnostics.Address = NslookupAddress.Text;
                            break;
                    }
                }

                await DiagnosticsAsync(DataContext);
            }
            catch (Exception exp)
            {
                Log.Error("Error: " + exp.Message);
                MessageBox.Show(exp.Message);
            }
        }

        private async void Button_Click_2(object sender, RoutedEventArgs e)
        {
            try
            {
                await ComplexDiagnosticsAsync(DataContext);
            }
            catch (Exception exp)
            {
                Log.Error("Error: " + exp.Message);
                MessageBox.Show(exp.Message);
            }
        }

        private void ComboBox3_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cb = (ComboBox)sender;
            var selItem = (SimpleTextData)cb.SelectedItem;
            ComboBox2.SelectedIndex = 0;
            // Sites whose BssNumber starts with the region's Value, ignoring case, stay visible,
            // and the entry with Id 0 always stays.
            ComboBox2.Items.Filter += a =>
            {
                var obj = (ConfigData)a;
                return obj.Id == 0 || obj.BssNumber.ToLower().StartsWith(selItem.Value.ToLower());
            };

            // The first region entry means none is chosen, and it leaves the site list disabled.
            ComboBox2.IsEnabled = cb.SelectedIndex > 0;
        }

        private void TuDateCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            TuDatePicker.SelectedDate = null;
        }

        private void KuDateCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            KuDatePicker.SelectedDate = null;
        }

        private void AdvDateCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            AdvDatePicker.SelectedDate = null;
        }

        private void TabItem_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (wnd is null)
            {
                // The dialog is created once, reused afterwards, and shares the window's view
                // model.
                wnd = new DialogWindow();
                wnd.DataContext = _dcSettings;
            }

            wnd.ShowDialog();
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Checking restores the addresses from settings, again with the gateway as the first
            // DNS.
            _dcSettings.IpAddress = Properties.Settings.Default.WanIP;
            _dcSettings.MaskAddress = Properties.Settings.Default.WanMask;
            _dcSettings.GwAddress = Properties.Settings.Default.WanGW;
            _dcSettings.DnsAddress1 = Properties.Settings.Default.WanGW;
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking empties the fields, which the validation accepts as blank.
            _dcSettings.IpAddress = "";
            _dcSettings.MaskAddress = "";
            _dcSettings.GwAddress = "";

            _dcSettings.DnsAddress1 = "";
            _dcSettings.DnsAddress2 = "";
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            _dcSettings.IsDhcp = true;
        }

        private async void Button_Click_4(object sender, RoutedEventArgs e)
        {
            try
            {
                await GsmSendAtCommandAsync(DataContext);
            }
            catch (Exception exp)
            {
                Log.Error("Error: " + exp.Message);
                MessageBox.Show(exp.Message);
            }
        }

        private async void Gcom_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await GsmDiagnosticsAsync(DataContext);
            }
            catch (Exception exp)
            {
                Log.Error("Error: " + exp.Message);
                MessageBox.Show(exp.Message);
            }
        }

        private async void Gcom_info_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await GsmDiagnosticsAsync(DataContext, true);
            }
            catch (Exception exp)
            {
                Log.Error("Error: " + exp.Message);
                MessageBox.Show(exp.Message);
            }
        }


    }
}
