/*
 * Keeps a bounded in-memory list of recent log lines under a lock and raises OnLine for each
 * appended line, so it can be copied as a list or exported as text.
 */
using System.Text;

namespace ElneZo.SupportAssist.Core.Util;

public sealed class LogBuffer
{
    private readonly object _lock = new();
    private readonly List<string> _lines = new();
    private readonly int _maxLines;

    public event Action<string>? OnLine;

    public LogBuffer(int maxLines = 2500)
    {
        // The capacity is at least 200, so trimming 200 lines at once can never empty a full
        // buffer.
        _maxLines = maxLines < 200 ? 200 : maxLines;
    }

    public void Append(string line)
    {
        if (line is null) return;

        lock (_lock)
        {
            _lines.Add(line);
            // Trimming drops the oldest 200 lines in one step rather than one per append; with the
            // default 2500, the list grows to 2501 and falls back to 2301.
            if (_lines.Count > _maxLines)
            {
                var removeCount = Math.Min(200, _lines.Count);
                _lines.RemoveRange(0, removeCount);
            }
        }

        // Raised after the lock is released, so handlers run without holding it.
        OnLine?.Invoke(line);
    }

    public IReadOnlyList<string> Snapshot()
    {
        lock (_lock)
        {
            return _lines.ToArray();
        }
    }

    public string ExportText()
    {
        lock (_lock)
        {
            var sb = new StringBuilder(capacity: _lines.Count * 80);
            foreach (var l in _lines) sb.AppendLine(l);
            return sb.ToString();
        }
    }
}
