using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZenvaTec.Services.Streaming;

/// <summary>
/// Sirve por HTTP la carpeta HLS de los perfiles (<c>&lt;AppData&gt;/hls</c>) en el puerto del
/// destino, en todas las interfaces: la dirección que anuncia StreamArgs.DisplayAddress,
/// <c>http://&lt;LAN&gt;:&lt;puerto&gt;/&lt;perfil&gt;/index.m3u8</c>. Un servidor por puerto, lo
/// comparten los perfiles (StreamHub.SyncHlsServers).
/// </summary>
public sealed class HlsServer(int port, string root, LoggingService logger) : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Any, port);
    private readonly string _root = Path.GetFullPath(root);
    private volatile bool _disposed;

    /// <summary>Throws when the port is taken; StreamHub catches and logs it.</summary>
    public void Start()
    {
        _listener.Start();
        new Thread(Accept) { IsBackground = true, Name = $"HLS :{port}" }.Start();
        logger.Info($"HLS: sirviendo en el puerto {port}");
    }

    private void Accept()
    {
        while (!_disposed)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch { break; }
            // One request per connection, each on the pool, so a slow player holds up no other.
            ThreadPool.QueueUserWorkItem(_ => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                client.ReceiveTimeout = client.SendTimeout = 10000;
                var stream = client.GetStream();
                var request = ReadHead(stream);
                // "GET /canal-1/index.m3u8?x=1 HTTP/1.1": the path without its query.
                var parts = request.Split(' ');
                if (parts.Length < 2 || parts[0] is not ("GET" or "HEAD"))
                {
                    Answer(stream, "405 Method Not Allowed", "text/plain", Encoding.ASCII.GetBytes("405"), true);
                    return;
                }
                var path = Uri.UnescapeDataString(parts[1].Split('?')[0]).TrimStart('/');
                var file = Path.GetFullPath(Path.Combine(_root, path));
                // Only files inside the HLS folder are served.
                if (!file.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
                {
                    Answer(stream, "404 Not Found", "text/plain", Encoding.ASCII.GetBytes("404"), true);
                    return;
                }
                byte[] body;
                // ffmpeg rewrites the playlist and deletes old segments while players read them.
                try { body = File.ReadAllBytes(file); }
                catch (IOException)
                {
                    Answer(stream, "404 Not Found", "text/plain", Encoding.ASCII.GetBytes("404"), true);
                    return;
                }
                var type = Path.GetExtension(file).ToLowerInvariant() switch
                {
                    ".m3u8" => "application/vnd.apple.mpegurl",
                    ".ts" => "video/mp2t",
                    _ => "application/octet-stream",
                };
                Answer(stream, "200 OK", type, body, parts[0] == "GET");
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
            {
                // The player went away mid-answer.
            }
            catch (Exception ex)
            {
                logger.Warn($"HLS: no se pudo responder ({ex.Message})");
            }
        }
    }

    /// <summary>The request line; the headers after it are read and dropped.</summary>
    private static string ReadHead(NetworkStream stream)
    {
        var head = new StringBuilder();
        // Up to 8 KB, until the blank line that ends the headers.
        while (head.Length < 8192)
        {
            int b = stream.ReadByte();
            if (b < 0) break;
            head.Append((char)b);
            if (head.Length >= 4 && head[^1] == '\n' && head.ToString(head.Length - 4, 4) == "\r\n\r\n") break;
        }
        var text = head.ToString();
        int end = text.IndexOf("\r\n", StringComparison.Ordinal);
        return end < 0 ? text : text[..end];
    }

    private static void Answer(NetworkStream stream, string status, string type, byte[] body, bool withBody)
    {
        // no-cache: the playlist changes every segment.
        var head = $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\n" +
                   "Cache-Control: no-cache\r\nConnection: close\r\n\r\n";
        stream.Write(Encoding.ASCII.GetBytes(head));
        if (withBody) stream.Write(body);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _listener.Stop(); } catch { }
        logger.Info($"HLS: puerto {port} cerrado");
    }
}
