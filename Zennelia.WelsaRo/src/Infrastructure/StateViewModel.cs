namespace Zennelia.WelsaRo.Infrastructure
{
    /// <summary>
    /// State of a job: its current step and "Off", "Normal" or "Alarm".
    /// </summary>
    public class StateViewModel : ViewModelBase
    {
        private string _name;
        private string _currentState = "Off";

        public string Name { get => _name; set => Set(ref _name, value); }

        public string CurrentState { get => _currentState; set => Set(ref _currentState, value); }
    }
}
