/*
 * Checks the shared service's default user and login rules over the management connection. It also
 * tests the HPACK decoder and encoder and the secret protector directly, without a running
 * service.
 */
using NetProxy.Library.Payloads.ReliableMessages.Queries;
using NetProxy.Service;
using NetProxy.Service.Http.Http2;
using NTDLS.ReliableMessaging;

namespace NetProxy.Tests;

[Collection("Service")]
public class ServiceTests(ServiceFixture service)
{
    [Fact]
    public void StartsWithTheDefaultUserAndLogsInOverAnEncryptedConnection()
    {
        // 5854 is the default management port, the one the fixture connects on without naming it.
        Assert.Equal(5854, service.Manager.Configuration.ManagementPort);
        Assert.Equal("administrator", Assert.Single(service.Manager.Configuration.Users.Collection).UserName);

        using var client = service.Connect();
        Assert.NotNull(client.GetInfo());
        // Takes the most recent log line about a management login, so earlier logins in the run do
        // not matter.
        Assert.Contains("Management login of 'administrator' succeeded.", client.GetLog(50, out _).Last(o => o.Contains("Management login")));
    }

    [Fact]
    public void RefusesAWrongPasswordAndQueriesBeforeLogin()
    {
        var error = Assert.ThrowsAny<Exception>(() => service.Connect(password: "wrong"));
        Assert.Contains("not correct", error.Message);

        // A bare messaging client skips the login and key exchange that NpServiceClient performs.
        // This shows what the server itself enforces.
        var raw = new RmClient();
        raw.Connect("localhost", 5854);
        try
        {
            Assert.Contains("Log in first", Assert.ThrowsAny<Exception>(() => raw.Query(new QueryProxyConfigurationList())).Message);
            Assert.Contains("key exchange", Assert.ThrowsAny<Exception>(() => raw.Query(new QueryApplyCryptography())).Message);
        }
        finally
        {
            raw.Disconnect();
        }
    }

    private static byte[] Hex(string hex) => Convert.FromHexString(hex);

    [Fact]
    public void HpackDecodesTheRfcExamplesAndRoundTrips()
    {
        // RFC 7541 C.4: three requests with Huffman strings, sharing one dynamic table.
        var decoder = new HpackDecoder();
        // One decoder serves all three blocks. Entries added to its dynamic table by one block are
        // referred to by the next, so these calls must run in this order.
        string Decode(string hex) => string.Join("\n", decoder.Decode(Hex(hex)).Select(o => $"{o.NameText}: {o.ValueText}"));

        Assert.Equal(":method: GET\n:scheme: http\n:path: /\n:authority: www.example.com", Decode("828684418cf1e3c2e5f23a6ba0ab90f4ff"));
        Assert.Equal(":method: GET\n:scheme: http\n:path: /\n:authority: www.example.com\ncache-control: no-cache", Decode("828684be5886a8eb10649cbf"));
        Assert.Equal(":method: GET\n:scheme: https\n:path: /index.html\n:authority: www.example.com\ncustom-key: custom-value",
            Decode("828785bf408825a849e95ba97d7f8925a849e95bb8e8b4bf"));

        // RFC 7541 C.6.1: a response with a date and a location.
        Assert.Equal(":status: 302\ncache-control: private\ndate: Mon, 21 Oct 2013 20:13:21 GMT\nlocation: https://www.example.com",
            string.Join("\n", new HpackDecoder().Decode(Hex("488264025885aec3771a4b6196d07abe941054d444a8200595040b8166e082a62d1bff6e919d29ad171863c78f0b97c8e9ae82ae43d3"))
                .Select(o => $"{o.NameText}: {o.ValueText}")));

        // The round trip includes a non-ASCII name and value, which are carried as encoded bytes.
        HeaderField[] fields = [new(":method", "POST"), new(":path", "/x"), new("x-é", "ü value"), new("accept-encoding", "gzip, deflate")];
        var decoded = new HpackDecoder().Decode(HpackEncoder.Encode(fields));
        Assert.Equal(fields.Select(o => (o.NameText, o.ValueText)), decoded.Select(o => (o.NameText, o.ValueText)));
    }

    [Fact]
    public void SecretsAreProtectedAtRestAndPlainTextIsTakenAsLegacy()
    {
        // Protected values are marked with an "enc:" prefix. A value without the prefix is
        // returned unchanged, and wasPlainText reports it, so values stored as plain text still
        // load.
        var stored = SecretProtector.Protect("secret")!;
        Assert.StartsWith("enc:", stored);
        Assert.Equal("secret", SecretProtector.Unprotect(stored, "a test secret", out var wasPlainText));
        Assert.False(wasPlainText);

        Assert.Equal("legacy", SecretProtector.Unprotect("legacy", "a test secret", out wasPlainText));
        Assert.True(wasPlainText);
    }
}
