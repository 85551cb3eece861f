using System.Windows;
using System.Windows.Controls;

namespace Zennelia.WelsaRo
{
    /// <seealso cref="System.Windows.Window" />
    public partial class DialogWindow : Window
    {
        public DialogWindow()
        {
            // Loads the XAML and connects button1 to button1_Click.
            InitializeComponent();
        }

        /// <summary>
        /// Handles the Click event of the button1 control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Hide keeps this window reusable, unlike Close, after which Show throws
            // InvalidOperationException.
            this.Hide();
        }
    }
}
