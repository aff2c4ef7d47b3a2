namespace ZenvaTec.Models;

/// <summary>
/// Emite radio por internet a un servidor Icecast o SHOUTcast existente (no integrado en
/// ZENVATEC): tú pones la URL (o host + puerto), el puerto, la contraseña de fuente
/// (stream password) y LA PROPAGADORA HACE EL RESTO: se conecta al servidor como source y
/// manda el audio que ZENVATEC está reproduciendo. Todo vía libVLC (misma tecnología de
/// libVLCSharp). El puerto y la contraseña son OPCIONALES: si se dejan vacíos se extraen de
/// la URL.
/// </summary>
public class StreamDestination
{
    /// <summary>
    /// Default receiver name, also used as the initial value of NdiName.
    /// </summary>
    public const string DefaultNdiName = "ZENVATEC (Programa)";

    /// <summary>
    /// Each new instance gets a fresh Guid; when loading from JSON, a stored Id replaces it.
    /// </summary>
    public System.Guid Id { get; set; } = System.Guid.NewGuid();
    public string Name { get; set; } = "Destino";
    /// <summary>RTMP, SRT, SRTL, UDP, HLS, ICECAST, SHOUTCAST o NDI (salida en red local para vMix/OBS).</summary>
    public string Kind { get; set; } = "RTMP";
    public string Url { get; set; } = string.Empty;
    /// <summary>
    /// For ICECAST and SHOUTCAST this holds the source password. The admin password is kept apart
    /// in AdminPassword.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public int AudioKbps { get; set; } = 128;

    /// <summary>SHOUTcast v1 o v2 (solo Kind = SHOUTCAST).</summary>
    public int ShoutcastVersion { get; set; } = 1;
    /// <summary>SHOUTcast v2: stream-id (normalmente 1).</summary>
    public int StreamId { get; set; } = 1;
    /// <summary>MP3 u OGG.</summary>
    public string AudioFormat { get; set; } = "MP3";
    public string Genre { get; set; } = string.Empty;
    public string Website { get; set; } = string.Empty;
    /// <summary>Solo SHOUTcast v2: contraseña de ADMINISTRADOR (distinta de la «de fuente», que
    /// es la que se pone en Key).</summary>
    public string AdminPassword { get; set; } = string.Empty;

    /// <summary>Nombre que verá el receptor NDI (solo Kind = NDI). Por defecto
    /// «ZENVATEC (Programa)», el que indicas en vMix/OBS.</summary>
    public string NdiName { get; set; } = DefaultNdiName;

    /// <summary>Puerto del servidor (p. ej. 8000 Icecast, 8080 SHOUTcast). OPCIONAL: si se deja
    /// a 0 se extrae de la URL (host:puerto). Si se pone, manda.</summary>
    public int Port { get; set; }

    /// <summary>SRT: puerto de ORIGEN (local). Con Caller + Rendezvous el destino Host/Puerto
    /// es un punto de encuentro y los dos lados usan el mismo puerto.</summary>
    public int SourcePort { get; set; }
    /// <summary>Mono en vez de estéreo (destinos de voz: Icecast, SHOUTcast, UDP).</summary>
    public bool Mono { get; set; }
    /// <summary>SHOUTcast: ¿listar el stream en el directorio público (YP)? El Icecast lo pone
    /// el propio servidor.</summary>
    public bool Public { get; set; }

    /// <summary>Icecast/SHOUTcast: manda el título en Latin-1 en vez de UTF-8.</summary>
    public bool MetadataLatin1 { get; set; }

    /// <summary>
    /// Exact, case-sensitive match, so a Kind of "icecast" is not treated as radio.
    /// </summary>
    public bool IsRadio => Kind is "ICECAST" or "SHOUTCAST";
    public bool IsNdi => Kind == "NDI";

    /// <summary>
    /// Any Kind not listed, including lower-case spellings, is labelled "RTMP". SHOUTCAST embeds
    /// the version, e.g. "Shoutcast v2 (radio por internet)".
    /// </summary>
    public string KindName => Kind switch
    {
        "ICECAST" => "Icecast (radio por internet)",
        "SHOUTCAST" => $"Shoutcast v{ShoutcastVersion} (radio por internet)",
        "SRT" => "SRT",
        "SRTL" => "SRT servidor local",
        "UDP" => "UDP red local",
        "HLS" => "HLS servidor local",
        "NDI" => "NDI (vMix, OBS)",
        _ => "RTMP"
    };
}
