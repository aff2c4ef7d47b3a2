using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using LibVLCSharp.Shared;

namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// How a video is told to use the graphics card to decode.
///
/// <para>
/// VLC's hardware decoding is switched per file, through the options of its media.
/// </para>
///
/// <para>
/// Whether to use the graphics card has to be decided <b>per video</b>, not as a setting, and not
/// from the file name. Graphics cards do not decode every profile a codec has — notably H.264
/// High 4:4:4. A wrong guess does not slow anything down; it produces black frames, without
/// warning.
/// </para>
///
/// <para>
/// The authority is the file itself: its codec and profile, read by actually opening it.
/// </para>
/// </summary>
public static class HardwareDecode
{
    private const int ParseTimeoutMs = 400;

    /// <summary>
    /// Order matters. The "none" setting and codecs already marked broken win first. Only local
    /// files are parsed, and only a definite "false" moves a file to the processor.
    /// </summary>
    public static void Apply(Media media, bool localFile, uint? knownCodec = null)
    {
        //  A codec that proved unusable on this card is decoded by the processor from then on.
        if (EngineTuning.HardwareDecoding == "none" || IsBroken(knownCodec))
        {
            media.AddOption(":avcodec-hw=none");
            return;
        }
        //  A network stream is not parsed and keeps the graphics card: a local file can be read
        //  in a fraction of a second, a live stream cannot. A file that cannot be parsed is given
        //  the benefit of the doubt as well.
        if (localFile && GpuCanDecode(media) == false)
        {
            media.AddOption(":avcodec-hw=none");
            return;
        }
        media.AddOption($":avcodec-hw={EngineTuning.HardwareDecoding}");
        // This is added only when the graphics card is asked to decode. The processor paths keep
        // VLC's default thread count.
        media.AddOption(":avcodec-threads=1");
    }

    /// <summary>
    /// When set, HEVC is always decoded by the processor.
    /// </summary>
    public static bool HevcOnProcessor { get; set; }

    /// <summary>
    /// Keyed by the codec's FOURCC.
    /// One failure is enough, and it is deliberately sticky: reopening a file that decoded wrong
    /// is much cheaper than producing minutes of black.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, bool> Broken = new();

    public static void MarkBroken(uint codec)
    {
        // TryAdd succeeds only the first time, so each codec is warned about once.
        if (Broken.TryAdd(codec, true))
            EngineLog.Warn($"La placa no decodifica bien el video {Fourcc(codec).Trim()}: " +
                           "desde ahora lo decodifica el procesador");
    }

    public static bool IsBroken(uint? codec) => codec is { } c && Broken.ContainsKey(c);

    /// <summary>
    /// <c>false</c> = the graphics card cannot decode it, <c>null</c> = cannot tell (not parsed
    /// in time, no video track found), <c>true</c> = the first video track in it can be decoded
    /// by the graphics card.
    ///
    /// <para>
    /// A wrong "false" keeps a video on the processor, which costs CPU and nothing else. A wrong
    /// "true" is the costly one, so codecs are named one by one.
    /// </para>
    /// </summary>
    private static bool? GpuCanDecode(Media media)
    {
        try
        {
            var parse = Task.Run(() => media.Parse(MediaParseOptions.ParseLocal,
                                                   ParseTimeoutMs));
            // The extra 100 ms lets the parse's own 400 ms timeout normally fire first. Running
            // past it counts as "cannot tell".
            if (!parse.Wait(500) ||
                parse.Result != MediaParsedStatus.Done) return null;

            var v = media.Tracks.FirstOrDefault(t => t.TrackType == TrackType.Video);
            // With no video track, FirstOrDefault yields a default track whose type is not Video.
            if (v.TrackType != TrackType.Video) return null;

            if (Broken.ContainsKey(v.Codec)) return false;

            //  H.264 and HEVC are decided by profile: the profiles listed stay on the processor.
            switch (Fourcc(v.Codec))
            {
                // Every H.264 profile outside this list goes to the card.
                case "h264": return v.Profile is not (44 or 110 or 122 or 244);
                case "hevc":
                    // HevcOnProcessor overrides the profile check.
                    return !HevcOnProcessor && v.Profile is not (2 or 4);
                case "mpgv" or "mp2v" or "WVC1" or "WMV3" or "VC-1":
                    return true;
                // Any codec not named here stays on the processor, because a wrong "true" is the
                // costly mistake.
                default: return false;
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// The low byte is the first character: 0x34363268 reads "h264".
    /// </summary>
    private static string Fourcc(uint c) => new(new[]
    {
        (char)(c & 0xff), (char)((c >> 8) & 0xff),
        (char)((c >> 16) & 0xff), (char)((c >> 24) & 0xff)
    });
}
