/*
 * Formats timestamped log lines and sends each one to an in-memory queue capped at maxLines, to an
 * optional LogBuffer, and to a daily file once ConfigureFileLogging has set a directory. The file
 * writer is reopened when the local date changes, and the oldest files beyond the configured count
 * are deleted. All file state is guarded by _fileLock, and file errors during writing and pruning
 * are swallowed. OnLog subscribers get each line after it has been stored.
 */
using System.Collections.Concurrent;
using System.Text;
using System.IO;

namespace ElneZo.SupportAssist.Core.Util;

public sealed class Logger : IDisposable
{
    /// <summary>
    /// Recent lines read by Snapshot, trimmed from the front in Write.
    /// </summary>
    private readonly ConcurrentQueue<string> _lines = new();
    private readonly int _maxLines;
    private readonly LogBuffer? _buffer;

    private readonly object _fileLock = new();
    private string? _logDir;
    private int _maxFiles = 10;
    private DateOnly? _currentDay;
    private StreamWriter? _writer;

    public event Action<string>? OnLog;

    public Logger(int maxLines = 2000, LogBuffer? buffer = null)
    {
        // Zero or negative maxLines falls back to 2000.
        _maxLines = maxLines <= 0 ? 2000 : maxLines;
        _buffer = buffer;
    }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string code, string message) => Write("WARN", $"{code}: {message}");

    public void Error(string code, Exception ex)
    {
        var line = $"{code}: {ex.GetType().Name}: {ex.Message}";
        Write("ERROR", line);
        Write("ERROR", $"stack: {ex}");
    }

    public void Error(Exception ex, string message)
    {
        var line = $"{message}: {ex.GetType().Name}: {ex.Message}";
        Write("ERROR", line);
        Write("ERROR", $"stack: {ex}");
    }

    public void Exception(string code, Exception ex) => Error(code, ex);

    public void ConfigureFileLogging(string? logDir, string? maxFiles)
    {
        var dir = (logDir ?? "").Trim();
        if (string.IsNullOrWhiteSpace(dir)) return;

        dir = Environment.ExpandEnvironmentVariables(dir);

        // An invalid or missing value keeps the default of 10 files.
        if (!int.TryParse(maxFiles, out var max)) max = 10;
        // Clamped so that at least one file is kept.
        max = max < 1 ? 1 : max;

        lock (_fileLock)
        {
            _logDir = dir;
            _maxFiles = max;
            Directory.CreateDirectory(dir);
            // CreateDirectory is outside any try here, so a bad path throws from this method.
            // Pruning runs at once, cutting files from earlier runs down to the new limit.
            PruneOldFiles_NoThrow();
        }
    }

    private void Write(string level, string message)
    {
        var ts = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        var line = $"[{ts}] {level} {message}";

        _lines.Enqueue(line);
        // Dequeues until the count is back at the cap; with concurrent writers the count can
        // briefly exceed it.
        while (_lines.Count > _maxLines && _lines.TryDequeue(out _))
        {
        }

        _buffer?.Append(line);
        WriteToFile_NoThrow(line);

        OnLog?.Invoke(line);
    }

    private void WriteToFile_NoThrow(string line)
    {
        try
        {
            lock (_fileLock)
            {
                if (string.IsNullOrWhiteSpace(_logDir)) return;

                Directory.CreateDirectory(_logDir);

                // The local date picks the file, so the first line written after midnight disposes
                // the old writer and opens the next day's supportassist-yyyyMMdd.log.
                var day = DateOnly.FromDateTime(DateTime.Now);
                var needsNewWriter =
                    _writer == null
                    || _currentDay == null
                    || _currentDay.Value != day;

                if (needsNewWriter)
                {
                    _writer?.Dispose();
                    _currentDay = day;

                    var name = $"supportassist-{day:yyyyMMdd}.log";
                    var path = Path.Combine(_logDir, name);

                    // FileShare.ReadWrite lets other processes open the log while it is being
                    // appended to, and AutoFlush pushes each line to the file stream as it is
                    // written.
                    var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    _writer = new StreamWriter(fs, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)) { AutoFlush = true };

                    PruneOldFiles_NoThrow();
                }

                _writer!.WriteLine(line);
            }
        }
        catch
        {
            // File logging must never break the app.
        }
    }

    private void PruneOldFiles_NoThrow()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_logDir)) return;

            var di = new DirectoryInfo(_logDir);
            var files = di
                .GetFiles("supportassist-*.log", SearchOption.TopDirectoryOnly)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToList();

            // Files are ranked newest first by last write time; with _maxFiles 10 and 13 matches,
            // indexes 10 to 12 (the three oldest) are deleted, and a failure on one file is
            // ignored.
            for (var i = _maxFiles; i < files.Count; i++)
            {
                try { files[i].Delete(); } catch { }
            }
        }
        catch
        {
        }
    }

    public IReadOnlyList<string> Snapshot() => _lines.ToArray();

    /// <summary>
    /// Closes the current file; a later Write reopens it because a null _writer forces a new one.
    /// </summary>
    public void Dispose()
    {
        lock (_fileLock)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
