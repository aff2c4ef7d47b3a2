using System.Windows;

namespace ZenvaTec.Dialogs;

public partial class StartupSplashWindow : Window
{
    public StartupSplashWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Call on the splash's UI thread; nothing here marshals it.
    /// </summary>
    public void SetStatus(string message)
    {
        TxtStatus.Text = message;
        // Update the layout right away for the new status text
        UpdateLayout();
    }
}
