using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using ZenvaTec.Models;
using ZenvaTec.Services;
using ZenvaTec.Services.Streaming;

namespace ZenvaTec.Tests;

public class StreamingRelayTests
{
    [Fact]
    public async Task IcecastRelayPushesTheBusAudioToTheMountWithTheSourceAccount()
    {
        var log = ServiceTestKit.Logger();
        var profile = new StreamProfile { Type = "Radio", AudioOnly = true, AudioKbps = 64 };
        using var bus = new StreamBus(_ => { });
        // The profile's own audio encoder feeds the bus, from a test tone instead of the engine.
        using var encoder = Process.Start(new ProcessStartInfo("ffmpeg",
            "-hide_banner -loglevel error -re -f lavfi -i sine=frequency=440 " + StreamArgs.AudioEncoder(profile, bus.IngestPort))
            { UseShellExecute = false, RedirectStandardInput = true })!;
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        int port = ((IPEndPoint)server.LocalEndpoint).Port;
        var d = new StreamDestination { Kind = "ICECAST", Name = "Radio", Url = $"http://127.0.0.1:{port}/radio", Key = "p@ss word", AudioKbps = 64 };
        var relay = new DestinationRelay(d, "ffmpeg", bus.OutPort, Path.GetTempPath(), log, isRadio: true);
        try
        {
            relay.Start();
            using var client = await server.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(20));
            var stream = client.GetStream();
            var head = ServiceTestKit.ReadHead(stream);
            Assert.StartsWith("PUT /radio HTTP/1.1", head);
            Assert.Contains("Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("source:p@ss word")), head);
            Assert.Contains("Content-Type: audio/mpeg", head);
            var answer = head.Contains("Expect: 100-continue") ? "HTTP/1.1 100 Continue\r\n\r\n" : "HTTP/1.1 200 OK\r\n\r\n";
            stream.Write(Encoding.ASCII.GetBytes(answer));

            // MP3 arrives: frame sync 0xFFE in the first 4 KB.
            var body = new byte[4096];
            int got = 0;
            while (got < body.Length)
            {
                int n = await stream.ReadAsync(body.AsMemory(got)).AsTask().WaitAsync(TimeSpan.FromSeconds(20));
                Assert.True(n > 0, "the relay closed the stream");
                got += n;
            }
            Assert.Contains(Enumerable.Range(0, got - 1), i => body[i] == 0xFF && (body[i + 1] & 0xE0) == 0xE0);
            await ServiceTestKit.Until(() => relay.State == RelayState.Live, TimeSpan.FromSeconds(10));
            Assert.NotNull(relay.LiveSince);
        }
        finally
        {
            relay.Stop();
            try { encoder.Kill(); } catch { }
            server.Stop();
        }
        Assert.Equal(RelayState.Off, relay.State);
    }

    [Fact]
    public async Task HlsServerServesThePlaylistAndSegmentsOfTheFolderOnly()
    {
        var root = Directory.CreateTempSubdirectory("hls").FullName;
        Directory.CreateDirectory(Path.Combine(root, "canal-1"));
        File.WriteAllText(Path.Combine(root, "canal-1", "index.m3u8"), "#EXTM3U\n#EXTINF:2.0,\nseg00001.ts\n");
        File.WriteAllBytes(Path.Combine(root, "canal-1", "seg00001.ts"), [0x47, 1, 2, 3]);
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(root)!, "fuera.txt"), "no");
        int port = ServiceTestKit.FreePort();
        using var server = new HlsServer(port, root, ServiceTestKit.Logger());
        server.Start();
        using var http = new HttpClient();
        var url = $"http://127.0.0.1:{port}/canal-1/";

        var playlist = await http.GetAsync(url + "index.m3u8");
        Assert.Equal(HttpStatusCode.OK, playlist.StatusCode);
        Assert.Equal("application/vnd.apple.mpegurl", playlist.Content.Headers.ContentType?.MediaType);
        Assert.StartsWith("#EXTM3U", await playlist.Content.ReadAsStringAsync());
        Assert.Equal([0x47, 1, 2, 3], await http.GetByteArrayAsync(url + "seg00001.ts"));

        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(url + "seg00002.ts")).StatusCode);
        // Raw, since HttpClient would fold the dots away.
        using var raw = new TcpClient("127.0.0.1", port);
        raw.GetStream().Write(Encoding.ASCII.GetBytes("GET /canal-1/../../fuera.txt HTTP/1.1\r\nHost: x\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 404", ServiceTestKit.ReadHead(raw.GetStream()));
    }

    [Fact]
    public async Task IcecastTitleGoesToTheMountEscapedWithTheSourceAccount()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        int port = ((IPEndPoint)server.LocalEndpoint).Port;
        var d = new StreamDestination { Kind = "ICECAST", Name = "Radio", Url = $"http://127.0.0.1:{port}/radio", Key = "clave" };
        const string song = "Ñandú & Cía / 100% ?=#";
        var sending = IcecastMetadata.SendAsync(d, song, ServiceTestKit.Logger());
        string head;
        using (var client = await server.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10)))
        {
            var stream = client.GetStream();
            head = ServiceTestKit.ReadHead(stream);
            stream.Write(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 0\r\n\r\n"));
        }
        await sending.WaitAsync(TimeSpan.FromSeconds(10));
        server.Stop();

        var target = head.Split(' ')[1];
        Assert.StartsWith("/admin/metadata?", target);
        var query = HttpUtility.ParseQueryString(target.Split('?', 2)[1]);
        Assert.Equal("updinfo", query["mode"]);
        Assert.Equal("/radio", query["mount"]);
        Assert.Equal(song, query["song"]);
        Assert.Contains("Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("source:clave")), head);
    }
}
