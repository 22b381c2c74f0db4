using System.Net;

namespace NetProxy.Plugins.Common;

/// <summary>
/// Reads the settings a plug-in is configured with, by the name a user sees.
///
/// Names are looked up without minding their letters, and a number that is not a number
/// falls back to the given value rather than failing - a typo does not stop a proxy.
/// Anything it had to let go is gathered in <see cref="Problems"/> for the owner to write
/// down.
/// </summary>
internal sealed class SettingsReader
{
	private readonly Dictionary<string, string> _found;

	public List<string> Problems { get; } = [];

	public SettingsReader(IReadOnlyDictionary<string, string> settings)
	{
		// The given settings are copied, so later changes to the caller's dictionary are not seen
		// here.
		_found = new(settings, StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>Whether this setting was given at all, with something other than white space in it.</summary>
	public bool Has(string name) => _found.TryGetValue(name, out string? value) && !string.IsNullOrWhiteSpace(value);

	/// <summary>
	/// When Has is true, the key is there, so the indexer cannot throw.
	/// </summary>
	public string? Text(string name) => Has(name) ? _found[name].Trim() : null;

	public string Text(string name, string fallback) => Text(name) ?? fallback;

	/// <summary>A whole number within 'min' and 'max'; anything else gives the fallback instead, and a problem to report.</summary>
	public int Number(string name, int fallback, int min, int max)
	{
		if(Text(name) is { } text)
		{
			// A value that is out of range is reported just as an unreadable one is. A missing
			// value falls back without any problem being reported.
			if(int.TryParse(text, out int value) && value >= min && value <= max)
			{
				return value;
			}
			// Each failed read adds a new problem, so reading the same bad setting twice reports
			// it twice.
			Problems.Add($"The setting {name} must be a number from {min} to {max}; '{text}' is not, so {fallback} is used.");
		}
		return fallback;
	}

	/// <summary>True or false; anything else gives the fallback instead, and a problem to report.</summary>
	public bool Flag(string name, bool fallback)
	{
		if(Text(name) is { } text)
		{
			// bool.TryParse takes only "true" or "false", in any letter case. "1" and "yes" fall
			// back.
			if(bool.TryParse(text, out bool value))
			{
				return value;
			}
			Problems.Add($"The setting {name} must be true or false; '{text}' is not, so {fallback} is used.");
		}
		return fallback;
	}

	/// <summary>
	/// A list, separated by commas, semicolons or line breaks. Empty entries are left out.
	/// </summary>
	public List<string> List(string name) => Text(name)?
		.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
		.ToList() ?? [];

	/// <summary>
	/// Every setting that is the same name with a number after it - 'proxy 2', 'proxy 10',
	/// each with what the user typed for them - in the order the numbers give them, never
	/// alphabetically, so a tenth one does not fall between the second and the third. A
	/// setting whose name is the given one with nothing after it is a first one, and comes
	/// first.
	/// </summary>
	public IEnumerable<(string name, string value)> Numbered(string prefix) => _found
		.Where(o => o.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
			&& !string.IsNullOrWhiteSpace(o.Value)
			&& (o.Key.Length == prefix.Length || int.TryParse(o.Key[prefix.Length..].TrimStart('.', '_'), out _)))
		.OrderBy(o => o.Key.Length == prefix.Length ? 0 : int.Parse(o.Key[prefix.Length..].TrimStart('.', '_')))
		.Select(o => (o.Key, o.Value.Trim()));
}

/// <summary>
/// The addresses a proxy is behind - a load balancer's, a content server's - whose word about
/// the client's address is believed.
/// </summary>
internal sealed class TrustedProxies
{
	private readonly List<AddressRange> _ranges = [];

	public TrustedProxies(IEnumerable<string> entries, List<string> problems, string settingName)
	{
		foreach(string entry in entries)
		{
			// The word "cloudflare" adds every range in AddressRange.Cloudflare, in place of a
			// single address.
			if(entry.Equals("cloudflare", StringComparison.OrdinalIgnoreCase))
			{
				_ranges.AddRange(AddressRange.Cloudflare);
			}
			else
			{
				if(AddressRange.TryParse(entry, out AddressRange range))
				{
					_ranges.Add(range);
				}
				else
				{
					problems.Add($"'{entry}' in the setting {settingName} is not an address or a range of addresses, so it is left out.");
				}
			}
		}
	}

	public bool Any => _ranges.Count > 0;

	/// <summary>
	/// With no ranges, nothing is trusted, so Client always returns the peer.
	/// </summary>
	public bool IsTrusted(IPAddress address) => _ranges.Any(o => o.Contains(address));
	public IPAddress Client(IPAddress peer, SeenRequest request)
		=> Client(peer, request.ConnectingIp, request.ForwardedFor);

	/// <summary>
	/// The address of the client a request came from. A peer that is not trusted is
	/// never believed about any header, and is the client itself. A trusted peer's
	/// CF-Connecting-IP is believed first, then its X-Forwarded-For.
	/// </summary>
	public IPAddress Client(IPAddress peer, string? connectingIp, string? forwardedFor)
	{
		if(!IsTrusted(peer))
		{
			return peer;
		}
		// A CF-Connecting-IP value that is not an address falls through to X-Forwarded-For.
		if(AddressRange.TryParseAddress(connectingIp, out IPAddress? named))
		{
			return named;
		}
		if(forwardedFor is not null)
		{
			// Read from its end: a trusted address is one more proxy between this one and
			// the client, and the first address that is not trusted is the client. An entry
			// that is not an address at all stops the reading - nothing before it can be believed.
			foreach(string entry in forwardedFor.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Reverse())
			{
				if(!AddressRange.TryParseAddress(entry, out IPAddress? address))
				{
					break;
				}
				if(!IsTrusted(address))
				{
					return address;
				}
			}
		}
		// When every entry is trusted, or the list stops at a bad entry, the trusted peer itself
		// is returned.
		return peer;
	}
}
