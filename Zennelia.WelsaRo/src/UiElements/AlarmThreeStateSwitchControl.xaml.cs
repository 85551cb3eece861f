using System.Windows.Controls;

namespace Zennelia.WelsaRo.UiElements
{
    /// <summary>
    /// Shows a job's state: its Name beside a lamp, grey for "Off", green for "Normal", red for
    /// "Alarm".
    /// </summary>
    public partial class AlarmThreeStateSwitchControl : UserControl
    {
        public AlarmThreeStateSwitchControl()
        {
            InitializeComponent();
        }
    }
}
