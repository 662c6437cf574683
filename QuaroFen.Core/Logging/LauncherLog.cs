namespace QuaroFen.Core.Logging;

/// <summary>
/// Appends time-stamped lines to launcher.log in one folder. Writes from several threads are
/// serialised, and a failed write is dropped so logging never breaks a job.
/// </summary>
public sealed class LauncherLog
{
    // One lock for every instance, since a new log for the same folder can be made while an old
    // one is still in use.
    private static readonly object Gate = new();
    private readonly string _path;

    public LauncherLog(string folder)
    {
        _path = Path.Combine(folder, "launcher.log");
    }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message) => Write("ERROR", message);

    public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

    private void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, line);
            }
        }
        catch
        {
        }
    }
}
