namespace NetProxy.Plugins.TrafficTracker.Ingestion.UserAgents;

/// <summary>
/// The identification of the browser, the operating system, the device
/// type and whether the request is from a bot or another programmatic
/// agent.
/// </summary>
public sealed record UserAgentInfo(
	string? Browser,
	string? OperatingSystem,
	string DeviceType,
	bool IsBot);

/// <summary>
/// Identification of the browser, the operating system, the device type
/// and bots and other programmatic agents behind a user agent. The user
/// agent is always saved as it came, the identification here is only
/// for the statistics.
/// </summary>
/// <remarks>
/// Only the common families are identified. Every other agent keeps its
/// own user agent, so nothing is lost.
/// </remarks>
public static class UserAgentClassifier
{
	/// <summary>
	/// The device type of a normal browser, tablet, smartphone and desktop.
	/// </summary>
	public const string Desktop = "Desktop";

	public const string Mobile = "Mobile";

	public const string Tablet = "Tablet";

	/// <summary>
	/// The device type of a bot and of any other programmatic agent.
	/// </summary>
	public const string Bot = "Bot";

	public const string Tool = "Tool";

	public const string Unknown = "Unknown";

	/// <summary>
	/// The fragments of the user agents of bots and other programmatic
	/// agents, searched from the whole user agent when the device type
	/// is identified.
	/// </summary>
	private static readonly string[] _botMarkers =
	[
		"bot", "crawler", "spider", "slurp", "crawl", "facebookexternalhit", "bingpreview",
		"headlesschrome", "lighthouse", "pingdom", "uptimerobot", "statuscake", "monitor",
		"archive.org", "mediapartners", "feedfetcher", "ahrefs", "semrush"
	];

	/// <summary>
	/// The fragment of a client and its name. The order matters, the
	/// first fragment found names the client.
	/// </summary>
	private static readonly (string Fragment, string Name)[] _tools =
	[
		("curl/", "curl"),
		("wget/", "Wget"),
		("python-requests", "python-requests"),
		("python-urllib", "python-urllib"),
		("go-http-client", "Go HTTP client"),
		("postmanruntime", "Postman"),
		("insomnia", "Insomnia"),
		("okhttp", "OkHttp"),
		("java/", "Java"),
		("apache-httpclient", "Apache HttpClient"),
		("libwww-perl", "libwww-perl"),
		("axios/", "axios"),
		("node-fetch", "node-fetch"),
		("httpie", "HTTPie"),
		("scrapy", "Scrapy"),
		("aiohttp", "aiohttp"),
		("restsharp", "RestSharp"),
		("dotnet", ".NET HttpClient"),
		("winhttp", "WinHTTP"),
	];

	/// <summary>
	/// Identifies a user agent. The order is the one on which the device
	/// type is known: bot, then tool, then tablet, then mobile, then
	/// desktop.
	/// </summary>
	public static UserAgentInfo Classify(string? userAgent)
	{
		if (string.IsNullOrWhiteSpace(userAgent))
		{
			return new(Browser: null, OperatingSystem: null, DeviceType: Unknown, IsBot: false);
		}

		string ua = userAgent;

		string? os = OperatingSystemOf(ua);

		//	Bots and other programmatic agents. They are identified by name
		//	in the user agent, not made up from the bits of the browsers.
		if (Contains(ua, _botMarkers))
		{
			return new(Browser: BotName(ua), OperatingSystem: os, DeviceType: Bot, IsBot: true);
		}

		foreach ((string fragment, string name) in _tools)
		{
			if (ua.Contains(fragment, StringComparison.OrdinalIgnoreCase))
			{
				return new(Browser: name, OperatingSystem: os, DeviceType: Tool, IsBot: false);
			}
		}

		string? browser = BrowserOf(ua);

		//	An iPad is a tablet, and so is Android without "Mobile" in the
		//	user agent. "Mobile" in the user agent distinguishes a smartphone
		//	from a tablet.
		string device;
		if (ua.Contains("iPad", StringComparison.Ordinal)
			|| ua.Contains(Tablet, StringComparison.OrdinalIgnoreCase)
			|| (ua.Contains("Android", StringComparison.Ordinal)
				&& !ua.Contains(Mobile, StringComparison.Ordinal)))
		{
			device = Tablet;
		}
		else if (ua.Contains(Mobile, StringComparison.Ordinal)
			|| ua.Contains("iPhone", StringComparison.Ordinal)
			|| ua.Contains("iPod", StringComparison.Ordinal))
		{
			device = Mobile;
		}
		else
		{
			device = browser is not null || os is not null ? Desktop : Unknown;
		}

		return new(Browser: browser, OperatingSystem: os, DeviceType: device, IsBot: false);
	}

	private static bool Contains(string text, string[] markers)
	{
		foreach (string marker in markers)
		{
			if (text.Contains(marker, StringComparison.OrdinalIgnoreCase)) return true;
		}

		return false;
	}

	private static string? BotName(string ua)
	{
		foreach ((string fragment, string name) in new[]
		{
			("googlebot", "Googlebot"),
			("bingbot", "Bingbot"),
			("bingpreview", "Bing Preview"),
			("slurp", "Yahoo Slurp"),
			("duckduckbot", "DuckDuckBot"),
			("baiduspider", "Baidu Spider"),
			("yandex", "YandexBot"),
			("facebookexternalhit", "Facebook"),
			("ahrefs", "AhrefsBot"),
			("semrush", "SemrushBot"),
			("uptimerobot", "UptimeRobot"),
			("pingdom", "Pingdom"),
			("lighthouse", "Lighthouse"),
			("headlesschrome", "Headless Chrome"),
		})
		{
			if (ua.Contains(fragment, StringComparison.OrdinalIgnoreCase)) return name;
		}

		return Bot;
	}

	private static string? BrowserOf(string ua)
	{
		//	The order on Edge, Opera and Chrome matters, they all announce
		//	the ancestor of which they are made too.
		if (ua.Contains("Edg/", StringComparison.Ordinal)
			|| ua.Contains("EdgA/", StringComparison.Ordinal)
			|| ua.Contains("EdgiOS/", StringComparison.Ordinal)
			|| ua.Contains("Edge/", StringComparison.Ordinal))
		{
			return "Edge";
		}

		if (ua.Contains("OPR/", StringComparison.Ordinal) || ua.Contains("Opera", StringComparison.Ordinal))
		{
			return "Opera";
		}

		if (ua.Contains("SamsungBrowser/", StringComparison.Ordinal)) return "Samsung Internet";
		if (ua.Contains("UCBrowser/", StringComparison.Ordinal)) return "UC Browser";

		if (ua.Contains("Firefox/", StringComparison.Ordinal) || ua.Contains("FxiOS/", StringComparison.Ordinal))
		{
			return "Firefox";
		}

		if (ua.Contains("Chrome/", StringComparison.Ordinal)
			|| ua.Contains("CriOS/", StringComparison.Ordinal)
			|| ua.Contains("Chromium/", StringComparison.Ordinal))
		{
			return "Chrome";
		}

		if (ua.Contains("MSIE ", StringComparison.Ordinal) || ua.Contains("Trident/", StringComparison.Ordinal))
		{
			return "Internet Explorer";
		}

		//	Safari is checked after all the other browsers.
		if (ua.Contains("Safari/", StringComparison.Ordinal) && ua.Contains("Version/", StringComparison.Ordinal))
		{
			return "Safari";
		}

		return null;
	}

	private static string? OperatingSystemOf(string ua)
	{
		//	The user agents of iPhone, iPad and iPod name Mac OS X too, so
		//	they are checked first.
		if (ua.Contains("iPhone", StringComparison.Ordinal)
			|| ua.Contains("iPad", StringComparison.Ordinal)
			|| ua.Contains("iPod", StringComparison.Ordinal))
		{
			return "iOS";
		}

		if (ua.Contains("Android", StringComparison.Ordinal)) return "Android";
		if (ua.Contains("Windows", StringComparison.Ordinal)) return "Windows";
		if (ua.Contains("CrOS", StringComparison.Ordinal)) return "ChromeOS";

		if (ua.Contains("Mac OS X", StringComparison.Ordinal) || ua.Contains("Macintosh", StringComparison.Ordinal))
		{
			return "macOS";
		}

		if (ua.Contains("Linux", StringComparison.Ordinal) || ua.Contains("X11", StringComparison.Ordinal))
		{
			return "Linux";
		}

		return null;
	}
}
