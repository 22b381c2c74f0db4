using System.Globalization;
using System.Net;
using NetProxy.Plugins.Common;

namespace NetProxy.Plugins.Maintenance;

/// <summary>What the maintenance page answers with, read from the plugin's settings, including numbered lines (Window1…N). Anything left out has a usable value; readable mistakes come back in the problems list instead of a crash, and the defaults are used instead.</summary>
public sealed class MaintenanceSettings
{
    /// <summary>The status code of the response: somewhere between 400 and 599. 503 (Service Unavailable) by default, which search engines and browsers read as 'try again soon'.</summary>
    public int StatusCode { get; init; } = 503;

    /// <summary>The Retry-After header of the response, in seconds. 120 by default. When a planned window gives the time it ends, that time is used instead.</summary>
    public int RetryAfterSeconds { get; init; } = 120;

    public string Title { get; init; } = "We'll be right back";
    public string Message { get; init; } = "This site is down for maintenance. Please try again in a few minutes.";

    /// <summary>A page instead of the built-in one: an HTML file. When the file can not be read, the built-in page is sent and that problem is logged.</summary>
    public string? PageFile { get; init; }

    public string ContentType { get; init; } = "text/html; charset=utf-8";

    /// <summary>True switches the site off: every request gets the page, even when its server still works. False by default: the proxy does its usual job and answers only when nothing can be reached.</summary>
    public bool Force { get; init; }

    /// <summary>The planned windows, in the UTC time zone unless one is named: any window whose time has come gets the page, switched off or not. Empty when none is planned.</summary>
    internal MaintenanceSchedule Schedule { get; init; } = new();

    /// <summary>Addresses that get through even while the site is down: single ones ("10.0.0.5") or ranges ("192.168.0.0/24"). How you test the real site before switching maintenance off.</summary>
    public IReadOnlyList<string> Allow { get; init; } = Array.Empty<string>();

    private IReadOnlyList<AddressRange> _allowRanges = Array.Empty<AddressRange>();

    public bool IsAllowed(IPAddress address) => _allowRanges.Any(o => o.Contains(address));

    /// <param name="problems">Readable descriptions of anything in the settings that could not be used; the defaults are used instead and these are logged when the service starts.</param>
    public static MaintenanceSettings From(IReadOnlyDictionary<string, string> settings, out List<string> problems)
    {
        problems = new List<string>();
        // Local functions can not use an out parameter, so Number writes to this second name for
        // the same list.
        List<string> errors = problems;
        // The keys are copied with a case-insensitive comparer, so "force" and "Force" are the
        // same setting.
        var found = new Dictionary<string, string>(settings, StringComparer.OrdinalIgnoreCase);

        string? Text(string name)
        {
            // Blank values count as left out, so a setting written as empty takes its default and
            // is not reported.
            return found.TryGetValue(name, out string? value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
        }

        int Number(string name, int fallback, int min, int max)
        {
            string? text = Text(name);
            if (text != null)
            {
                if (int.TryParse(text, out int value) && value >= min && value <= max)
                {
                    return value;
                }

                errors.Add($"The setting {name} must be a number from {min} to {max}; '{text}' is not, so {fallback} is used.");
            }

            return fallback;
        }

        bool force = false;
        string? forceText = Text("Force");
        if (forceText != null && !bool.TryParse(forceText, out force))
        {
            problems.Add($"The setting Force must be true or false; '{forceText}' is not, so false is used.");
            // TryParse leaves false in force when it fails; setting it again keeps the fallback
            // plain to read.
            force = false;
        }

        // Allow keeps every entry as written, wrong ones too, for the start-up log; only the
        // ranges that parse are checked against clients.
        List<string> allow = (Text("Allow") ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
        var allowRanges = new List<AddressRange>();
        // TryParse fills range; each range that parses is added to the list before the next
        // item is read.
        foreach (string item in allow)
        {
            if (AddressRange.TryParse(item, out AddressRange range))
            {
                allowRanges.Add(range);
            }
            else
            {
                problems.Add($"'{item}' in the setting Allow is not an address or a range of addresses, so it is left out.");
            }
        }

        // Numbered settings are read from the original dictionary, not from the case-insensitive
        // copy.
        var reader = new SettingsReader(settings);
        MaintenanceSchedule schedule = MaintenanceSchedule.Parse(reader.Numbered("Window"), reader.Numbered("Weekly"), reader.Numbered("Daily"), Text("TimeZone"), problems);

        // Schedule is read first so its problems come before the number problems in the list.
        return new MaintenanceSettings
        {
            Schedule = schedule,
            StatusCode = Number("StatusCode", 503, 400, 599),
            RetryAfterSeconds = Number("RetryAfterSeconds", 120, 0, 2_592_000),
            Title = Text("Title") ?? "We'll be right back",
            Message = Text("Message") ?? "This site is down for maintenance. Please try again in a few minutes.",
            PageFile = Text("PageFile"),
            ContentType = Text("ContentType") ?? "text/html; charset=utf-8",
            Force = force,
            Allow = allow,
            _allowRanges = allowRanges,
        };
    }
}

/// <summary>The planned windows: a time that renews every week, one that repeats every day, or a time that comes once.</summary>
internal sealed class MaintenanceSchedule
{
    private TimeZoneInfo _zone = TimeZoneInfo.Utc;
    private readonly List<Window> _windows = new();

    public bool IsEmpty => _windows.Count == 0;

    /// <summary>Reads the windows (a time that comes once, a weekly one, a daily one) and the time zone, and reports what could not be read.</summary>
    public static MaintenanceSchedule Parse(IEnumerable<(string name, string value)> windows, IEnumerable<(string name, string value)> weekly, IEnumerable<(string name, string value)> daily, string? timeZone, List<string> problems)
    {
        var schedule = new MaintenanceSchedule();
        if (timeZone != null)
        {
            try
            {
                // The name must be an identifier known to this machine's time zone store; an
                // unknown one falls back to UTC with a problem.
                schedule._zone = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
            }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                problems.Add($"'{timeZone}' in the setting TimeZone is not a time zone of this machine, so UTC is used.");
            }
        }

        foreach ((string name, string value) in windows)
        {
            string[] parts = value.Split(new[] { " to ", ".." }, StringSplitOptions.TrimEntries);
            // Both " to " and ".." split a window, so "a to b" and "a..b" are the same. Neither
            // end may be missing, and an end that is not after the start is refused.
            if (parts.Length != 2 || !DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime from) || !DateTime.TryParse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime to) || to <= from)
            {
                problems.Add($"{name} is left out: a window is 'start to end', for example '2026-11-02 01:00 to 2026-11-02 03:00', and ends after it starts.");
                continue;
            }

            try
            {
                // The start and end are changed to UTC once, here, so checking a one-time window
                // later needs no time zone work.
                schedule._windows.Add(new Window(schedule.ToUtc(from), schedule.ToUtc(to), null, default, default, value));
            }
            catch (ArgumentException) // a time that does not exist: the clocks go forward and that time is skipped
            {
                problems.Add($"{name} is left out: '{value}' is a time that does not exist in the time zone (the clocks go forward).");
            }
        }

        foreach ((string name, string value) in weekly)
        {
            // The days are everything before the last space: in "Sat,Sun 22:00-02:00" the days are
            // "Sat,Sun" and the times "22:00-02:00". With no space, split is -1 and the window is
            // left out.
            int split = value.LastIndexOf(' ');
            HashSet<DayOfWeek>? days = split > 0 ? ParseDays(value[..split]) : null;
            if (days == null || !TryTimes(value[(split + 1)..], out TimeSpan from, out TimeSpan to))
            {
                problems.Add($"{name} is left out: a weekly window is 'days from-to', for example 'Sun 02:00-04:00' or 'Sat,Sun 22:00-02:00'.");
                continue;
            }

            schedule._windows.Add(new Window(null, null, days, from, to, value));
        }

        // A daily window: the same hours every day, also one that crosses midnight.
        foreach ((string name, string value) in daily)
        {
            if (!TryTimes(value, out TimeSpan from, out TimeSpan to))
            {
                problems.Add($"{name} is left out: a daily window is 'from-to', for example '03:00-03:30'.");
                continue;
            }

            schedule._windows.Add(new Window(null, null, null, from, to, value));
        }

        return schedule;
    }

    /// <summary>The UTC instant of a wall-clock time in the schedule's zone. An ambiguous one takes its earlier offset; one that does not exist throws ArgumentException.</summary>
    private DateTime ToUtc(DateTime local) => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), _zone);

    /// <summary>The days a weekly window repeats on: the full names or any start of them of at least three letters ('Sun', 'Sat,Sun'), separated by a comma.</summary>
    private static HashSet<DayOfWeek>? ParseDays(string text)
    {
        var days = new HashSet<DayOfWeek>();
        foreach (string part in text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            DayOfWeek? day = Enum.GetValues<DayOfWeek>().Cast<DayOfWeek?>()
                .FirstOrDefault(o => o!.Value.ToString().StartsWith(part, StringComparison.OrdinalIgnoreCase) && part.Length >= 3);
            if (day == null)
            {
                return null; // not a day
            }

            days.Add(day.Value);
        }

        // An empty list of days gives null, so the weekly window is reported and left out.
        return days.Count > 0 ? days : null;
    }

    /// <summary>Two local times of day ('02:00','4:00') separated by a hyphen.</summary>
    private static bool TryTimes(string text, out TimeSpan from, out TimeSpan to)
    {
        from = default;
        to = default;
        string[] parts = text.Split('-', StringSplitOptions.TrimEntries);
        // Equal times are refused: such a window would last no time at all, or a whole day, with
        // no clear answer which.
        return parts.Length == 2
               && TimeSpan.TryParseExact(parts[0], @"h\:mm", CultureInfo.InvariantCulture, out from)
               && TimeSpan.TryParseExact(parts[1], @"h\:mm", CultureInfo.InvariantCulture, out to)
               && from != to;
    }

    /// <summary>The moment the site comes back up when a planned window is on now (the latest one, when they overlap); null when none is.</summary>
    public DateTime? ActiveUntil(DateTime nowUtc)
    {
        DateTime? until = null;
        foreach (Window window in _windows)
        {
            // Looking back one day finds an occurrence that began yesterday and is still going
            // now, for example 23:00-01:00 at 00:30.
            foreach ((DateTime from, DateTime to) in Occurrences(window, nowUtc.AddDays(-1), nowUtc))
            {
                if (from <= nowUtc && nowUtc < to && (until == null || to > until)) // the latest end keeps the site down
                {
                    until = to;
                }
            }
        }

        return until;
    }

    /// <summary>The next moment a window starts, within the next week; used in the logs only.</summary>
    public DateTime? NextStart(DateTime nowUtc) => _windows.SelectMany(o => Occurrences(o, nowUtc, nowUtc.AddDays(8))).Where(o => o.from > nowUtc).Select(o => (DateTime?)o.from).Min();

    /// <summary>When a window starts and ends, in UTC: the one time it has, or the times a weekly or a daily one comes around between two instants (looking at the dates a day before the first, too, so a window that starts late at night and lasts into the morning is found).</summary>
    private IEnumerable<(DateTime from, DateTime to)> Occurrences(Window window, DateTime fromUtc, DateTime toUtc)
    {
        if (window.FromUtc.HasValue)
        {
            yield return (window.FromUtc.Value, window.ToUtc!.Value);
            yield break;
        }

        // Starting a day early catches an occurrence that began the evening before fromUtc and is
        // still on.
        DateTime day = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, _zone).Date.AddDays(-1);
        DateTime lastDay = TimeZoneInfo.ConvertTimeFromUtc(toUtc, _zone).Date;
        for (; day <= lastDay; day = day.AddDays(1))
        {
            if (window.Days != null && !window.Days.Contains(day.DayOfWeek))
            {
                continue;
            }

            DateTime from = day + window.From;
            // An end at or before the start is on the next day: 22:00-02:00 on Saturday ends
            // Sunday at 02:00.
            DateTime to = day + window.To + (window.To <= window.From ? TimeSpan.FromDays(1) : TimeSpan.Zero);
            yield return (Convert(from), Convert(to));
        }
    }

    /// <summary>A wall-clock time in UTC: an ambiguous one takes its earlier offset, one that does not exist is an hour later (the clocks went forward around it).</summary>
    private DateTime Convert(DateTime local)
    {
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // A skipped wall-clock time is moved on one hour, so the window still starts and ends and
        // does not throw in the middle of a request.
        return _zone.IsInvalidTime(local) ? TimeZoneInfo.ConvertTimeToUtc(local.AddHours(1), _zone) : TimeZoneInfo.ConvertTimeToUtc(local, _zone);
    }

    /// <summary>The text of each window as it was written: shown once the service starts.</summary>
    public override string ToString() => string.Join("; ", _windows.Select(o => o.Text));

    /// <summary>A weekly window's days: null when the days are not given. Its times are local times of day; one where From comes after To runs past midnight.</summary>
    private sealed record Window(DateTime? FromUtc, DateTime? ToUtc, HashSet<DayOfWeek>? Days, TimeSpan From, TimeSpan To, string Text);
}
