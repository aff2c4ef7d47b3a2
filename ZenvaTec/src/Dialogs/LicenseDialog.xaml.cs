/*
 * Shows the license state held by LicenseService and runs account registration, email-code
 * verification and Pro key activation through the service's async calls. The constructor
 * subscribes to Changed, and every change redraws the window through ShowState. Each button
 * handler disables its own button while awaiting the service, then re-enables it. The result is
 * reported through Result, where a null string counts as success and any other string is shown as
 * a warning.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ZenvaTec.Services.Licensing;

namespace ZenvaTec.Dialogs;

/// <summary>
/// Licencia de ZenvaTec: estado, registro (cuenta, 6 dígitos por correo) y
/// activación de la clave de Pro.
/// </summary>
public partial class LicenseDialog : Window
{
    private readonly LicenseService _license;

    /// <summary>Páginas públicas del plan Pro y de la donación.</summary>
    public const string BuyUrl = "https://zenvatec.example/pro";
    public const string DonateUrl = "https://paypal.me/example-donations";

    public LicenseDialog(LicenseService license)
    {
        InitializeComponent();
        _license = license;
        _license.Changed += OnChanged;
        // Unsubscribing on Closed stops the service from keeping a closed window alive and from
        // redrawing it.
        Closed += (_, _) => _license.Changed -= OnChanged;
        ShowState();
    }

    /// <summary>
    /// BeginInvoke queues ShowState on the UI thread, so the redraw is safe whatever thread raises
    /// Changed.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(new Action(ShowState));

    private void ShowState()
    {
        bool pro = _license.Edition == "pro";
        Badge.SetResourceReference(Border.BackgroundProperty, pro ? "PreviewBrush" : "SecondaryText");
        TxtBadge.Text = pro ? "PRO" : "FREE";
        // Arms with a when clause fall through if the date is missing. For example, "trial" with a
        // null TrialEnds fails its arm and reaches the default arm, which then shows the
        // free-forever text because TrialEnds is null.
        TxtStatus.Text = _license.Status switch
        {
            "trial" when _license.TrialEnds is { } end => $"Prueba de Pro hasta el {end.ToLocalTime():d 'de' MMMM}.",
            "active" when _license.LicenseExpires is { } until => $"Licencia Pro hasta el {until.ToLocalTime():d 'de' MMMM 'de' yyyy}.",
            "active" => "Licencia Pro perpetua.",
            "expired" => "La licencia Pro venció: ZenvaTec sigue en Free.",
            "suspended" => "La licencia está suspendida: ZenvaTec sigue en Free.",
            "revoked" => "La licencia fue anulada: ZenvaTec sigue en Free.",
            _ => _license.TrialEnds is { } te && te < DateTime.UtcNow
                ? "Terminó el mes de prueba: ZenvaTec sigue gratis en Free."
                : "ZenvaTec Free: gratis para siempre."
        };
        // The downgrade notice is prepended only while PendingDowngrade is set. If the combined
        // text is blank, the message line is collapsed.
        TxtMessage.Text = (_license.PendingDowngrade != null ? "Al volver a abrir ZenvaTec quedará en Free. " : "")
                          + _license.Message;
        TxtMessage.Visibility = string.IsNullOrWhiteSpace(TxtMessage.Text) ? Visibility.Collapsed : Visibility.Visible;

        // El registro solo se llena la primera vez; luego queda el campo de clave.
        RegisterPanel.Visibility = _license.AccountVerified ? Visibility.Collapsed : Visibility.Visible;
        BtnDonate.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        string email = TxtEmail.Text;
        // The check is minimal: the email only needs an '@' somewhere and the name must not be
        // blank. Phone, organization and country are optional.
        if (!email.Contains('@') || TxtName.Text.Trim().Length == 0)
        {
            Result("Escribe tu correo y tu nombre.", warn: true);
            return;
        }
        BtnSendCode.IsEnabled = false;
        Result("Enviando…");
        // Country becomes "" when nothing is selected or the item's content is not a string.
        string country = (CmbCountry.SelectedItem as ComboBoxItem)?.Content as string ?? "";
        string error = await _license.RegisterAsync(TxtEmail.Text, TxtName.Text, TxtPhone.Text,
                                                     TxtOrganization.Text, country);
        BtnSendCode.IsEnabled = true;
        if (error != null)
            Result(error, warn: true);
        else
        {
            // The code entry panel only appears after a registration that returned no error.
            CodePanel.Visibility = Visibility.Visible;
            TxtCode.Focus();
            Result($"Te mandamos un código de 6 dígitos a {TxtEmail.Text.Trim()}. Mira también en spam.");
        }
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        BtnVerify.IsEnabled = false;
        string error = await _license.VerifyAsync(TxtEmail.Text, TxtCode.Text);
        BtnVerify.IsEnabled = true;
        Result(error ?? "Listo: tu cuenta quedó vinculada a esta PC.", warn: error != null);
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // The length test uses the trimmed key, but ActivateAsync receives the text exactly as
        // typed.
        if (TxtKey.Text.Trim().Length < 8)
        {
            Result("Escribe la clave tal como te llegó (OX-…).", warn: true);
            return;
        }
        BtnActivate.IsEnabled = false;
        string error = await _license.ActivateAsync(TxtKey.Text);
        BtnActivate.IsEnabled = true;
        Result(error ?? "Listo: ZenvaTec Pro activado en esta PC.", warn: error != null);
    }

    private void Buy_Click(object sender, RoutedEventArgs e) => Open(BuyUrl);

    private void Donate_Click(object sender, RoutedEventArgs e) => Open(DonateUrl);

    /// <summary>Abre una página en el navegador por defecto.</summary>
    public static void Open(string url)
    {
        // UseShellExecute must be true so the shell opens the address with its associated handler.
        // Any failure is swallowed.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* sistema sin navegador asociado: no es crítico */ }
    }

    private void Result(string text, bool warn = false)
    {
        TxtResult.Text = text;
        // A resource reference is used instead of a fixed brush, so the colour follows later
        // changes to that resource key.
        TxtResult.SetResourceReference(TextBlock.ForegroundProperty,
            warn ? "WarningBrush" : "PreviewBrush");
    }
}
