using ZenvaTec.Services;

namespace ZenvaTec.Tests;

/// <summary>"Enviar log": the bundle built from the session log as LoggingService writes it.</summary>
public sealed class SupportLogTests
{
    [Fact]
    public void TheBundleKeepsTheLast2000LinesHidesKeysPasswordsAndMails_AndCountsTheErrors()
    {
        var log = new LoggingService();
        log.Configure(Path.Combine(Directory.CreateTempSubdirectory("zenvatec-log").FullName, "sesion.log"), true);
        log.Info("línea vieja que no entra");
        for (int i = 0; i < SupportBundle.MaxLines - 3; i++) log.Info("pista " + i);
        log.Info("Transmitiendo a rtmp://a.rtmp.youtube.com/live2/abcd-1234-secreta");
        log.Warn("Servidor https://yo:miclave@servidor.local/api con password=hunter2");
        log.Error("Falló el envío a radio@ejemplo.com");

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var bundle = SupportBundle.Build("Carpeta: " + Path.Combine(home, "Musica"), log.CurrentLogPath);

        Assert.Equal(SupportBundle.MaxLines, bundle.LogLines);
        Assert.DoesNotContain("línea vieja", bundle.LogTail);
        Assert.Contains("rtmp://a.rtmp.youtube.com/live2/****", bundle.LogTail);
        foreach (var secret in new[] { "abcd-1234", "miclave", "hunter2", "radio@ejemplo.com" })
            Assert.DoesNotContain(secret, bundle.LogTail);
        Assert.Equal("Carpeta: " + Path.Combine("%USER%", "Musica"), bundle.Summary);
        Assert.Contains("****@****", Assert.Single(bundle.Errors));
    }
}
