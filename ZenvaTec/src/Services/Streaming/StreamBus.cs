using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZenvaTec.Services.Streaming;

/// <summary>
/// El bus de un perfil: el programa encodea UNA vez y este bus le entrega el flujo a todos los
/// destinos — sirvan para transmitir el programa con su propio video y audio, o para mandar el
/// audio de una fuente (una AUX, p.ej.) a una emisora de radio.
///
/// Llega un TS (mpegts) y se reparte a cada destino: la cabecera (PAT y el PMT) al arranque y al
/// reanudar, desde un punto de entrada (PUSI del video/audio, con el random access que ffmpeg
/// marca en los cuadros clave), y a partir de ahí todo lo que llega. Así un destino que se pone
/// en pausa un rato y retoma queda sincronizado en el próximo cuadro clave, nunca a mitad de un cuadro.
///
/// Una emisora que se atrasa de verdad aguanta hasta ~25 s. Más, y es que el destino está
/// muerto de a deveras: se vacía y retoma en el próximo cuadro clave, en vez de dejar la cola
/// creciendo sin fin y que se reproduzca atrasada para siempre.
/// </summary>
public sealed class StreamBus : IDisposable
{
    /// <summary>
    /// Size of one MPEG-TS packet. Every offset into the read buffer moves in steps of this many
    /// bytes.
    /// </summary>
    private const int Ts = 188;

    /// <summary>Lo que aguanta en cola una emisora atrasada.</summary>
    private const long MaxQueuedBytes = 32L << 20;

    /// <summary>
    /// Both listeners bind to loopback on port 0, so the OS picks a free port. IngestPort and
    /// OutPort read that port back after Start.
    /// </summary>
    private readonly TcpListener _ingest = new(IPAddress.Loopback, 0);
    private readonly TcpListener _out = new(IPAddress.Loopback, 0);
    private readonly List<Subscriber> _subscribers = [];
    private readonly Action<string> _warn;
    private volatile bool _disposed;

    private TcpClient? _encoder;
    private byte[]? _pat;
    private byte[]? _pmt;
    private int _pmtPid = -1, _videoPid = -1, _audioPid = -1;
    private long _bytesIn;
    private int _resyncs;

    public StreamBus(Action<string> warn)
    {
        _warn = warn;
        // The ingest backlog is 1 because one encoder at a time is expected. Destinations get a
        // backlog of 16.
        _ingest.Start(1);
        _out.Start(16);
        new Thread(AcceptEncoders) { IsBackground = true, Name = "Bus: codificador" }.Start();
        new Thread(AcceptSubscribers) { IsBackground = true, Name = "Bus: destinos" }.Start();
    }

    public int IngestPort => ((IPEndPoint)_ingest.LocalEndpoint).Port;
    public int OutPort => ((IPEndPoint)_out.LocalEndpoint).Port;

    /// <summary>Bytes que entraron del codificador — ¿está encodeando o se quedó mudo o se fue?</summary>
    public long BytesIn => Interlocked.Read(ref _bytesIn);

    /// <summary>Veces que un destino se atrasó de más y se le recortó la cola.</summary>
    public int Resyncs => _resyncs;

    /// <summary>Bytes en cola de cada destino.</summary>
    public long[] Queued
    {
        get { lock (_subscribers) return [.. _subscribers.Select(s => s.Pending)]; }
    }

    // ---- lado del codificador

    private void AcceptEncoders()
    {
        while (!_disposed)
        {
            TcpClient client;
            try { client = _ingest.AcceptTcpClient(); }
            catch { break; }

            // A new encoder connection replaces the current one. The old read loop then exits,
            // because its client is no longer _encoder, and the filtered catch swallows the error
            // from the closed socket.
            var previous = Interlocked.Exchange(ref _encoder, client);
            try { previous?.Close(); } catch { }
            new Thread(() => ReadEncoder(client)) { IsBackground = true, Name = "Bus: lectura" }.Start();
        }
    }

    private void ReadEncoder(TcpClient client)
    {
        // Como el del codificador pudo haber cambiado de formato (códec u opciones), a los
        // destinos se les refresca la cabecera del todo: un ffmpeg abierto contra el anterior
        // moriría en silencio.
        lock (_subscribers) foreach (var s in _subscribers) s.Waiting = true;
        // Clearing these makes Learn read PAT and PMT again from the new stream before any
        // destination can resume.
        _pat = _pmt = null;
        _pmtPid = _videoPid = _audioPid = -1;

        // Room for 700 packets (131,600 bytes). Any trailing partial packet is carried to the
        // front between reads.
        var buffer = new byte[Ts * 700];
        int have = 0;
        try
        {
            using var stream = client.GetStream();
            while (!_disposed && ReferenceEquals(client, _encoder))
            {
                int got = stream.Read(buffer, have, buffer.Length - have);
                if (got <= 0) break;
                Interlocked.Add(ref _bytesIn, got);
                have += got;

                int offset = Align(buffer, have);
                // Only whole packets are dispatched. For example, with have = 1000 and offset = 0,
                // count = 940 (5 packets), and 60 bytes wait for the next read.
                int count = (have - offset) / Ts * Ts;
                if (count > 0) Dispatch(buffer, offset, count);

                // Bytes before offset are dropped along with the dispatched packets. Only the
                // trailing partial packet is kept.
                int left = offset + count;
                Buffer.BlockCopy(buffer, left, buffer, 0, have - left);
                have -= left;
            }
        }
        catch (Exception) when (_disposed || !ReferenceEquals(client, _encoder)) { }
        catch (Exception ex) { _warn($"bus interno: se cortó la lectura del codificador ({ex.Message})"); }
        finally
        {
            try { client.Close(); } catch { }
        }
    }

    /// <summary>Dónde cae el primer paquete — ffmpeg por TCP va parejito, pero alineamos igual.</summary>
    private static int Align(byte[] b, int length)
    {
        // A sync point is a 0x47 byte with another 0x47 exactly one packet later. This needs at
        // least 189 bytes after i.
        for (int i = 0; i + Ts < length; i++)
            if (b[i] == 0x47 && b[i + Ts] == 0x47) return i;
        return length > 0 && b[0] == 0x47 ? 0 : Math.Max(0, length - Ts);
    }

    private void Dispatch(byte[] b, int offset, int count)
    {
        // Dentro del bloque: ¿trae algún punto de entrada? El primero que traiga es donde retoman
        // los destinos que esperan, con PAT+PMT adelante.
        int start = -1;
        byte[]? header = null;
        for (int i = offset; i < offset + count; i += Ts)
        {
            Learn(b, i);
            // Learn runs first, so a PAT or PMT earlier in this same block already counts. Only
            // the first entry point of the block is used.
            if (start < 0 && _pat is not null && _pmt is not null && IsStartPoint(b, i))
            {
                start = i;
                // A fresh copy, so a later PAT/PMT change never alters a header already queued.
                header = new byte[Ts * 2];
                Buffer.BlockCopy(_pat, 0, header, 0, Ts);
                Buffer.BlockCopy(_pmt, 0, header, Ts, Ts);
            }
        }

        // The read buffer is reused by the next Read, so the block is copied once. All
        // destinations then share that copy through segments.
        var data = new byte[count];
        Buffer.BlockCopy(b, offset, data, 0, count);

        Subscriber[] subscribers;
        // Snapshot taken under the lock, so enqueuing never holds it while destinations join or
        // leave.
        lock (_subscribers) subscribers = [.. _subscribers];

        foreach (var s in subscribers)
        {
            if (s.Waiting) continue;
            // Cada destino tiene su cola y su hilo: que uno se atore no detiene a los demás;
            // y si se atoró de verdad, se recorta.
            if (s.Enqueue(new ArraySegment<byte>(data)) > MaxQueuedBytes)
            {
                // A destination trimmed here is Waiting again. If this block has an entry point,
                // the loop below resumes it within the same block.
                s.Clear();
                s.Waiting = true;
                Interlocked.Increment(ref _resyncs);
                _warn("bus interno: un destino se atrasó más de 25 s; retoma en el próximo cuadro clave");
            }
        }

        // With no entry point in this block, waiting destinations keep waiting.
        if (start < 0) return;
        foreach (var s in subscribers)
        {
            if (!s.Waiting) continue;
            s.Waiting = false;
            // PAT and PMT go first so the receiver can find the program. Then comes the block from
            // the entry point onward; the packets before it are skipped.
            s.Enqueue(new ArraySegment<byte>(header!));
            s.Enqueue(new ArraySegment<byte>(data, start - offset, count - (start - offset)));
        }
    }

    /// <summary>
    /// Una entrada donde un destino puede retomar: un inicio de paquete del audio si no hay video,
    /// o en la pista de video el punto de acceso aleatorio (RAI) de ffmpeg — sin él la emisora
    /// muestra un cuadro borroso hasta el siguiente cuadro clave.
    /// </summary>
    private bool IsStartPoint(byte[] b, int i)
    {
        int pid = Pid(b, i);
        // Only a packet with payload_unit_start set can be an entry point.
        if ((b[i + 1] & 0x40) == 0) return false;
        // With a video track, only a video packet flagged random access qualifies. Audio-only
        // streams resume at any audio packet start.
        if (_videoPid >= 0) return pid == _videoPid && RandomAccess(b, i);
        return pid == _audioPid;
    }

    /// <summary>
    /// The PID is 13 bits: the low 5 bits of byte 1 followed by byte 2.
    /// </summary>
    private static int Pid(byte[] b, int i) => ((b[i + 1] & 0x1F) << 8) | b[i + 2];

    /// <summary>
    /// The adaptation field is present (0x20), its length is nonzero, and its flags byte has
    /// random_access_indicator (0x40).
    /// </summary>
    private static bool RandomAccess(byte[] b, int i) =>
        (b[i + 3] & 0x20) != 0 && b[i + 4] > 0 && (b[i + 5] & 0x40) != 0;

    /// <summary>Se queda con la cabecera (PAT y PMT) y los PIDs de video y audio.</summary>
    private void Learn(byte[] b, int i)
    {
        int pid = Pid(b, i);
        // Only the PAT (PID 0) and, once known, the PMT are parsed.
        if (pid != 0 && pid != _pmtPid) return;
        if ((b[i + 1] & 0x40) == 0) return; // inicio de sección

        int p = i + 4;
        // Skip the adaptation field: its length byte plus that many bytes.
        if ((b[i + 3] & 0x20) != 0) p += 1 + b[i + 4];
        // No payload, or the adaptation field fills the packet.
        if ((b[i + 3] & 0x10) == 0 || p >= i + Ts) return;

        // The pointer_field says how many bytes precede the table.
        p += 1 + b[p]; // campo puntero
        if (p + 12 > i + Ts) return;
        // section_length counts from after the 3-byte header and includes the 4-byte CRC. For
        // example, section_length 13 gives end = p + 12, clamped to the packet.
        int end = Math.Min(i + Ts, p + 3 + (((b[p + 1] & 0x0F) << 8) | b[p + 2]) - 4);

        if (pid == 0 && b[p] == 0)
        {
            // PAT entries are 4 bytes each: program_number, then PID. Program 0 (network PID) is
            // skipped, and the first real program's PMT PID is taken.
            for (int k = p + 8; k + 4 <= end; k += 4)
                if (((b[k] << 8) | b[k + 1]) != 0)
                {
                    _pmtPid = ((b[k + 2] & 0x1F) << 8) | b[k + 3];
                    break;
                }

            _pat = Copy(b, i);
        }
        else if (pid == _pmtPid && b[p] == 0x02)
        {
            // Elementary streams begin after the 12-byte PMT header plus program_info_length.
            int k = p + 12 + (((b[p + 10] & 0x0F) << 8) | b[p + 11]);
            int video = -1, audio = -1;

            // Each entry is 5 bytes plus its ES_info_length.
            for (; k + 5 <= end; k += 5 + (((b[k + 3] & 0x0F) << 8) | b[k + 4]))
            {
                int type = b[k];
                int es = ((b[k + 1] & 0x1F) << 8) | b[k + 2];
                // These stream types count as video; the first of them wins. The first stream of
                // any other type is taken as audio.
                if (type is 0x01 or 0x02 or 0x10 or 0x1B or 0x24) { if (video < 0) video = es; }
                else if (audio < 0) audio = es;
            }

            // With no video in the PMT, _videoPid is -1 and IsStartPoint falls back to audio.
            _videoPid = video;
            _audioPid = audio;
            _pmt = Copy(b, i);
        }
    }

    private static byte[] Copy(byte[] b, int i)
    {
        var packet = new byte[Ts];
        Buffer.BlockCopy(b, i, packet, 0, Ts);
        return packet;
    }

    // ---- lado de los destinos

    private void AcceptSubscribers()
    {
        while (!_disposed)
        {
            TcpClient client;
            try { client = _out.AcceptTcpClient(); }
            catch { break; }

            // Sin Nagle y con un búfer grande: se manda en cuanto hay, sin sumar latencia.
            client.NoDelay = true;
            client.SendBufferSize = 1 << 20;

            // Remove is called back from Close, so a dropped destination leaves the list on its
            // own.
            var subscriber = new Subscriber(client, Remove);
            lock (_subscribers) _subscribers.Add(subscriber);
            // A new destination starts Waiting and gets nothing until the next entry point with
            // PAT+PMT.
            subscriber.Start();
        }
    }

    private void Remove(Subscriber s) { lock (_subscribers) _subscribers.Remove(s); }

    // ---- un destino

    /// <summary>
    /// Una cola y un hilo por destino — con un envío sincrónico, uno que se atoró frenaría a
    /// todos: la emisora que no aguanta, no detiene a las demás.
    /// </summary>
    private sealed class Subscriber(TcpClient client, Action<Subscriber> removed)
    {
        /// <summary>
        /// Unbounded. Its size is only limited by the MaxQueuedBytes check in Dispatch.
        /// </summary>
        private readonly BlockingCollection<ArraySegment<byte>> _queue = new();
        private long _queued;

        /// <summary>Esperando el próximo cuadro clave: vacía hasta que llega.</summary>
        public volatile bool Waiting = true;

        public long Pending => Interlocked.Read(ref _queued);

        public void Start() =>
            new Thread(Write) { IsBackground = true, Name = "Bus: envío" }.Start();

        public long Enqueue(ArraySegment<byte> data)
        {
            // After CompleteAdding, Add throws. Returning 0 keeps Dispatch from treating a closed
            // destination as lagging.
            try { _queue.Add(data); }
            catch (InvalidOperationException) { return 0; } // ya cerrada
            return Interlocked.Add(ref _queued, data.Count);
        }

        /// <summary>Suelta lo pendiente — al atrasarse, para no estirar la cola indefinidamente.</summary>
        public void Clear()
        {
            while (_queue.TryTake(out var lost)) Interlocked.Add(ref _queued, -lost.Count);
        }

        private void Write()
        {
            try
            {
                using var stream = client.GetStream();
                foreach (var data in _queue.GetConsumingEnumerable())
                {
                    // Subtracted before the write, so Pending leaves out the segment being sent.
                    Interlocked.Add(ref _queued, -data.Count);
                    stream.Write(data.Array!, data.Offset, data.Count);
                }
            }
            catch { }
            finally { Close(); }
        }

        public void Close()
        {
            // CompleteAdding ends the consuming loop in Write.
            _queue.CompleteAdding();
            try { client.Close(); } catch { }
            removed(this);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before stopping the listeners, so the accept loops and the reader end quietly.
        _disposed = true;
        try { _ingest.Stop(); } catch { }
        try { _out.Stop(); } catch { }
        // Closing the encoder unblocks Read. Its exception is swallowed because _disposed is
        // already true.
        try { Interlocked.Exchange(ref _encoder, null)?.Close(); } catch { }
        Subscriber[] all;
        lock (_subscribers) { all = [.. _subscribers]; _subscribers.Clear(); }
        foreach (var s in all) s.Close();
    }
}
