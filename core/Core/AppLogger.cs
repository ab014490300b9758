namespace CustomQuickChats.Core;

/// <summary>
/// Appends timestamped lines to the log file. Never throws.
/// </summary>
public sealed class AppLogger
{
    private readonly object _gate = new();

    public AppLogger(string logPath)
    {
        LogPath = logPath;
    }

    public string LogPath { get; }

    public void Info(string message) => Write("INFO", message);

    public void Error(string message, Exception? exception = null) =>
        Write("ERROR", exception is null ? message : message + Environment.NewLine + exception);

    private void Write(string level, string message)
    {
        try
        {
            lock (_gate)
            {
                var directory = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.AppendAllText(
                    LogPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never break the app.
        }
    }
}
