/*
 * Loads the master meter's XAML layout and has no other code.
 */
using System.Windows.Controls;

namespace ZenvaTec.Views
{
    public partial class MasterMeter : System.Windows.Controls.UserControl
    {
        public MasterMeter()
        {
            InitializeComponent();
        }
    }
}
