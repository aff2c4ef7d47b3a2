/*
 * Formats timestamped log lines, raises an event for each one and, when enabled, appends it to a
 * UTF-8 file under a lock shared with Configure. The file size is checked only when a path is set,
 * at construction or in Configure, never on each write.
 */
using System.IO;
using System.Text;

namespace ZenvaTec.Services;

public class LoggingService
{
    private readonly object _lock = new();
    private string _logFile;
    private bool _fileLoggingEnabled = true;

    public event EventHandler<string>? LogWritten;

    public LoggingService()
    {
        _logFile = Path.Combine(App.AppDataPath, "oximix.log");
        RotateIfNeeded(_logFile);
    }

    public string CurrentLogPath => _logFile;

    public bool FileLoggingEnabled => _fileLoggingEnabled;

    public void Configure(string? logPath, bool enableFileLogging)
    {
        lock (_lock)
        {
            _fileLoggingEnabled = enableFileLogging;
            // A blank path falls back to the default file. Folder creation here is not guarded, so
            // its exceptions reach the caller.
            var path = string.IsNullOrWhiteSpace(logPath)
                ? Path.Combine(App.AppDataPath, "oximix.log")
                : logPath.Trim();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);
            _logFile = path;
            RotateIfNeeded(_logFile);
        }
    }

    public void Log(LogLevel level, string message)
    {
        // The level is padded to 7 characters so that messages line up, for example "[Info   ]".
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level,-7}] {message}";
        // Listeners are notified outside the lock and even when file logging is off.
        LogWritten?.Invoke(this, line);
        if (!_fileLoggingEnabled)
            return;
        try
        {
            lock (_lock)
            {
                File.AppendAllText(_logFile, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // A failing log write must not break the app.
        }
    }

    private static void RotateIfNeeded(string logFile)
    {
        try
        {
            var dir = Path.GetDirectoryName(logFile);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            if (!File.Exists(logFile))
                return;

            var info = new FileInfo(logFile);
            // Only files larger than 10 MiB (10,485,760 bytes) are rotated, and the single .old
            // copy is replaced each time.
            if (info.Length <= 10 * 1024 * 1024)
                return;

            var rotated = logFile + ".old";
            if (File.Exists(rotated))
                File.Delete(rotated);
            File.Move(logFile, rotated);
        }
        catch
        {
            // Rotation is best effort.
        }
    }

    public void Info(string message) => Log(LogLevel.Info, message);
    public void Warn(string message) => Log(LogLevel.Warning, message);
    public void Error(string message) => Log(LogLevel.Error, message);
    public void Error(string message, Exception ex)
    {
        // Only one level of inner exception is reported, and the stack trace, when present,
        // follows on its own line.
        var causa = ex.InnerException is { } inner ? $" (causa: {inner.GetType().Name}: {inner.Message})" : "";
        Log(LogLevel.Error, $"{message} :: {ex.GetType().Name}: {ex.Message}{causa}" +
                            (ex.StackTrace is { Length: > 0 } st ? "\n" + st : ""));
    }
    public void Debug(string message) => Log(LogLevel.Debug, message);
}
