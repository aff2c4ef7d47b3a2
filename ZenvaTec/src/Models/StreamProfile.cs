using System.Text.Json.Serialization;

namespace ZenvaTec.Models;

public class StreamProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Principal";
    public string Resolution { get; set; } = "720p";
    public int Fps { get; set; } = 30;
    public int VideoKbps { get; set; } = 3000;
    public int AudioKbps { get; set; } = 128;
    public string AudioCodec { get; set; } = "MP3";
    /// <summary>
    /// In Hz; the summary shows it in kHz.
    /// </summary>
    public int SampleRate { get; set; } = 44100;
    public List<StreamDestination> Destinations { get; set; } = new();

    /// <summary>Solo audio (mp3/aac/opus): sin vídeo.</summary>
    public bool AudioOnly { get; set; }

    /// <summary>"Radio" u otro tipo de perfil. Los perfiles guardados antes no tienen
    /// campo y caen al de AudioOnly.</summary>
    public string? Type { get; set; }

    /// <summary>
    /// An explicit Type wins. Only a null Type falls back to AudioOnly, so an audio-only profile
    /// whose Type is something other than "Radio" is not radio.
    /// </summary>
    [JsonIgnore] // derivado: Serialize escribía «"IsRadio": true», un campo de más
    public bool IsRadio => Type == "Radio" || (Type == null && AudioOnly);

    public bool Mono { get; set; }

    /// <summary>Estaba corriendo al cerrar.</summary>
    public bool WasRunning { get; set; }

    /// <summary>Se prende solo al abrir el programa; un campo aparte de WasRunning.</summary>
    public bool AutoStart { get; set; }

    /// <summary>
    /// Any set input makes the profile passthrough, whatever its Type or AudioOnly values.
    /// </summary>
    public bool IsPassthrough => SourceInputId != null;

    /// <summary>Código del codificador elegido por el operador ("auto" por defecto).</summary>
    public string Encoder { get; set; } = "auto";

    /// <summary>El codificador, como se lee en el resumen.</summary>
    public string EncoderName => Encoder switch
    {
        "nvenc" => "NVIDIA",
        "qsv" => "Intel Quick Sync",
        "amf" => "AMD",
        "x264" => "procesador (x264)",
        _ => "codificador automático"
    };

    /// <summary>Una línea que resume el perfil según su tipo.</summary>
    public string Summary
    {
        get
        {
            // The checks run in this order: passthrough, then radio, then plain audio-only, then
            // video. The first match decides the line.
            if (IsPassthrough) return "TAL CUAL · " + SourceInputName + " · sin gráficos";
            // 44100 Hz shows as "44.1 kHz" and 48000 as "48 kHz". The AUX name appears only when
            // an AUX id is set.
            if (IsRadio)
                return $"Radio{(SourceAuxId.HasValue ? " · " + SourceAuxName : "")} · {AudioCodec} {AudioKbps} kbps · {SampleRate / 1000d:0.#} kHz{(Mono ? " mono" : "")}";
            // Reached only by audio-only profiles that are not radio, meaning their Type is set to
            // something other than "Radio".
            if (AudioOnly) return $"Solo audio · {AudioKbps} kbps";
            return $"{Resolution} · {Fps} fps · {VideoKbps} kbps · {EncoderName}";
        }
    }

    // The AUX bus this profile takes its sound from, kept by Guid rather than by
    // position so it survives changes to the bus list.
    public Guid? SourceAuxId { get; set; }

    /// <summary>Nombre del puesto AUX, que acompaña al Id.</summary>
    public string SourceAuxName { get; set; } = string.Empty;

    /// <summary>La misma idea, arriba: qué carril mandó la señal, a nombre.</summary>
    public string SourceInputName { get; set; } = string.Empty;

    /// <summary>
    /// What the destinations air in passthrough mode: one input's sound copied as-is,
    /// without graphics.
    /// </summary>
    public Guid? SourceInputId { get; set; }
}
