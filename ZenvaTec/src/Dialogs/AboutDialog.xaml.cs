using System.Windows;

namespace ZenvaTec.Dialogs;

/// <summary>«Acerca de»: la versión del programa y el resumen de la licencia.</summary>
public partial class AboutDialog : Window
{
    public AboutDialog(string version, string license)
    {
        InitializeComponent();
        TxtVersion.Text = "Versión " + version;
        TxtLicense.Text = license;
    }
}
