using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using ZenvaTec.Engine.Audio;

namespace ZenvaTec.Services.Streaming
{
    /// <summary>
    /// The radio episode's audio without ever touching a disk: the mixed PCM of
    /// the bed (IPcmTap), handed to the encoder as raw audio through a named
    /// pipe.
    /// </summary>
    public sealed class RadioPcmPipe : IDisposable
    {
        // 38400 bytes = 100 ms of stereo f32 at 48 kHz.
        const int ChunkBytes = 38400;
        /// <summary>
        /// 50 chunks of 100 ms each: at most 5 s of audio waits for a slow encoder before new
        /// chunks are dropped.
        /// </summary>
        const int QueueChunks = 50; // 5 s

        readonly IPcmTap _tap;
        readonly NamedPipeServerStream _pipe;
        readonly BlockingCollection<byte[]> _queue = new(QueueChunks);
        readonly object _lock = new();
        byte[] _chunk = new byte[ChunkBytes];
        int _filled;
        volatile bool _closed;

        public RadioPcmPipe(IPcmTap tap)
        {
            _tap = tap;
            // Each instance gets a fresh name because the server accepts a single client, so two
            // pipes must not share a name.
            Name = "zenvatec_radio_" + Guid.NewGuid().ToString("N");
            _pipe = new NamedPipeServerStream(Name, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 0, ChunkBytes * 4);
            _tap.Mixed += OnMixed;
            _ = Task.Run(WriterLoop);
        }

        public string Name { get; }

        /// <summary>What to put before the encoder's -i: the audio stays f32
        /// interleaved 48 kHz stereo, the bed's own format.</summary>
        public string InputArgs => "-f f32le -ar 48000 -ac 2 -i \\\\.\\pipe\\" + Name;

        void OnMixed(float[] buffer, int offset, int count)
        {
            // Until the encoder connects, audio is discarded rather than queued, so the encoder
            // starts on live audio and not on a backlog.
            if (_closed || !_pipe.IsConnected) return;
            // count is in floats, so 9600 floats make 38400 bytes, exactly one chunk.
            int bytes = count * sizeof(float), src = offset * sizeof(float);
            lock (_lock)
                while (!_closed && bytes > 0)
                {
                    int cut = Math.Min(bytes, ChunkBytes - _filled);
                    Buffer.BlockCopy(buffer, src, _chunk, _filled, cut);
                    _filled += cut; src += cut; bytes -= cut;
                    if (_filled == ChunkBytes)
                    {
                        _queue.TryAdd(_chunk); // a full queue drops the chunk rather than block the audio thread
                        // The queued array now belongs to the writer. Reusing it would overwrite
                        // bytes it has not written yet.
                        _chunk = new byte[ChunkBytes];
                        _filled = 0;
                    }
                }
        }

        async Task WriterLoop()
        {
            try
            {
                await _pipe.WaitForConnectionAsync();
                // GetConsumingEnumerable ends when Dispose → CompleteAdding.
                foreach (byte[] chunk in _queue.GetConsumingEnumerable())
                    await _pipe.WriteAsync(chunk);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException) { }
        }

        public void Dispose()
        {
            if (_closed) return;
            // This is set before CompleteAdding so that OnMixed returns before it touches a queue
            // that no longer accepts items.
            _closed = true;
            _tap.Mixed -= OnMixed;
            lock (_lock) _queue.CompleteAdding();
            // Disposing the pipe also ends a pending connection wait or write in WriterLoop, whose
            // exception is caught there.
            try { _pipe.Dispose(); } catch { }
        }
    }
}
