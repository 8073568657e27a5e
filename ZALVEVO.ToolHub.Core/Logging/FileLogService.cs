using System.Globalization;
using ZALVEVO.ToolHub.Core.App;

namespace ZALVEVO.ToolHub.Core.Logging;

/// <summary>
/// Appends one timestamped line per message to a file per day under the log directory.
/// </summary>
public sealed class FileLogService : ILogService
{
    private readonly object writeLock = new();
    private readonly string logDirectory;

    public FileLogService(IAppPaths appPaths)
    {
        logDirectory = appPaths.LogDirectory;
    }

    public void Info(string message) => Write("INFO", message);

    public void Warning(string message) => Write("WARN", message);

    public void Error(string message) => Write("ERROR", message);

    private void Write(string level, string message)
    {
        var now = DateTimeOffset.Now;
        var line = $"{now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture)} [{level}] {message}{Environment.NewLine}";
        var filePath = Path.Combine(logDirectory, $"toolhub-{now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.log");

        // Logging must never take the caller down, so a failed write is dropped.
        lock (writeLock)
        {
            try
            {
                Directory.CreateDirectory(logDirectory);
                File.AppendAllText(filePath, line);
            }
            catch
            {
            }
        }
    }
}
