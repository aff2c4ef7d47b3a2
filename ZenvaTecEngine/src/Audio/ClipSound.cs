using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ZenvaTec.Engine.Audio;

/// <summary>
/// Un archivo de audio entero en RAM, a 48 kHz estéreo en 16 bits: lo que suenan los pads del
/// operador. La carga lee cualquier formato de Media Foundation y no toca el original.
/// </summary>
public sealed class ClipSound
{
    /// <summary>El tope de duración de un clip de la botonera.</summary>
    public static readonly TimeSpan MaxLength = TimeSpan.FromMinutes(5);

    private ClipSound(string path, short[] samples)
    {
        Path = path;
        Samples = samples;
    }

    public string Path { get; }
    internal short[] Samples { get; }
    public int Frames => Samples.Length / 2;
    public TimeSpan Duration => TimeSpan.FromSeconds(Frames / 48_000.0);

    public static ClipSound Load(string path)
    {
        using var reader = new MediaFoundationReader(path);
        // Rejected before anything is decoded.
        if (reader.TotalTime > MaxLength)
            throw new InvalidOperationException(
                $"dura {reader.TotalTime:mm\\:ss}; la botonera es para efectos y cortinas de hasta {MaxLength.TotalMinutes:0} minutos");
        ISampleProvider source = reader.ToSampleProvider();
        if (source.WaveFormat.Channels == 1)
            source = new MonoToStereoSampleProvider(source);
        else if (source.WaveFormat.Channels > 2)
            source = new FirstTwoChannels(source);
        if (source.WaveFormat.SampleRate != 48_000)
            source = new WdlResamplingSampleProvider(source, 48_000);

        // Capacity for the expected length plus headroom: 10 s gives 960_000 + 4096 samples.
        var list = new List<short>((int)(reader.TotalTime.TotalSeconds * 48_000 * 2) + 4096);
        // 9600 floats are 100 ms of 48 kHz stereo.
        var chunk = new float[9600];
        int read;
        while ((read = source.Read(chunk, 0, chunk.Length)) > 0)
            for (int i = 0; i < read; i++)
                list.Add((short)Math.Clamp(chunk[i] * 32767f, short.MinValue, short.MaxValue));
        // An odd count is padded with one zero so the clip ends on a whole frame.
        if (list.Count % 2 == 1)
            list.Add(0);
        return new ClipSound(path, list.ToArray());
    }

    /// <summary>Concatena varias piezas en una sola tira corrida.</summary>
    public static ClipSound Join(IReadOnlyList<ClipSound> parts)
    {
        // An empty list gives a clip of zero frames.
        var all = new short[parts.Sum(p => p.Samples.Length)];
        int at = 0;
        foreach (var part in parts)
        {
            Array.Copy(part.Samples, 0, all, at, part.Samples.Length);
            at += part.Samples.Length;
        }
        return new ClipSound(string.Join(" + ", parts.Select(p => System.IO.Path.GetFileName(p.Path))), all);
    }

    /// <summary>De un audio de más de dos canales se quedan los dos primeros.</summary>
    private sealed class FirstTwoChannels(ISampleProvider source) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } =
            WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2);
        private readonly int _channels = source.WaveFormat.Channels;
        private float[] _buffer = Array.Empty<float>();

        public int Read(float[] buffer, int offset, int count)
        {
            int frames = count / 2;
            if (_buffer.Length < frames * _channels)
                _buffer = new float[frames * _channels];
            // Reads whole source frames only and keeps channels 0 and 1 of each. A trailing
            // partial frame is dropped.
            int got = source.Read(_buffer, 0, frames * _channels) / _channels;
            for (int frame = 0; frame < got; frame++)
            {
                buffer[offset + frame * 2] = _buffer[frame * _channels];
                buffer[offset + frame * 2 + 1] = _buffer[frame * _channels + 1];
            }
            return got * 2;
        }
    }
}
