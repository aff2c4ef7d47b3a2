using ZenvaTec.Models;
using ZenvaTec.Services.Streaming;

namespace ZenvaTec.Tests;

public class StreamArgsTests
{
    [Fact]
    public void IcecastRelayTakesTheBusAudioToTheMountWithTheSourcePassword()
    {
        var d = new StreamDestination { Kind = "ICECAST", Name = "Radio \"Uno\"", Url = "http://127.0.0.1:8123/vivo", Key = "clave secreta", AudioKbps = 500 };
        string args = StreamArgs.Relay(d, 9100, "/tmp/hls");
        Assert.Contains("-i \"tcp://127.0.0.1:9100\"", args);
        Assert.Contains("-map 0:a -c:a libmp3lame -b:a 320k -ar 44100", args);
        Assert.Contains("-ice_name \"Radio Uno\"", args);
        Assert.EndsWith("-f mp3 \"icecast://source:clave%20secreta@127.0.0.1:8123/vivo\"", args);
        Assert.Null(StreamArgs.Problem(d));
        Assert.NotNull(StreamArgs.Problem(new StreamDestination { Kind = "ICECAST", Url = "http://127.0.0.1:8000/vivo" }));
        var inAddress = new StreamDestination { Kind = "ICECAST", Url = "http://dj:p%40ss@127.0.0.1/vivo" };
        Assert.Null(StreamArgs.Problem(inAddress));
        Assert.Equal("icecast://dj:p%40ss@127.0.0.1:8000/vivo", StreamArgs.IcecastUrl(inAddress));
    }

    [Fact]
    public void RtmpRelayCopiesToTheUrlWithTheKey()
    {
        var d = new StreamDestination { Kind = "RTMP", Url = "rtmp://127.0.0.1/live/", Key = " abc123 " };
        string args = StreamArgs.Relay(d, 9100, "/tmp/hls");
        Assert.Contains("-c copy ", args);
        Assert.EndsWith("-f flv \"rtmp://127.0.0.1/live/abc123\"", args);
        Assert.Equal("falta la clave de transmisión", StreamArgs.Problem(new StreamDestination { Kind = "RTMP", Url = "rtmp://127.0.0.1/live" }));
    }
}
