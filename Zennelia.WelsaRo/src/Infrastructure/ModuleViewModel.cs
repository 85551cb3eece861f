using Zennelia.Bll;
using Zennelia.Bll.Infrastructure;

namespace Zennelia.WelsaRo.Infrastructure
{
    /// <summary>
    /// An expansion module on the controller's module line.
    /// </summary>
    public class ModuleViewModel : ViewModelBase
    {
        private bool _isEnable;

        public string Name { get; set; }

        public int Address { get; set; }

        public int Etype { get; set; }

        public int Ename { get; set; }

        public int Index { get; set; }

        public bool IsEnable { get => _isEnable; set => Set(ref _isEnable, value); }

        /// <summary>
        /// Values of the self-test, filled from a worker thread.
        /// </summary>
        public AsyncObservableCollection<SimpleTextData> StateValues { get; } = new AsyncObservableCollection<SimpleTextData>();
    }
}
