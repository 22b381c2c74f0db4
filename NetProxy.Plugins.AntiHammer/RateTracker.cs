using System.Collections.Concurrent;

namespace NetProxy.Plugins.AntiHammer;

/// <summary>
/// How much has been asked of us, in sliding windows, per key.
/// </summary>
/// <remarks>
/// The span is given with each hit. Each key remembers when each request came, and
/// what falls out of the span is dropped.
/// <para>
/// The count is what was asked within the window, not an average over it.
/// </para>
/// </remarks>
internal sealed class RateTracker
{
    private TimeProvider _clock;
    /// <summary>The most times one window keeps.</summary>
    private const int MaxHits = 10000;
    private readonly ConcurrentDictionary<string, Window> _windows = new();

    private sealed class Window
    {
        public long Last;
        public readonly Queue<long> Hits = new();
    }

    public RateTracker(TimeProvider clock) => _clock = clock;

    public int KeyCount => _windows.Count;

    /// <summary>Notes one hit and answers how many fall within <paramref name="span"/>.</summary>
    public int Hit(string key, TimeSpan span)
    {
        long now = _clock.GetUtcNow().UtcTicks;
        var window = _windows.GetOrAdd(key, _ => new Window());
        lock (window)
        {
            long start = now - span.Ticks;
            while (window.Hits.Count > 0 && window.Hits.Peek() <= start) window.Hits.Dequeue();
            window.Hits.Enqueue(now);
            while (window.Hits.Count > MaxHits) window.Hits.Dequeue();
            // Only Purge reads this. It is set on every hit, whatever the span.
            window.Last = now;
            return window.Hits.Count;
        }
    }

    /// <summary>Drops every window kept for <paramref name="addressKey"/>, whatever the span.</summary>
    /// <remarks>
    /// Said on a ban: the windows that led to it are no longer needed.
    /// </remarks>
    public void Forget(string addressKey)
    {
        // Keys are read as "kind|address|...". Removing while enumerating a ConcurrentDictionary
        // is allowed.
        foreach (var key in _windows.Keys)
        {
            var parts = key.Split('|', 3);
            if (parts.Length >= 2 && parts[1] == addressKey) _windows.TryRemove(key, out _);
        }
    }

    /// <summary>Forgets everything that has been quiet for at least <paramref name="idle"/>.</summary>
    public void Purge(TimeSpan idle)
    {
        long tooOld = _clock.GetUtcNow().UtcTicks - idle.Ticks;
        foreach (var pair in _windows)
            if (pair.Value.Last < tooOld) _windows.TryRemove(pair.Key, out _);
    }
}
