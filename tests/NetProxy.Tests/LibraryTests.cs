/*
 * Exercises the shared library directly: HTTP head detection and header rewriting rules, host-name
 * normalisation and wildcard matching, configuration serialisation, cloning and endpoint id reuse,
 * the size-based rolling log file and the management channel's encryption. Each test builds its
 * inputs inline and checks exact outputs, so the expected strings show the formats.
 */
using NetProxy.Library;
using NetProxy.Library.Logging;
using NetProxy.Library.Payloads.Routing;
using NetProxy.Library.Utilities;
using System.Security.Cryptography;

namespace NetProxy.Tests;

public class LibraryTests
{
    /// <summary>
    /// The body after the blank line must pass through the rules untouched.
    /// </summary>
    private const string Request = "GET / HTTP/1.1\r\nHost: a\r\nX-Old: 1\r\n\r\nbody";

    private static NpProxyConfiguration WithRules(params NpHttpHeaderRule[] rules)
        => new() { HttpHeaderRules = new() { Collection = rules.ToList() } };

    [Fact]
    public void HeaderRulesFollowTheirActions()
    {
        // Traced on Request: Add skips X-Old as it exists and appends X-New; Modify skips the
        // absent X-Missing and sets Host to b, matching the name in any case and keeping "Host";
        // Upsert appends X-Set; Remove deletes X-Old in any case; the POST-only, disabled and
        // response rules are skipped for this GET request. Added headers follow the existing ones,
        // in rule order.
        var configuration = WithRules(
            new() { Action = HttpHeaderAction.Add, Name = "X-Old", Value = "never" },
            new() { Action = HttpHeaderAction.Add, Name = "X-New", Value = "added" },
            new() { Action = HttpHeaderAction.Modify, Name = "X-Missing", Value = "never" },
            new() { Action = HttpHeaderAction.Modify, Name = "host", Value = "b" },
            new() { Action = HttpHeaderAction.Upsert, Name = "X-Set", Value = "set" },
            new() { Action = HttpHeaderAction.Remove, Name = "x-old" },
            new() { Action = HttpHeaderAction.Upsert, Name = "X-Post", Value = "p", Verb = "POST" },
            new() { Action = HttpHeaderAction.Upsert, Name = "X-Off", Value = "o", Enabled = false },
            new() { Action = HttpHeaderAction.Upsert, Name = "X-Response", Value = "r", HeaderType = HttpHeaderType.Response });

        Assert.Equal(HttpHeaderType.Request, HttpUtility.IsHttpHeader(Request, out var verb));
        // The delimiter found here is the line ending the rules must reuse.
        Assert.True(HttpUtility.GetHttpHeaderEnd(Request, out var delimiter) > 0);

        var result = HttpUtility.ApplyHttpHeaderRules(configuration, Request, HttpHeaderType.Request, verb!, delimiter);

        Assert.Equal("GET / HTTP/1.1\r\nHost: b\r\nX-New: added\r\nX-Set: set\r\n\r\nbody", result);
    }

    [Fact]
    public void HeadsAreToldApart()
    {
        Assert.Equal(HttpHeaderType.Response, HttpUtility.IsHttpHeader("HTTP/1.1 200 OK\r\n\r\n", out var verb));
        Assert.Equal(string.Empty, verb);
        // Bytes that do not open an HTTP head give None and leave the verb null, while a response
        // gives an empty verb.
        Assert.Equal(HttpHeaderType.None, HttpUtility.IsHttpHeader("\x16\x03\x01", out verb));
        Assert.Null(verb);
        // Bare LF line endings are detected and reported as the delimiter; a head without its
        // blank line gives a negative end.
        Assert.True(HttpUtility.GetHttpHeaderEnd("GET / HTTP/1.0\nA: b\n\n", out var delimiter) > 0);
        Assert.Equal("\n", delimiter);
        Assert.True(HttpUtility.GetHttpHeaderEnd("GET / HTTP/1.1\r\nA: b\r\n", out _) < 0);
    }

    [Fact]
    public void UpsertReplacesAndInsertKeeps()
    {
        var header = "GET / HTTP/1.1\r\nx-forwarded-proto: ftp\r\n\r\n";
        // Insert keeps an existing header, matched in any case; Upsert replaces its value but
        // keeps the existing name's casing.
        Assert.Equal(header, HttpUtility.InsertHttpHostHeaderValue(header, "X-Forwarded-Proto", "http", "\r\n"));
        Assert.Equal("GET / HTTP/1.1\r\nx-forwarded-proto: http\r\n\r\n", HttpUtility.UpsertHttpHostHeaderValue(header, "X-Forwarded-Proto", "http", "\r\n"));
    }

    [Fact]
    public void HostMatchingPrefersExactThenLongestWildcard()
    {
        // Normalize trims, lowercases, drops a trailing dot and the port, and unwraps a bracketed
        // IPv6 host; blank input gives null.
        Assert.Equal("www.example.com", NpHostMatcher.Normalize(" WWW.Example.com.:8080 "));
        Assert.Equal("::1", NpHostMatcher.Normalize("[::1]:80"));
        Assert.Null(NpHostMatcher.Normalize("  "));

        string[] patterns = ["*.example.com", "*.b.example.com", "a.b.example.com"];
        // An exact name wins over wildcards, a longer wildcard suffix over a shorter one, and a
        // wildcard does not match the bare parent domain.
        Assert.Equal("a.b.example.com", NpHostMatcher.FindBest(patterns, "a.b.example.com"));
        Assert.Equal("*.b.example.com", NpHostMatcher.FindBest(patterns, "c.b.example.com"));
        Assert.Equal("*.example.com", NpHostMatcher.FindBest(patterns, "c.example.com"));
        Assert.Null(NpHostMatcher.FindBest(patterns, "example.com"));

        Assert.True(NpHostMatcher.IsValidPattern("*.example.com"));
        // A wildcard is valid only as the whole first label, and a label may not start with a
        // hyphen.
        Assert.False(NpHostMatcher.IsValidPattern("a.*.com"));
        Assert.False(NpHostMatcher.IsValidPattern("-a.com"));
        Assert.Equal("[::1]:80", NpUtility.FormatHostPort("::1", 80));
    }

    [Fact]
    public void ConfigurationRoundTripsAndClonesDeep()
    {
        var configuration = new NpProxyConfiguration { Name = "p", HostNames = [new() { Host = "a" }] };
        configuration.Endpoints.Collection.Add(new() { Address = "127.0.0.1", Port = 1 });
        configuration.Endpoints.Collection.Add(new() { Address = "127.0.0.1", Port = 2 });

        var json = Newtonsoft.Json.JsonConvert.SerializeObject(configuration);
        // Serialising, reading back and serialising again must give identical JSON.
        Assert.Equal(json, Newtonsoft.Json.JsonConvert.SerializeObject(Newtonsoft.Json.JsonConvert.DeserializeObject<NpProxyConfiguration>(json)));

        var clone = configuration.Clone();
        // Changing the clone's host entry leaves the original's, so the list is copied, not
        // shared.
        clone.HostNames[0].Host = "b";
        Assert.Equal("a", configuration.HostNames[0].Host);

        var edited = new NpProxyConfiguration();
        edited.Endpoints.Collection.Add(new() { Address = "127.0.0.1", Port = 2 });
        edited.Endpoints.Collection.Add(new() { Address = "127.0.0.1", Port = 3 });
        var fresh = edited.Endpoints.Collection[1].Id;
        // Endpoints are matched by address and port: the edited port 2 entry takes the id of the
        // original's port 2 entry, while port 3, with no match, keeps its new id.
        edited.AdoptEndpointIds(configuration);
        Assert.Equal(configuration.Endpoints.Collection[1].Id, edited.Endpoints.Collection[0].Id);
        Assert.Equal(fresh, edited.Endpoints.Collection[1].Id);
    }

    [Fact]
    public void LogFileRollsAndKeepsTheRetainedCount()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(folder, "service.log");
        // Disposing at the end of the using block lets the sink finish before the folder is read.
        using (var logging = new NpLogging(NpLogging.Severity.Info, [new RollingFileLogSink(path, 200, 2)]))
        {
            for (int i = 0; i < 20; i++)
            {
                // Each line carries over 40 chars, so twenty lines pass the 200 limit many times
                // over and roll repeatedly.
                logging.Write(NpLogging.Severity.Info, $"line {i} {new string('x', 40)}");
            }
            // Debug is below the Info threshold and must not be written.
            logging.Write(NpLogging.Severity.Debug, "below the level");
        }

        var files = Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToList();
        // Only two rolled files remain beside the live one, so the earliest lines are gone while
        // the latest survive.
        Assert.Equal(["service.log.1", "service.log.2"], files.Where(o => o != "service.log"));
        var kept = string.Concat(Directory.GetFiles(folder).Select(File.ReadAllText));
        Assert.Contains("line 19", kept);
        Assert.DoesNotContain("line 0 ", kept);
        Assert.DoesNotContain("below the level", kept);
    }

    [Fact]
    public void ManagementCryptographyNeedsTheSameSecret()
    {
        var secret = Enumerable.Range(0, 32).Select(o => (byte)o).ToArray();
        var sender = new ManagementCryptographyProvider(secret);
        var message = "hello"u8.ToArray();

        var frame = sender.Encrypt(null!, message);
        Assert.NotEqual(message, frame);
        Assert.Equal(message, new ManagementCryptographyProvider(secret).Decrypt(null!, frame));

        // Flipping one bit of the key must make decryption fail with a cryptographic error rather
        // than return other bytes.
        secret[0] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => new ManagementCryptographyProvider(secret).Decrypt(null!, frame));
    }
}
