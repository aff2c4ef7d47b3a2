/*
 * Binds a CrossfadeProfile to a WPF form. Load copies the profile's values into text boxes, check
 * boxes and two radio buttons. Save checks the text fields and writes them back only when every
 * one is in range; otherwise it returns a Spanish error message. Both methods format and parse
 * with the Spanish culture, so decimals appear with a comma. ProfileKey must be set before Load,
 * because it names the radio group and the automation ids.
 */
using System.Windows.Controls;
using ZenvaTec.Models;

namespace ZenvaTec.Dialogs;

/// <summary>Editor de un perfil de crossfade: mezcla a punto fijo / por nivel / fades.</summary>
public partial class CrossfadeProfileEditor : UserControl
{
    static readonly System.Globalization.CultureInfo Es = System.Globalization.CultureInfo.GetCultureInfo("es");

    public string ProfileKey { get; set; } = "Music";

    public string Title
    {
        get => TxtTitle.Text;
        set => TxtTitle.Text = value;
    }

    public CrossfadeProfileEditor()
    {
        InitializeComponent();
    }

    /// <summary>Carga el perfil en los controles.</summary>
    public void Load(CrossfadeProfile p)
    {
        // A per-profile group name, such as "XfMusic", keeps the radio buttons of several editors
        // on one window from unchecking each other.
        RdoFixed.GroupName = RdoLevel.GroupName = "Xf" + ProfileKey;
        // automation-id estables
        foreach (var (c, n) in new (System.Windows.FrameworkElement, string)[]
        {
            (ChkEnabled, "Enabled"), (TxtFadeIn, "FadeIn"), (TxtFadeOut, "FadeOut"), (RdoFixed, "Fixed"),
            (TxtMix, "Mix"), (RdoLevel, "ByLevel"), (TxtLevel, "Level"), (TxtMin, "Min"), (ChkTrim, "Trim")
        })
            System.Windows.Automation.AutomationProperties.SetAutomationId(c, "Xf" + ProfileKey + "_" + n);
        ChkEnabled.IsChecked = p.Enabled;
        TxtFadeIn.Text = p.FadeInSec.ToString("0.#", Es);
        TxtFadeOut.Text = p.FadeOutSec.ToString("0.#", Es);
        TxtMix.Text = p.MixSec.ToString("0.#", Es);
        TxtLevel.Text = p.LevelDb.ToString(Es);
        TxtMin.Text = p.MinTrackSec.ToString(Es);
        RdoLevel.IsChecked = p.MixByLevel;
        RdoFixed.IsChecked = !p.MixByLevel;
        ChkTrim.IsChecked = p.TrimSilence;
        // Calling the handler directly makes MixBlock's enabled state match the loaded Enabled
        // flag, since setting IsChecked in code may not have reached it.
        Enabled_Changed(this, new System.Windows.RoutedEventArgs());
    }

    void Enabled_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        MixBlock.IsEnabled = ChkEnabled.IsChecked == true;
    }

    /// <summary>Vuelca los controles al perfil. Devuelve un mensaje de error o null.</summary>
    public string? Save(CrossfadeProfile p)
    {
        // The checks stop at the first failure, and p is written only after all of them pass, so a
        // rejected Save leaves the profile unchanged.
        if (!Seconds(TxtFadeIn.Text, 0, 30, out var fadeIn)) return "Fade in va de 0 a 30 s.";
        if (!Seconds(TxtFadeOut.Text, 0, 30, out var fadeOut)) return "Fade out va de 0 a 30 s.";
        if (!Seconds(TxtMix.Text, 0, 20, out var mix)) return "El punto de mezcla va de 0 a 20 s antes del final.";
        // Only whole numbers are accepted here, with inclusive bounds: "-12,5" fails and -3
        // passes.
        if (!int.TryParse(TxtLevel.Text.Trim(), out var level) || level < -60 || level > -3)
            return "El nivel de mezcla va de -60 a -3 dB.";
        if (!int.TryParse(TxtMin.Text.Trim(), out var min) || min < 0 || min > 600)
            return "Pistas cortas: de 0 a 600 s.";
        p.Enabled = ChkEnabled.IsChecked == true;
        p.FadeInSec = fadeIn;
        p.FadeOutSec = fadeOut;
        p.MixSec = mix;
        p.MixByLevel = RdoLevel.IsChecked == true;
        p.LevelDb = level;
        p.MinTrackSec = min;
        p.TrimSilence = ChkTrim.IsChecked == true;
        return null;
    }

    static bool Seconds(string text, double min, double max, out double value)
    {
        // Dots become commas, so under the Spanish culture both "2.5" and "2,5" parse as 2.5. Both
        // bounds are inclusive.
        return double.TryParse(text.Trim().Replace('.', ','), System.Globalization.NumberStyles.Float, Es, out value)
               && value >= min && value <= max;
    }
}
