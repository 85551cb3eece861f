namespace Zennelia.WelsaRo.Infrastructure
{
    /// <summary>
    /// A network or modem check on the controller: the command, its address and what it printed.
    /// </summary>
    public class DiagnosticsViewModel : ViewModelBase
    {
        private string _type;
        private string _address;
        private string _result;
        private bool _inProgress;

        public string Type { get => _type; set => Set(ref _type, value); }

        public string Address { get => _address; set => Set(ref _address, value); }

        public string Result { get => _result; set => Set(ref _result, value); }

        public bool InProgress { get => _inProgress; set => Set(ref _inProgress, value); }

        public StateViewModel SettingState { get; } = new StateViewModel();
    }
}
