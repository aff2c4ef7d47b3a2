using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace ZenvaTec.Services;

/// <summary>
/// Voz del sistema vía SAPI, para anunciar el arranque y leer artistas en la radio. SAPI5 está en
/// todo Windows y no necesita nada instalado; se usa por interoperación COM con el tipo dinámico, para
/// no cargar el runtime de voz solo por esto.
/// </summary>
public static class SpeechSynth
{
    private const int CreateForWrite = 3; // SpFileStream: crear (o sobrescribir) el fichero

    /// <summary>
    /// Looked up again on each access; null when SAPI.SpVoice is not registered.
    /// </summary>
    private static Type? VoiceType => Type.GetTypeFromProgID("SAPI.SpVoice");

    /// <summary>False en Windows sin las voces de SAPI (instalaciones muy ligeras).</summary>
    public static bool IsAvailable => VoiceType != null;

    /// <summary>Nombres de las voces instaladas; vacía si SAPI no está disponible.</summary>
    public static List<string> Voices()
    {
        var names = new List<string>();
        var type = VoiceType;
        // Without SAPI the caller gets an empty list, not an exception.
        if (type is null) return names;
        dynamic voice = Activator.CreateInstance(type)!;
        try
        {
            dynamic tokens = voice.GetVoices();
            for (int i = 0; i < (int)tokens.Count; i++)
                names.Add((string)tokens.Item(i).GetDescription());
        }
        finally { Marshal.FinalReleaseComObject(voice); }
        return names;
    }

    /// <summary>
    /// Pronuncia <paramref name="text"/> a un WAV. Con
    /// <paramref name="voiceName"/> pone esa voz si la hay, y si no elige una que lea ESPAÑOL
    /// (su código 0x0A en la ficha de la voz) — la de fábrica suele ser de otro idioma, y dice mal
    /// las eñes y la acentuación. Devuelve el nombre de la voz usada.
    /// </summary>
    public static string ToWav(string text, string? voiceName, string wavPath)
    {
        var type = VoiceType ?? throw new InvalidOperationException(
            "Windows no tiene voces para leer texto (SAPI)");
        dynamic voice = Activator.CreateInstance(type)!;
        dynamic stream = Activator.CreateInstance(Type.GetTypeFromProgID("SAPI.SpFileStream")!)!;
        try
        {
            // With no match the default voice stays in place and this label is what gets reported.
            string used = "de fábrica";
            dynamic? match = Pick(voice, voiceName);
            if (match is not null)
            {
                voice.Voice = match;
                used = (string)match.GetDescription();
            }
            // Mode 3 replaces any existing file at wavPath.
            stream.Open(wavPath, CreateForWrite, false);
            voice.AudioOutputStream = stream;
            voice.Speak(text, 0); // síncrono: al volver, el WAV está entero
            stream.Close();
            return used;
        }
        finally
        {
            Marshal.FinalReleaseComObject(stream);
            Marshal.FinalReleaseComObject(voice);
        }
    }

    /// <summary>La voz pedida por nombre; si no, la primera que lea español; si ninguna, nada.</summary>
    private static dynamic? Pick(dynamic voice, string? voiceName)
    {
        dynamic tokens = voice.GetVoices();
        int count = (int)tokens.Count;
        dynamic? firstSpanish = null;
        for (int i = 0; i < count; i++)
        {
            dynamic token = tokens.Item(i);
            string name = (string)token.GetDescription();
            // A null or blank voiceName skips name matching, so only the Spanish fallback applies.
            if (!string.IsNullOrWhiteSpace(voiceName) && string.Equals(name, voiceName,
                    StringComparison.OrdinalIgnoreCase))
                return token;
            // Only the first Spanish voice is kept, but the loop goes on because an exact name
            // match later in the list still wins over it.
            if (firstSpanish == null && IsSpanish(token))
                firstSpanish = token;
        }
        return firstSpanish;
    }

    /// <summary>Si el atributo Language de la voz lista el código 0x0A (español). Cada código es hex,
    /// separado por punto y coma.</summary>
    private static bool IsSpanish(dynamic token)
    {
        // A voice whose Language attribute can't be read counts as not Spanish instead of making
        // the whole pick fail.
        try
        {
            string langs = (string)token.GetAttribute("Language");
            foreach (string code in langs.Split(';'))
            {
                // Masking with 0x3FF keeps the primary-language bits of the LCID, so every Spanish
                // variant matches: 0x0C0A & 0x3FF = 0x0A, and 0x080A & 0x3FF = 0x0A too.
                if (int.TryParse(code.Trim(), NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture, out int lcid)
                    && (lcid & 0x3FF) == 0x0A)
                    return true;
            }
        }
        catch (COMException) { }
        return false;
    }
}
