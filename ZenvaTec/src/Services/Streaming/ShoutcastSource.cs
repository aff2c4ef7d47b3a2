/*
 * Makes ZenvaTec act as a Shoutcast source client. Connect opens one TCP socket, trying the source
 * port before the listening port, then sends the password line, reads a single reply line, and
 * sends the content-type and icy-* headers before returning an instance. Audio then goes out
 * through Write until Dispose closes the stream and the client. Title updates do not use that
 * socket: SendMetadataAsync makes a separate HTTP GET to the server's admin.cgi, built by
 * MetadataUrl and Escape.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using ZenvaTec.Models;

namespace ZenvaTec.Services.Streaming
{
    /// <summary>
    /// The Shoutcast leg of the radio plant. FFmpeg has no Shoutcast client, so
    /// ZenvaTec is one itself: it logs in to the server as a source.
    /// <para>
    /// The login is the source password and a newline, answered with
    /// <c>OK…</c>, then <c>content-type</c> and <c>icy-*</c> headers. For v2
    /// the password carries the stream id (<c>password:#id</c>) and the source
    /// port may be set on its own; blank means the listening port + 1.
    /// </para>
    /// One TCP connection, opened when the station goes on the air and torn
    /// down at stop; the source port is tried first, then the listening port.
    /// </summary>
    public sealed class ShoutcastSource : IDisposable
    {
        /// <summary>
        /// v2 uses a positive SourcePort as given; every other case is the listening port + 1, so
        /// v1 with Port 8000 gives 8001.
        /// </summary>
        public static int SourcePort(StreamDestination d) => d.ShoutcastVersion == 2 && d.SourcePort > 0 ? d.SourcePort : d.Port + 1;
        /// <summary>
        /// On v2 a key without ":#" gets the stream id appended, and an id of 0 or less counts as
        /// 1, so Key "abc" with StreamId 0 becomes "abc:#1".
        /// </summary>
        public static string SourcePassword(StreamDestination d) =>
            d.ShoutcastVersion == 2 && !d.Key.Contains(":#")
                ? $"{d.Key}:#{Math.Max(1, d.StreamId)}" : d.Key;
        public static string ContentType(StreamDestination d) => IsAac(d) ? "audio/aacp" : "audio/mpeg";
        public static bool IsAac(StreamDestination d) => string.Equals(d.AudioFormat, "AAC", StringComparison.OrdinalIgnoreCase);

        readonly TcpClient _client;
        readonly NetworkStream _stream;
        static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(6);

        ShoutcastSource(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
        }

        public static ShoutcastSource Connect(StreamDestination d)
        {
            // Two sockets, two roles — mixing them up is a common setup
            // mistake, so the source port is tried first, then the listening port.
            string host = d.Url.Trim();
            // Non-positive ports are dropped, and Distinct tries a port only once when the v2
            // source port equals the listening port; v1 on 8000 tries 8001, then 8000.
            var ports = new[] { SourcePort(d), d.Port }.Where(p => p > 0).Distinct().ToArray();
            TcpClient? client = null;
            ShoutcastException? portError = null;
            foreach (var port in ports)
            {
                // The 6 s receive timeout also bounds the login reply read, until it is cleared
                // once the headers are sent.
                var attempt = new TcpClient { NoDelay = true, SendTimeout = 10000, ReceiveTimeout = (int)ConnectTimeout.TotalMilliseconds };
                try
                {
                    // A false result means the 6 s ran out; the attempt is disposed at the end of
                    // the loop and the next port is tried.
                    if (attempt.ConnectAsync(host, port).Wait(ConnectTimeout)) { client = attempt; break; }
                    portError = new ShoutcastException($"No se pudo conectar a {host}:{port} (no responde)");
                }
                catch (AggregateException ex) when (ex.InnerException is SocketException socketExceptionForPort)
                {
                    portError = new ShoutcastException(socketExceptionForPort.SocketErrorCode == SocketError.HostNotFound
                        ? "No se encontró el servidor «" + host + "»" : $"No se pudo conectar a {host}:{port}");
                    // An unknown host fails the same way on every port, so the loop stops here,
                    // disposing the attempt itself because the break skips the dispose below.
                    if (socketExceptionForPort.SocketErrorCode == SocketError.HostNotFound) { attempt.Dispose(); break; }
                }
                attempt.Dispose();
            }
            // Only the last failure's message survives the loop.
            if (client is null)
                throw portError ?? new ShoutcastException("No se pudo conectar a " + host);
            // From here src owns the client, and each failure path disposes it before throwing.
            var src = new ShoutcastSource(client);
            try
            {
                var enc = HeaderEncoding(d);
                src.Send(enc.GetBytes(SourcePassword(d) + "\r\n"));
                // Null means the server closed the connection before sending a single byte.
                var answer = src.ReadLine();
                if (answer is null)
                    throw new ShoutcastException("El servidor cerró la conexión sin responder (¿versión o puerto equivocados?)");
                // These checks run before the OK test so that a rejected password gets its own
                // message, not the generic one.
                if (answer.Contains("invalid password", StringComparison.OrdinalIgnoreCase) ||
                    answer.Contains("bad password", StringComparison.OrdinalIgnoreCase))
                    throw new ShoutcastException("Clave incorrecta");
                if (!answer.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
                    throw new ShoutcastException("El servidor respondió «" + Clean(answer, 80) + "»");
                // Clean turns CR and LF into spaces, so no value can start a header line of its
                // own, and the blank line ends the header block; icy-br clamps 500 to 320.
                var headers = new StringBuilder()
                    .Append("content-type:").Append(ContentType(d)).Append("\r\n")
                    .Append("icy-name:").Append(Clean(d.Name, 120)).Append("\r\n")
                    .Append("icy-genre:").Append(Clean(d.Genre, 60)).Append("\r\n")
                    .Append("icy-url:").Append(Clean(d.Website, 200)).Append("\r\n")
                    .Append("icy-pub:").Append(d.Public ? "1" : "0").Append("\r\n")
                    .Append("icy-br:").Append(Math.Clamp(d.AudioKbps, 32, 320)).Append("\r\n")
                    .Append("\r\n");
                src.Send(enc.GetBytes(headers.ToString()));
                // Zero makes reads wait without limit once the login is done.
                client.ReceiveTimeout = 0; // the stream lives for hours
                return src;
            }
            catch (ShoutcastException)
            {
                src.Dispose();
                throw;
            }
            catch (Exception ex) when (ex is IOException or SocketException)
            {
                // Socket or stream failures during the login become a ShoutcastException that
                // names the host.
                src.Dispose();
                throw new ShoutcastException("Se cortó la conexión con " + host + " al presentarse");
            }
        }

        /// <summary>Audio bytes for the station — blocking; the caller's thread.</summary>
        public void Write(byte[] buffer, int count) => _stream.Write(buffer, 0, count);

        void Send(byte[] bytes) => _stream.Write(bytes, 0, bytes.Length);

        /// <summary>
        /// Bytes are cast straight to char, one per byte. The read stops after 512 chars, returning
        /// them without a line end, and on end of stream it returns the partial text, or null if
        /// nothing came.
        /// </summary>
        string? ReadLine()
        {
            var sb = new StringBuilder();
            while (sb.Length < 512)
            {
                int b = _stream.ReadByte();
                if (b < 0) return sb.Length > 0 ? sb.ToString() : null;
                if (b == '\n') return sb.ToString().TrimEnd('\r');
                sb.Append((char)b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Latin-1 only for v1 with MetadataLatin1 set; otherwise UTF-8 without a byte order mark,
        /// so no BOM is sent ahead of the password.
        /// </summary>
        static Encoding HeaderEncoding(StreamDestination d) =>
            d.ShoutcastVersion == 1 && d.MetadataLatin1 ? Encoding.Latin1 : new UTF8Encoding(false);

        static string Clean(string? text, int max)
        {
            // Null becomes empty; the result is trimmed and then cut to max chars.
            string s = (text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            return s.Length <= max ? s : s[..max];
        }

        public void Dispose()
        {
            // Each dispose has its own try, so a failure closing the stream still lets the client
            // be disposed.
            try { _stream.Dispose(); } catch { }
            try { _client.Dispose(); } catch { }
        }

        // ── title updates ───────────────────────────────────────────────────

        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>
        /// Sends the current title through admin.cgi's updinfo; failures are
        /// only logged. Legacy Shoutcast's Latin-1 setting is only a v1
        /// accommodation.
        /// </summary>
        public static async Task SendMetadataAsync(StreamDestination d, string song, LoggingService logger)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, MetadataUrl(d, song));
                request.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (compatible; ZenvaTec)");
                // Basic authentication as user "admin" is only added on v2 when an admin password
                // is set.
                if (d.ShoutcastVersion == 2 && d.AdminPassword.Length > 0)
                {
                    var bytes = Encoding.UTF8.GetBytes("admin:" + d.AdminPassword);
                    request.Headers.Authorization = new AuthenticationHeaderValue(
                        "Basic", Convert.ToBase64String(bytes));
                }
                using var answer = await Http.SendAsync(request);
                // A non-success status is logged with its code, plus a hint when a v2 server has
                // no admin password configured.
                if (!answer.IsSuccessStatusCode)
                    logger.Warn($"Shoutcast «{d.Name}»: no aceptó el título ({(int)answer.StatusCode}{(d.ShoutcastVersion == 2 && d.AdminPassword.Length == 0 ? "; prueba con la clave de administrador" : "")})");
            }
            catch (Exception ex)
            {
                // Any exception, including the shared client's 5 s timeout, is logged and not
                // rethrown.
                logger.Warn($"Shoutcast «{d.Name}»: no se pudo mandar el título ({ex.Message})");
            }
        }

        public static string MetadataUrl(StreamDestination d, string song)
        {
            bool latin = d.ShoutcastVersion == 1 && d.MetadataLatin1;
            // v2 prefers the admin password; v1, or v2 without one, uses the source key.
            string password = d.ShoutcastVersion == 2 && d.AdminPassword.Length > 0
                ? d.AdminPassword : d.Key;
            string sid = d.ShoutcastVersion == 2 ? $"sid={Math.Max(1,d.StreamId)}&" : "";
            return $"http://{d.Url.Trim()}:{d.Port}/admin.cgi?{sid}pass={Uri.EscapeDataString(password)}&mode=updinfo" +
                   $"&song={Escape(song, latin ? Encoding.Latin1 : Encoding.UTF8)}";
        }

        /// <summary>Unreserved-only percent encoding, by hand.</summary>
        static string Escape(string text, Encoding encoding)
        {
            var sb = new StringBuilder();
            foreach (byte b in encoding.GetBytes(text))
            {
                // Each byte is judged on its own, so "é" becomes %C3%A9 in UTF-8 but %E9 in
                // Latin-1, and a space becomes %20.
                if (b is (>= (byte)'0' and <= (byte)'9') or (>= (byte)'A' and <= (byte)'Z') or (>= (byte)'a' and <= (byte)'z')
                      or (byte)'-' or (byte)'_' or (byte)'.' or (byte)'~')
                    sb.Append((char)b);
                else
                    sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Its message is the text shown to the operator for a failed connect or login.
    /// </summary>
    public sealed class ShoutcastException : Exception
    {
        public ShoutcastException(string message) : base(message) { }
    }
}
