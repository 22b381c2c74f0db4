using System.Text.Json.Serialization;

namespace NetProxy.Plugins.AntiHammer;

/// <summary>One address's ban, kept after it expires to remember the offence; saved in bans.json.</summary>
internal sealed class BanEntry
{
    /// <summary>The address's key (AddressRange.KeyOf).</summary>
    public string Address { get; set; } = string.Empty;
    public DateTime BannedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }
    /// <summary>How many bans in a row this one is; each is twice as long as the one before.</summary>
    public int Offences { get; set; }
    public string Reason { get; set; } = string.Empty;

    /// <summary>Connections and requests turned away by this ban; a field, so it can be counted with Interlocked.</summary>
    [JsonInclude]
    public int Blocked;

    [JsonIgnore]
    public TimeSpan Duration => ExpiresUtc - BannedUtc;
}
