using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using ZenvaTec.Models;
using ZenvaTec.Engine;

namespace ZenvaTec.Services.Streaming
{
    public static class StreamArgs
    {
        // ── the bus ─────────────────────────────────────────────────────────

        public static string BusOut(int ingestPort) =>
            $"tcp://127.0.0.1:{ingestPort}?tcp_nodelay=1";

        public static string BusIn(int outPort) => $"tcp://127.0.0.1:{outPort}";

        // ── leg 1: program → encoder → bus ──────────────────────────────────

        /// <summary>
        /// Program → bus. Video always leaves at the profile's format so it and
        /// every relay downstream see one stream; a size that differs from the
        /// engine's own gets a scale filter.
        /// </summary>
        public static string Encoder(StreamProfile p, VideoFormat target, VideoFormat engine, int busPort, string encoder)
        {
            // For example, engine 1920x1080 with target 1280x720 gives "-vf scale=1280:720 ".
            var scale = target.Width != engine.Width || target.Height != engine.Height ? $"-vf scale={target.Width}:{target.Height} " : "";
            // Keyframes every two seconds, whatever the fps.
            int gop = Math.Max(1, target.Fps) * 2;
            // At 30 fps the gop is 60 frames, and an fps of 0 still gives 2. keyint_min and
            // -sc_threshold 0 stop scene cuts from adding keyframes, so every GOP has that length.
            // dump_extra and resend_headers repeat the stream headers, so a relay that joins late
            // can still start decoding.
            return scale + VideoEncoders.Args(encoder, p.VideoKbps, true) +
                $" -bsf:v dump_extra=freq=keyframe -r {target.Fps} -g {gop} -keyint_min {gop} -sc_threshold 0 " +
                $"-c:a aac -b:a {p.AudioKbps}k -ar 48000 " +
                "-f mpegts -mpegts_flags +resend_headers \"" + BusOut(busPort) + "\"";
        }

        public static string AudioEncoder(StreamProfile p, int busPort) =>
            $"-c:a aac -b:a {p.AudioKbps}k -ar 48000 -f mpegts -mpegts_flags +resend_headers \"{BusOut(busPort)}\"";

        // ── leg 2: bus → destination ────────────────────────────────────────

        /// <summary>
        /// Bus → destination, copying the streams. Shoutcast is encoded to
        /// stdout instead, since FFmpeg has no Shoutcast source client.
        /// </summary>
        public static string Relay(StreamDestination d, int busPort, string hlsFolder, bool audioOnly = false)
        {
            // Shoutcast never copies from the bus. It always re-encodes in ShoutcastRelay.
            if (d.Kind == "SHOUTCAST")
                return ShoutcastRelay(d, busPort);
            // -progress pipe:1 writes the relay's progress to stdout. audioOnly keeps only the
            // audio in the copy; Icecast maps its audio itself, and a second map would give the
            // mp3 muxer two streams.
            var input = "-hide_banner -loglevel error -nostats -progress pipe:1 -i \"" + BusIn(busPort) + "\" " +
                   (audioOnly && d.Kind != "ICECAST" ? "-map 0:a " : "") + "-c copy ";
            // SRTL latency is in microseconds, so 200000 is 200 ms. Icecast maps audio only and
            // re-encodes it to MP3 at 44100 Hz, and quotes are stripped from the name to keep it a
            // single quoted argument. HLS uses 2 s segments to match the 2 s GOP, and 6 entries
            // keep about 12 s listed while older segments are deleted.
            var output = d.Kind switch
            {
                "SRT" => "-f mpegts \"" + d.Url + "\"",
                // The same SRT, as a listener.
                "SRTL" => $"-f mpegts \"srt://0.0.0.0:{d.Port}?mode=listener&latency=200000\"",
                "UDP" => "-f mpegts \"" + WithPacketSize(d.Url) + "\"",
                "ICECAST" => $"-map 0:a -c:a libmp3lame -b:a {Math.Clamp(d.AudioKbps, 32, 320)}k -ar 44100 " +
                              $"-content_type audio/mpeg -ice_name \"{d.Name.Replace("\"", "")}\" -f mp3 \"{IcecastUrl(d)}\"",
                "HLS" =>
                    $"-f hls -hls_time 2 -hls_list_size 6 -hls_flags delete_segments+omit_endlist " +
                    $"-hls_segment_filename \"{Path.Combine(hlsFolder, "seg%05d.ts")}\" \"{Path.Combine(hlsFolder, "index.m3u8")}\"",
                _ => "-f flv \"" + RtmpUrl(d) + "\""
            };
            return input + output;
        }

        /// <summary>The same relay, fed from a pipe the audio is handed down —
        /// the episode's own audio, which is in no file at all.</summary>
        public static string RadioRelay(StreamDestination d, StreamProfile p, string input, string hlsFolder)
        {
            string head = "-hide_banner -loglevel error -nostats -thread_queue_size 64 " + input + " -vn ";
            string ch = p.Mono ? "-ac 1 " : "-ac 2 ";
            // Any profile rate other than 48000 becomes 44100, so 32000 also gives 44100.
            int rate = p.SampleRate != 48000 ? 44100 : 48000;
            bool mp3 = p.AudioCodec == "MP3";
            int kbps = Math.Clamp(p.AudioKbps, 32, 320);
            switch (d.Kind)
            {
                case "SHOUTCAST":
                    // Shoutcast carries either its AAC variant or its MP3 one —
                    // FFmpeg has neither as a source client, so C# does that half and this is only the encoder.
                    {
                        bool aac = ShoutcastSource.IsAac(d);
                        int skbps = Math.Clamp(d.AudioKbps, 32, 320);
                        // The destination's own mono rides on top of the profile's:
                        // either one asking for mono makes the stream mono.
                        string sch = d.Mono || p.Mono ? "-ac 1 " : "-ac 2 ";
                        // Shoutcast takes its codec from the destination's AudioFormat, not from
                        // the profile. -id3v2_version 0 and -write_xing 0 keep the piped stream to
                        // bare MP3 frames, with no tag or header frame in front.
                        string shaping = aac
                            ? $"-c:a aac -b:a {skbps}k -cutoff 18000 -ar {rate} {sch}-f adts"
                            : $"-c:a libmp3lame -b:a {skbps}k -ar {rate} {sch}-id3v2_version 0 -write_xing 0 -f mp3";
                        return head + shaping + " pipe:1";
                    }
                case "ICECAST":
                    // Icecast follows the profile's codec but uses the destination's bitrate.
                    return "-progress pipe:1 " + head + AudioCodecArgs(mp3, Math.Clamp(d.AudioKbps, 32, 320)) +
                           $"-content_type {(mp3 ? "audio/mpeg" : "audio/aac")} -ice_name \"{d.Name.Replace("\"", "")}\" " +
                           $"-f {(mp3 ? "mp3" : "adts")} \"{IcecastUrl(d)}\"";
            }
            // MP3 is used only for the MPEG-TS kinds, so HLS and RTMP always get AAC even for an
            // MP3 profile. Radio HLS segments are 4 s long.
            string tail = "-progress pipe:1 " + head + AudioCodecArgs(mp3 && d.Kind is "SRT" or "SRTL" or "UDP", kbps) + d.Kind switch
            {
                "SRT" => "-f mpegts \"" + d.Url + "\"",
                "SRTL" => $"-f mpegts \"srt://0.0.0.0:{d.Port}?mode=listener&latency=200000\"",
                "UDP" => "-f mpegts \"" + WithPacketSize(d.Url) + "\"",
                "HLS" => "-f hls -hls_time 4 -hls_list_size 6 -hls_flags delete_segments+omit_endlist " +
                    $"-hls_segment_filename \"{Path.Combine(hlsFolder, "seg%05d.ts")}\" \"{Path.Combine(hlsFolder, "index.m3u8")}\"",
                _ => "-f flv \"" + RtmpUrl(d) + "\""
            };
            return tail;

            string AudioCodecArgs(bool useMp3, int kbps) => useMp3
                ? $"-c:a libmp3lame -b:a {kbps}k -ar {rate} {ch}"
                : $"-c:a aac -b:a {kbps}k -cutoff 18000 -ar {rate} {ch}";
        }

        public static string ShoutcastRelay(StreamDestination d, int busPort)
        {
            // The destination's settings alone decide the format here: 44100 Hz always, and mono
            // only when the destination asks for it. -analyzeduration 1000000 is 1 s.
            int kbps = Math.Clamp(d.AudioKbps, 32, 320);
            string ch = d.Mono ? "-ac 1 " : "-ac 2 ";
            string shaping = ShoutcastSource.IsAac(d)
                ? $"-c:a aac -b:a {kbps}k -ar 44100 {ch}-f adts"
                : $"-c:a libmp3lame -b:a {kbps}k -ar 44100 {ch}-id3v2_version 0 -write_xing 0 -f mp3";
            return "-hide_banner -loglevel error -nostats -analyzeduration 1000000 -i \"" +
                   BusIn(busPort) + $"\" -map 0:a -vn {shaping} pipe:1";
        }

        /// <summary>
        /// The address for FFmpeg's Icecast output. An icecast:// address is used
        /// as typed, with <c>source:</c> and the percent-encoded key inserted only
        /// when it carries no credentials; an http(s) address keeps its user
        /// (or <c>source</c>), its password when the key is empty, its port (or 8000)
        /// and its mount point.
        /// </summary>
        public static string IcecastUrl(StreamDestination d)
        {
            string u = d.Url.Trim();
            if (u.StartsWith("icecast://", StringComparison.OrdinalIgnoreCase))
                return u.Contains('@') ? u
                    : d.Key.Length > 0 ? u.Insert(10, "source:" + Uri.EscapeDataString(d.Key) + "@") : u;
            var p = new Uri(u);
            string[] info = p.UserInfo.Split(':', 2);
            string user = p.UserInfo.Length > 0 ? info[0] : "source";
            string password = d.Key.Length > 0 || info.Length < 2 ? Uri.EscapeDataString(d.Key) : info[1];
            int port = p.IsDefaultPort ? 8000 : p.Port;
            return $"icecast://{user}:{password}@{p.Host}:{port}{p.AbsolutePath}";
        }

        public static string RtmpUrl(StreamDestination d) =>
            string.IsNullOrWhiteSpace(d.Key) ? d.Url.Trim() : d.Url.Trim().TrimEnd('/') + "/" + d.Key.Trim();

        /// <summary>
        /// 1316 is seven 188-byte MPEG-TS packets. A pkt_size already in the URL is kept.
        /// </summary>
        static string WithPacketSize(string url) =>
            url.Contains("pkt_size", StringComparison.OrdinalIgnoreCase)
                ? url : url + (url.Contains('?') ? "&" : "?") + "pkt_size=1316";

        /// <summary>What is wrong with a destination, in words for the operator, or null.</summary>
        public static string? Problem(StreamDestination d)
        {
            return d.Kind switch
            {
                "RTMP" when !d.Url.StartsWith("rtmp", StringComparison.OrdinalIgnoreCase)
                    => "la URL debe empezar con rtmp:// o rtmps://",
                "RTMP" when string.IsNullOrWhiteSpace(d.Key) &&
                    d.Url.Count(c => c == '/') < 4
                    => "falta la clave de transmisión",
                "SRT" when !d.Url.StartsWith("srt://", StringComparison.OrdinalIgnoreCase)
                    => "la URL debe empezar con srt://",
                "UDP" when !d.Url.StartsWith("udp://", StringComparison.OrdinalIgnoreCase)
                    => "la URL debe empezar con udp://",
                "SRTL" or "HLS" when d.Port is < 1024 or > 65535
                    => "el puerto debe estar entre 1024 y 65535",
                "ICECAST" when !IsIcecastUrl(d.Url)
                    => "la dirección debe ser como http://servidor:8000/radio (con el punto de montaje al final)",
                "ICECAST" when string.IsNullOrWhiteSpace(d.Key) && !d.Url.Contains('@')
                    => "falta la contraseña de la fuente",
                "SHOUTCAST" => ShoutcastProblem(d),
                _ => null
            };
        }

        static string? ShoutcastProblem(StreamDestination d)
        {
            // Host and port are two settings because that is how Shoutcast's own
            // tools think — «stream.example.com:8000» typed here is not a host name.
            if (Uri.CheckHostName(d.Url.Trim()) == UriHostNameType.Unknown)
                return "falta el servidor: solo el nombre o la IP (por ejemplo radio.miproveedor.com), sin http:// ni puerto";
            int listenPort = d.Port;
            // The limit is 65534 so that the default source port, port + 1, still fits.
            if (listenPort is < 1 or > 65534)
                return "el puerto debe ser un número entre 1 y 65534 (el que te dio el proveedor, por ejemplo 8000)";
            if ((d.ShoutcastVersion == 2 && d.SourcePort is < 0 or > 65535))
                return "el puerto de la fuente debe estar entre 1 y 65535 (o vacío: el puerto + 1)";
            if (string.IsNullOrWhiteSpace(d.Key))
                return "falta la contraseña de la fuente";
            if (d.ShoutcastVersion == 2 && d.StreamId < 1)
                return "el ID del stream debe ser 1 o más (1 si el servidor tiene uno solo)";
            if (d.AudioKbps is < 32 or > 320)
                return "la calidad debe estar entre 32 y 320 kbps";
            return null;
        }

        static bool IsIcecastUrl(string url)
        {
            var ok = Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri);
            // The path must be longer than "/", because it is the mount point.
            return ok && (uri!.Scheme is "http" or "https" or "icecast") && uri.AbsolutePath.Length > 1;
        }

        public static string DisplayAddress(StreamDestination d, string profileSlug) => d.Kind switch
        {
            "SRTL" => $"srt://{LanAddress()}:{d.Port}",
            "HLS" => $"http://{LanAddress()}:{d.Port}/{profileSlug}/index.m3u8",
            "NDI" => Environment.MachineName.ToUpperInvariant() + " (" + NdiName(d) + ")",
            "RTMP" when d.Key.Length > 0 => d.Url.TrimEnd('/') + "/" + Mask(d.Key),
            "SHOUTCAST" when d.ShoutcastVersion == 2 =>
                $"http://{d.Url.Trim()}:{d.Port}/stream/{Math.Max(1, d.StreamId)}/",
            "SHOUTCAST" => $"http://{d.Url.Trim()}:{d.Port}/;",
            _ => d.Url
        };

        public static string NdiName(StreamDestination d) =>
            string.IsNullOrWhiteSpace(d.NdiName) ? "ZENVATEC (Programa)" : d.NdiName.Trim();

        /// <summary>
        /// For example, "abcdef" shows as "abcd••••••••", and a key of four characters or fewer
        /// shows only "••••".
        /// </summary>
        static string Mask(string key) => key.Length > 4 ? key[..4] + new string('•', 8) : "••••";

        /// <summary>Best-effort LAN address for display. Never throws.</summary>
        public static string LanAddress()
        {
            try
            {
                // Only interfaces with a gateway and IPv4 addresses count. No match, or any error,
                // gives 127.0.0.1.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                                n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Where(n => n.GetIPProperties().GatewayAddresses.Count > 0)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                    ?.ToString() ?? "127.0.0.1";
            }
            catch { return "127.0.0.1"; }
        }
    }
}
