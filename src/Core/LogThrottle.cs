namespace Mitevex.Kafka.Infrastructure.Core;

/// <summary>
/// Ограничивает частоту повторяющихся записей в лог по ключу.
/// </summary>
internal sealed class LogThrottle
{
    private readonly TimeSpan _interval;
    /// <summary>
    /// Keys are never removed, so every distinct key stays for the lifetime of the instance.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new();
    private readonly object _lock = new();

    public LogThrottle(TimeSpan interval)
    {
        _interval = interval;
    }

    /// <summary>
    /// Возвращает true, если запись по ключу можно писать в лог; в <paramref name="suppressed"/>
    /// отдаётся число записей, подавленных с прошлого раза.
    /// </summary>
    public bool ShouldLog(string key, out int suppressed)
    {
        // Taken before the lock, so waiting on the lock does not shift the time used for the
        // interval check.
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            // The first occurrence of a key is always logged.
            if (!_entries.TryGetValue(key, out var entry))
            {
                _entries[key] = new Entry(now, 0);
                suppressed = 0;
                return true;
            }

            // Inside the interval the call is counted and dropped; the window is measured from the
            // last logged write, not the last call.
            if (now - entry.LastLoggedAt < _interval)
            {
                _entries[key] = entry with { Suppressed = entry.Suppressed + 1 };
                suppressed = 0;
                return false;
            }

            // The count reported is the number dropped since the previous logged write, then reset
            // to zero.
            suppressed = entry.Suppressed;
            _entries[key] = new Entry(now, 0);
            return true;
        }
    }

    private readonly record struct Entry(DateTime LastLoggedAt, int Suppressed);
}
