/*
 * Appends timestamped, leveled lines to a log file named for the current day, and prunes old
 * files. A single lock serializes the append and the cleanup, and cleanup runs at most once every
 * twelve hours per instance. Any failure, whether in writing or in deleting, is swallowed.
 */
using System.IO;
using System.Text;

namespace CalendarApp.Services;

/// <summary>
/// トラブルシュート用のログ出力（%AppData%\CalendarApp\logs に日付ローテートで保存）。
/// </summary>
public class LogService
{
    private readonly string _logDir;
    private readonly int _retentionDays;
    private readonly IClock _clock;
    private readonly object _gate = new();
    private DateTime _lastCleanup = DateTime.MinValue;

    public LogService(string? logDirectory = null, int retentionDays = 14, IClock? clock = null)
    {
        _logDir = logDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CalendarApp", "logs");
        _retentionDays = retentionDays;
        _clock = clock ?? new SystemClock();
    }

    /// <summary>
    /// The name follows the clock's current date, so writes after midnight go to a new file.
    /// </summary>
    public string CurrentLogFile => Path.Combine(_logDir, $"app-{_clock.Now:yyyyMMdd}.log");

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    /// <summary>
    /// When present, the exception's ToString output is put on the next line, which includes its
    /// stack trace.
    /// </summary>
    public void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex == null ? message : $"{message}{Environment.NewLine}{ex}");

    private void Write(string level, string message)
    {
        var line = $"{_clock.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
        try
        {
            lock (_gate)
            {
                // CreateDirectory is called on each write and does nothing when the folder already
                // exists.
                Directory.CreateDirectory(_logDir);
                File.AppendAllText(CurrentLogFile, line, Encoding.UTF8);
                CleanupIfNeeded();
            }
        }
        catch
        {
            // ログ出力自体の失敗でアプリを落とさない
        }
    }

    private void CleanupIfNeeded()
    {
        // The first write always runs cleanup because _lastCleanup starts at MinValue.
        if ((_clock.Now - _lastCleanup).TotalHours < 12)
        {
            return;
        }
        _lastCleanup = _clock.Now;
        try
        {
            var threshold = _clock.Now.AddDays(-_retentionDays);
            foreach (var file in Directory.EnumerateFiles(_logDir, "app-*.log"))
            {
                // Age is judged by the file's last write time, not by the date in its name.
                if (File.GetLastWriteTime(file) < threshold)
                {
                    File.Delete(file);
                }
            }
        }
        catch
        {
        }
    }
}
