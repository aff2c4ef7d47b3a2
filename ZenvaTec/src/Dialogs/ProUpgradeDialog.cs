/*
 * Asks whether to get the Pro edition for the feature named in the text. WantsPro stays false
 * unless the Pro button was clicked, because both buttons just close the window.
 */
using System.Windows;

namespace ZenvaTec.Dialogs
{
    public partial class ProUpgradeDialog : Window
    {
        public bool WantsPro { get; private set; }

        public ProUpgradeDialog(string what)
        {
            InitializeComponent();
            TxtWhat.Text = what + " es de ZenvaTec Pro";
        }

        private void Pro_Click(object sender, RoutedEventArgs e)
        {
            WantsPro = true;
            Close();
        }

        private void Free_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
