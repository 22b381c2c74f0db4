using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NetProxy.Plugins.AntiHammer;

/// <summary>The addresses banned right now, and the record of how often each has been banned, which is what
/// decides how long the next ban is.</summary>
internal sealed class BanList
{
    private AntiHammerSettings _settings;
    private readonly TimeProvider _clock;
    private readonly ConcurrentDictionary<string, BanEntry> _entries;
    private int _dirty;

    public BanList(AntiHammerSettings settings, TimeProvider clock)
    {
        _settings = settings;
        _clock = clock;
        _entries = new ConcurrentDictionary<string, BanEntry>();
    }

    /// <summary>Whether the list has changed since it was last saved or loaded, so the tick only writes then.</summary>
    public bool IsDirty => Volatile.Read(ref _dirty) != 0;

    public IReadOnlyCollection<BanEntry> Entries => _entries.Values.ToList();

    public int ActiveCount
    {
        get
        {
            var now = _clock.GetUtcNow().UtcDateTime;
            return _entries.Values.Count(o => o.ExpiresUtc > now);
        }
    }

    /// <summary>The ban standing against an address at this moment; otherwise <see langword="null"/>.</summary>
    public BanEntry? GetActive(string key)
    {
        // An entry past its expiry stays in the list to remember the offence but is no longer a
        // ban.
        return _entries.TryGetValue(key, out var entry) && entry.ExpiresUtc > _clock.GetUtcNow().UtcDateTime ? entry : null;
    }

    /// <summary>Bans an address, or banks another offence against it: while it is still inside the window after
    /// a ban, the next ban is twice as long as the one before.</summary>
    public BanEntry Ban(string key, string reason)
    {
        var now = _clock.GetUtcNow().UtcDateTime;
        var offences = 1;

        // Still held, or banned within the last while: this ban is another offence, and holds for twice as long.
        if (_settings.Escalate && _entries.TryGetValue(key, out var previous) && now - previous.ExpiresUtc <= _settings.OffenceMemory)
            offences = previous.Offences + 1;

        // A ban is BanMinutes the first time, and twice that for each time before
        // the address is back, up to MaxBanHours. Without Escalate every ban is the same.
        var length = _settings.BanDuration;
        // Doubling stops as soon as the cap is reached, so a high offence count cannot overflow.
        // For example 60 minutes with a 168-hour cap gives 60, 120, 240 minutes and so on, and the
        // ninth offence is capped at 168 hours.
        for (var index = 1; index < offences && length < _settings.MaxBanDuration; index++)
            length *= 2;
        if (length > _settings.MaxBanDuration)
            length = _settings.MaxBanDuration;

        var entry = new BanEntry { Address = key, BannedUtc = now, ExpiresUtc = now + length, Offences = offences, Reason = reason };
        _entries[key] = entry;
        // Flagged before the tick's Save, so the new ban is written within one tick.
        Interlocked.Exchange(ref _dirty, 1);
        return entry;
    }

    /// <summary>Removes record of an address once its ban has ended long enough ago for it to count as gone
    /// quiet rather than as an offender coming back.</summary>
    public void Purge()
    {
        var now = _clock.GetUtcNow().UtcDateTime;
        // Removing while enumerating is allowed on a ConcurrentDictionary. Only the entry seen is
        // removed, not a new ban made for the address meanwhile.
        foreach (var entry in _entries)
            if (now - entry.Value.ExpiresUtc > _settings.OffenceMemory)
            {
                _entries.TryRemove(entry);
                Interlocked.Exchange(ref _dirty, 1);
            }
    }

    public void Save(string path)
    {
        // Cleared before the write, so a ban added during it sets the flag again and is saved next
        // time. If the write throws, the flag stays cleared until something else changes.
        Interlocked.Exchange(ref _dirty, 0);
        var file = path + ".tmp";
        File.WriteAllText(file, JsonSerializer.Serialize(_entries.Values.OrderBy(o => o.BannedUtc).ToList(),
            new JsonSerializerOptions { WriteIndented = true }));
        // Writing to a temporary file and moving it over means a crash mid-write leaves the old
        // file whole.
        File.Move(file, path, overwrite: true);
    }

    /// <summary>Brings the bans in from a previous run, dropping the ones that have lapsed.</summary>
    public int Load(string path)
    {
        if (!File.Exists(path))
            return 0;
        // Entries with no address are skipped; an entry loaded for an address already in the list
        // replaces it.
        foreach (var entry in JsonSerializer.Deserialize<List<BanEntry>>(File.ReadAllText(path)) ?? new List<BanEntry>())
            if (!string.IsNullOrEmpty(entry.Address))
                _entries[entry.Address] = entry;
        Purge();
        // The purge marks the list dirty, but what is in memory still matches the file apart from
        // lapsed entries, so the next tick need not rewrite it.
        Interlocked.Exchange(ref _dirty, 0);
        return ActiveCount;
    }
}
