using System.Collections.Generic;
using System.Linq;
using NetProxy.Plugins.Common;

namespace NetProxy.Plugins.Cache;

/// <summary>
/// One response as the server gave it, kept so the same answer can be given again.
/// </summary>
internal sealed class CachedResponse
{
    public required HttpResponseHead Head { get; init; }
    public required byte[] Body { get; init; }
    public required DateTime StoredUtc { get; init; }
    public required DateTime ExpiresUtc { get; init; }

    /// <summary>
    /// 512 bytes per entry stands for the head and bookkeeping, so a zero-length body still counts
    /// against memory.
    /// </summary>
    public long Size => Body.Length + 512;
}

/// <summary>
/// The responses kept, bounded both by how long each is kept for and by how much memory they use together.
/// </summary>
/// <remarks>
/// A response larger than the whole memory allowance is not kept: keeping it would mean giving up everything
/// else kept to make room for one response, which would then be thrown away to make room for the next.
/// When the memory or the number of entries is reached, the response looked at least recently is dropped
/// first.
/// </remarks>
internal sealed class ResponseCache
{
    private readonly long _maxBytes;
    private readonly int _maxEntries;
    private readonly TimeProvider _clock;
    private readonly object _lock     = new();
    private readonly Dictionary<string, LinkedListNode<(string Key, CachedResponse Response)>> _entries = new();
    private readonly LinkedList<(string Key, CachedResponse Response)> _recent = new(); // Most recent first.
    private long _bytes;

    public ResponseCache(long maxBytes, int maxEntries, TimeProvider clock)
    {
        _maxBytes   = maxBytes;
        _maxEntries = maxEntries;
        _clock      = clock;
    }

    public long Hits { get; private set; }
    public long Misses { get; private set; }
    public long Stored { get; private set; }
    public long Evicted { get; private set; }

    public int Count { get { lock (_lock) return _entries.Count; } }
    public long Bytes { get { lock (_lock) return _bytes; } }

    public CachedResponse? Get(string key)
    {
        lock (_lock)
        {
            if (!_entries.TryGetValue(key, out var node))
            {
                Misses++;
                return null;
            }
            // An expired entry is removed on lookup too, not only by Purge, and counts as a miss.
            if (node.Value.Response.ExpiresUtc <= _clock.GetUtcNow().UtcDateTime)
            {
                Remove(node);
                Misses++;
                return null;
            }
            _recent.Remove(node);
            _recent.AddFirst(node);
            Hits++;
            return node.Value.Response;
        }
    }

    public void Put(string key, CachedResponse response)
    {
        lock (_lock)
        {
            // An entry larger than all memory allowed is refused before any existing entry under
            // the key is dropped, so the older one stays.
            if (response.Size > _maxBytes) return;
            if (_entries.TryGetValue(key, out var existing)) Remove(existing);

            var node = _recent.AddFirst((key, response));
            _entries[key] = node;
            _bytes       += response.Size;
            Stored++;

            while (_bytes > _maxBytes || _entries.Count > _maxEntries)
            {
                var oldest = _recent.Last;
                // The new entry is first in the list, so reaching it means everything else is
                // gone; it stays even if the entry limit is still exceeded.
                if (oldest == null || ReferenceEquals(oldest, node)) break; // Only this one left.
                Remove(oldest);
                Evicted++;
            }
        }
    }

    /// <summary>Removes responses that have expired. Returns how many were removed.</summary>
    public int Purge()
    {
        lock (_lock)
        {
            var now = _clock.GetUtcNow().UtcDateTime;
            // The expired ones are listed first because removing from the list while walking it
            // would break the walk.
            var expired = _recent.Where(o => o.Response.ExpiresUtc <= now).ToList();
            foreach (var entry in expired) Remove(_entries[entry.Key]);
            return expired.Count;
        }
    }

    /// <summary>
    /// Counters are left as they are, so Hits and Misses carry on across a restart of the service.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _entries.Clear();
            _recent.Clear();
            _bytes = 0;
        }
    }

    private void Remove(LinkedListNode<(string Key, CachedResponse Response)> node)
    {
        _recent.Remove(node);
        _entries.Remove(node.Value.Key);
        _bytes -= node.Value.Response.Size;
    }
}
