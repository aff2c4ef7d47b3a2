using NAudio.CoreAudioApi;

namespace ZenvaTec.Helpers;

/// <summary>
/// Resolución única de la salida de audio elegida. El dispositivo "predeterminado" viaja
/// como el literal "default", pero NAudio lo rechaza al abrirlo
/// («No device for 'default' role») y libVLC también prefiere su propio ident, así que
/// cada motor lo llamaba con nombres distintos. Todo pasa por aquí.
/// </summary>
public static class AudioDevices
{
    /// <summary>Id MMDevice concreto: el predeterminado de la consola "multimedia" si viene
    /// el literal, si no el propio id.</summary>
    public static string Resolve(string? id)
    {
        // Only null, blank or the literal "default" trigger a lookup. Any other id is returned
        // unchanged, without checking that the device exists.
        if (!string.IsNullOrWhiteSpace(id) && id != "default")
            return id;
        try
        {
            // The enumerator is disposed once the default endpoint's id has been read.
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID;
        }
        catch
        {
            // If the lookup throws, for example with no active output device, callers get the
            // literal back.
            return "default";
        }
    }

    /// <summary>¿Dos rutas de audio apuntan al mismo dispositivo?</summary>
    public static bool Same(string? a, string? b) =>
        string.Equals(Resolve(a), Resolve(b), System.StringComparison.OrdinalIgnoreCase);
}
