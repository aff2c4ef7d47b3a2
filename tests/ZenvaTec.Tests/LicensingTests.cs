/*
 * Covers the licensing services against loopback peers. LicenseService must refuse answers that
 * are unsigned, signed with an unknown key or badly signed, and fall back to the free edition. The
 * tests also cover the Ed25519 verifier, CanonicalJson, and ErrorReporter's scrubbed reports.
 * ServiceTestKit supplies the shared pieces: a logger, a free TCP port, hex-to-base64url
 * conversion, a polling wait, and Http, an HttpListener server that records each request's path
 * and body and answers with JSON from a callback.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenvaTec.Services;
using ZenvaTec.Services.Licensing;

namespace ZenvaTec.Tests;

public class LicensingTests
{
    [Fact]
    public async Task AnAnswerWithoutSignatureOrWithAnUnknownKeyIsRefused()
    {
        // Two bad cases run in turn with a fresh folder and server each: no signature at all, and
        // a signature naming a key id the service does not accept.
        foreach (var signature in new JsonObject?[] { null, new() { ["kid"] = "zenvatec-v9", ["value"] = "AAAA" } })
        {
            var dir = Directory.CreateTempSubdirectory("lic").FullName;
            using var server = new ServiceTestKit.Http(body =>
            {
                // The answer echoes the request_id from the client's body, so only the signature
                // makes it unacceptable.
                var answer = new JsonObject
                {
                    ["ok"] = true, ["edition"] = "pro", ["status"] = "active",
                    ["request_id"] = JsonNode.Parse(body)!["request_id"]!.GetValue<string>(),
                    ["entitlements"] = new JsonObject { ["max_stream_profiles"] = 0 },
                };
                // A JsonNode can have only one parent, so the shared signature object is cloned
                // for each answer built.
                if (signature is not null) answer["signature"] = signature.DeepClone();
                return answer.ToJsonString();
            });
            var license = new LicenseService(server.Url, dir, "1.0.0", ServiceTestKit.Logger());

            // HelloAsync reports the refusal as its returned text instead of throwing.
            Assert.Equal("La respuesta del servidor de licencias no es auténtica.", await license.HelloAsync());
            // Exactly one request was made, to the hello path.
            Assert.Equal("/api/v1/zenvatec/hello", server.Paths.Single());
            // The service stays on free, whose cap is one stream profile.
            Assert.Equal(("free", false, 1), (license.Edition, license.IsPro, license.Entitlements.MaxStreamProfiles));
            // A refused answer is not cached to licencia.json in the given folder.
            Assert.False(File.Exists(Path.Combine(dir, "licencia.json")));
        }
    }

    [Fact]
    public void ACachedVerdictWhoseSignatureFailsIsIgnored()
    {
        var dir = Directory.CreateTempSubdirectory("lic").FullName;
        var forged = new JsonObject
        {
            ["edition"] = "pro", ["status"] = "active",
            ["entitlements"] = new JsonObject { ["max_stream_profiles"] = 0 },
            ["signature"] = new JsonObject { ["kid"] = "zenvatec-test", ["value"] = Convert.ToBase64String(new byte[64]).TrimEnd('=') },
        };
        // The cache file stores the verdict as a JSON string under response, next to a current
        // last_seen.
        File.WriteAllText(Path.Combine(dir, "licencia.json"),
            new JsonObject { ["response"] = forged.ToJsonString(), ["last_seen"] = DateTime.UtcNow }.ToJsonString());
        // Nothing listens on the URL's port; this test only calls LoadCached.
        var license = new LicenseService($"http://127.0.0.1:{ServiceTestKit.FreePort()}", dir, "1.0.0", ServiceTestKit.Logger());

        license.LoadCached();

        // The cached pro verdict is ignored and the edition stays free with its one-profile cap.
        Assert.Equal(("free", false, 1), (license.Edition, license.IsPro, license.Entitlements.MaxStreamProfiles));
    }

    [Fact]
    public void Ed25519AcceptsTheRfc8032VectorAndRejectsItWithOneBitChanged()
    {
        // RFC 8032 §7.1, TEST 2.
        var key = Ed25519.FromBase64Url(ServiceTestKit.Base64Url("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c"));
        var signature = Ed25519.FromBase64Url(ServiceTestKit.Base64Url(
            "92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00"));

        // Verify takes the key, the message bytes and the signature. The message 0x73 differs from
        // 0x72 in one bit and must fail.
        Assert.True(Ed25519.Verify(key, [0x72], signature));
        Assert.False(Ed25519.Verify(key, [0x73], signature));
    }

    [Fact]
    public void CanonicalJsonIgnoresKeyOrderAndWhitespaceAndLeavesTheSignatureOut()
    {
        using var a = JsonDocument.Parse("""{"b":1,"a":{"y":[1,"x"],"x":"é\n\"q\""},"signature":{"kid":"k"}}""");
        using var b = JsonDocument.Parse("""
            {
              "signature": { "kid": "k" },
              "a": { "x": "\u00e9\n\"q\"", "y": [ 1, "x" ] },
              "b": 1
            }
            """);

        // Encode leaves out the named signature key, sorts keys and drops whitespace, so both
        // differently written documents give the same text.
        var text = CanonicalJson.Encode(a.RootElement, "signature");
        Assert.Equal(text, CanonicalJson.Encode(b.RootElement, "signature"));
        Assert.Equal("""{"a":{"x":"é\n\"q\"","y":[1,"x"]},"b":1}""", text);
    }

    [Fact]
    public async Task ErrorReporterSendsTheQueuedGroupScrubbed()
    {
        var log = ServiceTestKit.Logger();
        using var server = new ServiceTestKit.Http(_ => """{"ok":true}""");
        var community = new CommunityService(() => server.Url, "1.0.0", log);
        using var reporter = new ErrorReporter(log, community, () => true);

        // The same line logged twice should reach the reporter as one group with a count of 2.
        log.Error("Streaming «Canal»: se cortó en rtmp://a.rtmp.youtube.com/live2/abcd-SECRET-1234 password=hunter2");
        log.Error("Streaming «Canal»: se cortó en rtmp://a.rtmp.youtube.com/live2/abcd-SECRET-1234 password=hunter2");
        await reporter.SendAsync();

        Assert.Equal("/api/v1/comunidad/report", server.Paths.Single());
        var item = JsonNode.Parse(server.Bodies.Single())!["items"]![0]!;
        Assert.Equal(("stream", 2), (item["kind"]!.GetValue<string>(), item["count"]!.GetValue<int>()));
        // The channel name between «» becomes an ellipsis, and both the stream key in the URL path
        // and the password value become ****.
        Assert.Equal("Streaming «…»: se cortó en rtmp://a.rtmp.youtube.com/live2/**** password=****", item["message"]!.GetValue<string>());
        // After a successful send the queue is empty.
        Assert.Equal(0, reporter.PendingCount);
    }
}

/// <summary>What these tests share: a logger, free ports and small loopback peers.</summary>
internal static class ServiceTestKit
{
    /// <summary>The real LoggingService, writing under App.AppDataPath (a temporary folder, see AppDataFolder).</summary>
    public static LoggingService Logger() => new();

    public static int FreePort()
    {
        // Port 0 lets the operating system pick a free port. The listener is stopped at once so
        // the caller can bind that number.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Standard base64 with the padding removed and + and / swapped for - and _, the URL-safe form
    /// that Ed25519.FromBase64Url is given in these tests.
    /// </summary>
    public static string Base64Url(string hex) =>
        Convert.ToBase64String(Convert.FromHexString(hex)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The request line and headers, up to the blank line.</summary>
    public static string ReadHead(Stream stream)
    {
        var head = new StringBuilder();
        // Reading one byte at a time consumes nothing past the blank line. End of stream stops
        // early and returns whatever head was read.
        while (!head.ToString().EndsWith("\r\n\r\n"))
        {
            int b = stream.ReadByte();
            if (b < 0) break;
            head.Append((char)b);
        }
        return head.ToString();
    }

    public static async Task Until(Func<bool> condition, TimeSpan limit)
    {
        var end = DateTime.UtcNow + limit;
        while (!condition())
        {
            // Checks every 100 ms and fails with "timed out" once the limit has passed.
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(100);
        }
    }

    /// <summary>A JSON server on 127.0.0.1 that records each path and body and answers.</summary>
    public sealed class Http : IDisposable
    {
        private readonly HttpListener _listener = new();
        public List<string> Paths { get; } = [];
        public List<string> Bodies { get; } = [];
        public string Url { get; }

        public Http(Func<string, string> answer)
        {
            Url = $"http://127.0.0.1:{FreePort()}";
            // HttpListener prefixes must end with a slash; this one accepts every path on the
            // port.
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // The accept loop runs in the background until Dispose closes the listener;
            // GetContextAsync then throws and the loop returns.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch { return; }
                    var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                    // Paths and Bodies are appended together under one lock, so the same index
                    // refers to the same request in both.
                    lock (Paths) { Paths.Add(context.Request.Url!.AbsolutePath); Bodies.Add(body); }
                    var bytes = Encoding.UTF8.GetBytes(answer(body));
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
