using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.Dialogs;

/// <summary>Add or edit an output profile: what it sends (the Program or an
/// input) and how it is encoded (resolution, fps, bitrate, encoder). Radio
/// profiles are audio only.</summary>
public partial class StreamProfileDialog : Window
{
    private readonly StreamProfile _profile;
    private readonly IReadOnlyCollection<string> _working;
    private bool _radio;

    public StreamProfileDialog(StreamProfile profile, IReadOnlyCollection<string> workingEncoders, VideoFormat program, IEnumerable<InputDefinition>? inputs = null)
    {
        InitializeComponent();
        _profile = profile;
        _working = workingEncoders;
        _radio = profile.IsRadio;
        // Encoder items must exist before the saved encoder is selected further down. Index 0 is
        // always "auto", which is the fallback there.
        FillEncoders();
        // Setting the source selection here raises Source_Changed, so the source hint is filled as
        // soon as the dialog opens.
        FillSources(inputs ?? Array.Empty<InputDefinition>());

        // A profile cannot ask for more than the Program gives: larger sizes
        // and higher frame rates are not offered.
        foreach (var option in CboResolution.Items.OfType<ComboBoxItem>().ToList())
            if (!OutputManager.FitsIn((string)option.Content, program))
                CboResolution.Items.Remove(option);
        // The items are copied with ToList before the loop, because removing from Items while
        // iterating it would invalidate the enumeration.
        foreach (var option in CboFps.Items.OfType<ComboBoxItem>().ToList())
            if (int.Parse((string)option.Content) > program.Fps)
                CboFps.Items.Remove(option);
        TxtProgramLimit.Text = $"Hasta {program.Height}p, la del programa (Preferencias → Salidas).";

        TxtName.Text     = profile.Name;
        // Index 0 is the largest resolution left after trimming, so with a 720p Program an unknown
        // value falls back to 720p.
        Select(CboResolution, profile.Resolution, 0);
        // Falls back to the last item, which is the highest frame rate the Program allows.
        Select(CboFps,        profile.Fps.ToString(), CboFps.Items.Count - 1);
        TxtVideoKbps.Text = profile.VideoKbps.ToString();
        // Index 1 is 128 kbps in the TV audio list.
        Select(CboAudioKbps, profile.AudioKbps.ToString(), 1);
        // A saved encoder that is disabled on this machine is not reselected; "auto" is used
        // instead.
        CboEncoder.SelectedItem = CboEncoder.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string?)i.Tag == profile.Encoder && i.IsEnabled)
            ?? CboEncoder.Items[0];
        // The handler is attached only after the initial selection, so the hint is filled once by
        // the explicit call below.
        CboResolution.SelectionChanged += (_, _) => ShowBitrateHint();
        ShowBitrateHint();

        Title = _radio ? "Perfil Radio" : "Perfil TV";

        // Radio profiles are audio only: the size and fps boxes do not apply.
        Select(CboCodec,      profile.AudioCodec == "AAC" ? "AAC" : "MP3", 1);
        // The radio boxes are filled for TV profiles too, because Save writes codec, sample rate
        // and channels for every profile. Index 4 is 128 kbps, the same default as the TV list.
        Select(CboRadioKbps,  profile.AudioKbps.ToString(), 4);
        // Any rate other than 48000 is shown as 44100.
        Select(CboSampleRate, profile.SampleRate == 48_000 ? "48000" : "44100", 0);
        // Index 1 is Mono. Only an explicit false selects stereo.
        CboChannels.SelectedIndex = profile.Mono != false ? 1 : 0;
        UpdateKind();
    }

    private static void Select(ComboBox box, string text, int fallback)
        => box.SelectedItem = box.Items.OfType<ComboBoxItem>()
           .FirstOrDefault(i => (string)i.Content == text) ?? box.Items[fallback];

    /// <summary>
    /// Assumes the box has a selection. The constructor gives every box one.
    /// </summary>
    private static string Text(ComboBox box) => (string)((ComboBoxItem)box.SelectedItem).Content;

    /// <summary>What the chosen resolution needs, in plain words: kbps rise
    /// with more pixels.</summary>
    private void ShowBitrateHint() => TxtBitrateHint.Text = Text(CboResolution) switch
    {
        "1080p" => "Recomendado para 1080p: 4500 a 6000 kbps (YouTube y Facebook aceptan hasta 6000).",
        "480p"  => "Recomendado para 480p: 1000 a 1500 kbps.",
        _       => "Recomendado para 720p: 2500 a 4000 kbps.",
    };

    private void FillEncoders()
    {
        // Automatic, the software one, and each GPU encoder; those the Engine
        // did not find working on this machine are listed but disabled.
        var auto = VideoEncoders.Resolve("auto", _working);
        CboEncoder.Items.Add(new ComboBoxItem { Content = "Automático — esta PC usará: " + VideoEncoders.DisplayName(auto), Tag = "auto" });
        CboEncoder.Items.Add(new ComboBoxItem { Content = "Procesador (CPU, x264)", Tag = "x264" });
        foreach (var (id, label) in new[] { ("nvenc", "Placa NVIDIA (GPU, NVENC)"), ("qsv", "Intel Quick Sync (GPU integrada)"), ("amf", "Placa AMD (GPU, AMF)") })
        {
            // x264 is always enabled. Only GPU encoders depend on the detected list.
            bool works = _working.Contains(id);
            CboEncoder.Items.Add(new ComboBoxItem { Content = works ? label : label + " — no disponible en esta PC", Tag = id, IsEnabled = works });
        }
    }

    private void Encoder_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Runs quietly until the result text exists, and ignores items without a string tag.
        if (TxtEncoderResult is null || CboEncoder.SelectedItem is not ComboBoxItem { Tag: string id }) return;
        TxtEncoderResult.Text = id switch
        {
            "x264" => "Codifica el procesador. Funciona en cualquier PC; en 1080p usa bastante CPU.",
            "auto" => _working.Count is 0
                ? "No se encontró placa de video que codifique: se usa el procesador. " +
                  "Para volver a probar: Preferencias → Equipo → Detectar de nuevo."
                : "Usa la placa de video (casi no gasta procesador).",
            _ => "Codifica la placa de video: casi no gasta procesador.",
        };
    }

    /// <summary>What a profile can take from. "Program" sends what goes to
    /// the air; a radio profile may take an AUX input instead, and any
    /// profile may pass an input through as it comes, without encoding.</summary>
    private void FillSources(IEnumerable<InputDefinition> inputs)
    {
        var list = inputs.ToList();
        // A null tag means the Program. IsPassthrough and Save both rely on this.
        CboSource.Items.Add(new ComboBoxItem { Content = _profile.IsRadio ? "Program" : "Program (con gráficos)", Tag = null });
        if (_profile.IsRadio)
        {
            foreach (var input in list.Where(i => i.Kind == InputKind.Aux))
                CboSource.Items.Add(new ComboBoxItem { Content = input.Name, Tag = new AuxChoice(input.Id, input.Name) });
            // Keeps a deleted AUX listed, so opening and saving does not quietly switch the
            // profile to the Program.
            if (_profile.SourceAuxId is { } auxId && list.All(i => i.Id != auxId))
                CboSource.Items.Add(new ComboBoxItem { Content = _profile.SourceAuxName + " (no existe)", Tag = new AuxChoice(auxId, _profile.SourceAuxName) });
        }
        foreach (var input in list.Where(i => i.Kind is InputKind.WindowCapture or InputKind.Color or InputKind.Stream))
            CboSource.Items.Add(new ComboBoxItem { Content = "Passthrough: " + input.Name, Tag = input });

        // Pick what the profile already has; keep it listed, marked as
        // missing, when its input was deleted.
        var selected = CboSource.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(c => (c.Tag is InputDefinition input && _profile.SourceInputId == input.Id)
                              || (c.Tag is AuxChoice aux && _profile.SourceAuxId == aux.Id));
        if (selected is null && _profile.SourceInputId is { } orphan)
        {
            // This tag is the saved Guid, not an InputDefinition. It counts as passthrough, and
            // Save matches no case for it, so the stored source fields stay as they were.
            selected = new ComboBoxItem { Content = "Passthrough: " + _profile.SourceInputName + " (no existe)", Tag = orphan };
            CboSource.Items.Add(selected);
        }
        // Without a match, the Program is selected.
        CboSource.SelectedItem = selected ?? CboSource.Items[0];
    }

    /// <summary>True when the chosen source is an input passed through as it
    /// comes: neither the Program nor an AUX choice.</summary>
    private bool IsPassthrough
        => ((ComboBoxItem?)CboSource.SelectedItem)?.Tag is not (null or AuxChoice);

    private void Source_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (TxtSourceHint is null) return;       // fires while the dialog builds
        bool passthrough = IsPassthrough;
        TxtSourceHint.Text = ((ComboBoxItem?)CboSource.SelectedItem)?.Tag is AuxChoice
            ? "Solo el audio de ese AUX (suene o no al aire), con sus títulos en Icecast/Shoutcast."
            : _radio && !passthrough
            ? "El audio del máster, con los títulos de la Playlist."
            : passthrough
            ? "Sin gráficos: el logo y los zócalos no salen en este perfil. " +
              "Casi no usa procesador. Sale con la calidad y el códec de la fuente " +
              "(para YouTube o Facebook tiene que ser H.264)."
            : "Lo que sale al aire, con logo y zócalos, codificado con la calidad de abajo.";
        UpdateKind();
    }

    private void UpdateKind()
    {
        if (PnlEncoding is null || PnlRadio is null) return;         // fires while the dialog is built
        bool passthrough = IsPassthrough;
        // AUX sends just its audio, which the radio controls already decide.
        PnlRadio.Visibility     = _radio && !passthrough ? Visibility.Visible : Visibility.Collapsed;
        // An AUX choice on a radio profile still shows the radio audio settings. Passthrough hides
        // both panels.
        PnlEncoding.Visibility  = !_radio && !passthrough ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>An AUX input chosen as a radio profile's source.</summary>
    private sealed record AuxChoice(Guid Id, string Name);

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtName.Text))
        {
            ThemedMessageBox.Show(this, "Escribe un nombre para el perfil.", "Perfil", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var source = ((ComboBoxItem?)CboSource.SelectedItem)?.Tag;
        // A non-numeric value is rejected for every profile, even when the box is hidden. The
        // 300–50000 range applies only to TV profiles sending the Program. For example, 250 fails
        // for a TV Program profile but passes for passthrough.
        if (!int.TryParse(TxtVideoKbps.Text.Trim(), out int videoKbps)
            || (!_radio && source is null or AuxChoice && (videoKbps < 300 || videoKbps > 50_000)))
        {
            ThemedMessageBox.Show(this, "El bitrate de video debe ser un número entre 300 y 50000 kbps.", "Perfil", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Every field is written whatever the kind. Hidden boxes keep their loaded or fallback
        // values.
        _profile.Name          = TxtName.Text.Trim();
        _profile.Resolution    = Text(CboResolution);
        _profile.Fps           = int.Parse(Text(CboFps));
        _profile.VideoKbps     = videoKbps;
        _profile.AudioKbps     = int.Parse(Text(_radio ? CboRadioKbps : CboAudioKbps));
        _profile.Type          = _radio ? "Radio" : "TV";
        _profile.AudioCodec    = Text(CboCodec);
        _profile.SampleRate    = int.Parse(Text(CboSampleRate));
        _profile.Mono          = CboChannels.SelectedIndex == 1;
        // Every encoder item carries a string tag, so the tag is never null.
        _profile.Encoder       = (string)((ComboBoxItem)CboEncoder.SelectedItem).Tag!;
        _profile.AudioOnly     = _radio;
        // An orphaned passthrough, whose tag is a Guid, falls through all cases and leaves the
        // source unchanged.
        switch (source)
        {
            case InputDefinition input:
                _profile.SourceInputId = input.Id;
                _profile.SourceInputName = input.Name;
                _profile.SourceAuxId = null;                    // one source per profile
                _profile.SourceAuxName = string.Empty;
                break;
            case AuxChoice aux:
                _profile.SourceInputId = null;                  // AUX takes no input
                _profile.SourceInputName = string.Empty;
                _profile.SourceAuxId = aux.Id;
                _profile.SourceAuxName = aux.Name;
                break;
            case null:                                          // the Program
                _profile.SourceInputId = null;
                _profile.SourceInputName = string.Empty;
                _profile.SourceAuxId = null;
                _profile.SourceAuxName = string.Empty;
                break;
        }

        // The profile passed in is edited in place, and only here. Cancelling leaves it untouched.
        DialogResult = true;
    }
}
