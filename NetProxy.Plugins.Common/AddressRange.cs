using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;

namespace NetProxy.Plugins.Common;

/// <summary>
/// One address, or a block of addresses written as address/prefix length (CIDR), IPv4 or IPv6. An IPv4 address that
/// arrived mapped into IPv6 is taken as the IPv4 address it stands for.
/// </summary>
internal readonly struct AddressRange
{
	private readonly byte[] _network;
	private readonly int _prefixLength;

	private AddressRange(IPAddress network, int prefixLength)
	{
		_network = network.GetAddressBytes();
		_prefixLength = prefixLength;
	}

	/// <summary>Loopback, the private IPv4 blocks, link-local and unique local IPv6.</summary>
	public static IEnumerable<AddressRange> Private { get; } = Parse(
		"127.0.0.0/8", "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "169.254.0.0/16",
		"::1/128", "fc00::/7", "fe80::/10");

	/// <summary>The address blocks Cloudflare publishes for its proxies.</summary>
	public static IEnumerable<AddressRange> Cloudflare { get; } = Parse(
		"173.245.48.0/20", "103.21.244.0/22", "103.22.200.0/22", "103.31.4.0/22", "141.101.64.0/18", "108.162.192.0/18",
		"190.93.240.0/20", "188.114.96.0/20", "197.234.240.0/22", "198.41.128.0/17", "162.158.0.0/15", "104.16.0.0/13",
		"104.24.0.0/14", "172.64.0.0/13", "131.0.72.0/22",
		"2400:cb00::/32", "2606:4700::/32", "2803:f800::/32", "2405:b500::/32", "2405:8100::/32", "2a06:98c0::/29", "2c0f:f248::/32");

	private static List<AddressRange> Parse(params string[] texts)
		=> texts.Select(o => TryParse(o, out var range) ? range : throw new FormatException(o)).ToList();

	/// <summary>An address (a block of one) or address/prefix length.</summary>
	public static bool TryParse(string? text, out AddressRange range)
	{
		range = default;
		text = text?.Trim();
		if(string.IsNullOrEmpty(text))
		{
			return false;
		}

		int slash = text.IndexOf('/');
		if(!TryParseAddress(slash < 0 ? text : text[..slash], out IPAddress? address))
		{
			return false;
		}

		int bits = address.GetAddressBytes().Length * 8;
		int prefixLength = bits;
		if(slash >= 0 && (!int.TryParse(text[(slash + 1)..], out prefixLength) || prefixLength < 0 || prefixLength > bits))
		{
			return false;
		}

		range = new AddressRange(address, prefixLength);
		return true;
	}

	/// <summary>An address, with or without the brackets of IPv6; a mapped IPv4 address is unmapped.</summary>
	public static bool TryParseAddress(string? text, [NotNullWhen(true)] out IPAddress? address)
	{
		address = null;
		text = text?.Trim();
		if(string.IsNullOrEmpty(text))
		{
			return false;
		}
		if(text.StartsWith('[') && text.EndsWith(']'))
		{
			text = text[1..^1];
		}
		if(!IPAddress.TryParse(text, out IPAddress? parsed))
		{
			return false;
		}
		address = parsed.IsIPv4MappedToIPv6 ? parsed.MapToIPv4() : parsed;
		return true;
	}

	public bool Contains(IPAddress address)
	{
		if(_network is null)
		{
			return false;
		}
		if(address.IsIPv4MappedToIPv6)
		{
			address = address.MapToIPv4();
		}

		var bytes = address.GetAddressBytes();
		if(bytes.Length != _network.Length)
		{
			return false;
		}

		for(int bit = 0; bit < _prefixLength; bit += 8)
		{
			int count = Math.Min(8, _prefixLength - bit);
			int mask = (0xFF << (8 - count)) & 0xFF;
			if((bytes[bit / 8] & mask) != (_network[bit / 8] & mask))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// The key one client is counted under: an IPv4 address as it is written, an IPv6 address by its /64, which is what
	/// one household or server usually gets.
	/// </summary>
	public static string KeyOf(IPAddress address)
	{
		if(address.IsIPv4MappedToIPv6)
		{
			address = address.MapToIPv4();
		}
		if(address.AddressFamily != AddressFamily.InterNetworkV6)
		{
			return address.ToString();
		}

		var bytes = address.GetAddressBytes();
		Array.Clear(bytes, 8, 8);
		return new IPAddress(bytes) + "/64";
	}
}
