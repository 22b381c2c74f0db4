using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Text.Json;

namespace NetProxy.Plugins.Alerts;

/// <summary>
/// One destination for an alert. A channel that fails to deliver throws; the
/// dispatcher reports the failure rather than swallowing it, because «we could
/// not tell anyone» is itself something the administrator needs to know.
/// </summary>
internal interface IAlertChannel
{
    string Name { get; }

    Task SendAsync(AlertMessage alert, string source, CancellationToken cancellationToken);
}

/// <summary>
/// The HTTP-posting channels share one posting path and differ only in the
/// body they construct.
/// </summary>
internal abstract class WebChannel : IAlertChannel
{
    private readonly HttpClient _client;
    private readonly string _url;
    private readonly string? _authorization;

    protected WebChannel(HttpClient client, string url, string? authorization = null)
    {
        _client = client;
        _url = url;
        _authorization = authorization;
    }

    public abstract string Name { get; }

    protected abstract string Body(AlertMessage alert, string source);

    public async Task SendAsync(AlertMessage alert, string source, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _url)
        {
            Content = new StringContent(Body(alert, source), Encoding.UTF8, "application/json")
        };

        if (_authorization is not null)
        {
            // Added without validation so that schemes other than Bearer, or values the header
            // parser would reject, go through exactly as configured.
            request.Headers.TryAddWithoutValidation("Authorization", _authorization);
        }

        // The response is disposed along with the request; only the status is read, never the
        // body.
        using var response = await _client.SendAsync(request, cancellationToken);

        // A provider answering 429 fails here like any other refusal, which is
        // what the caller has to be told.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"{Name} answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        }
    }

    /// <summary>
    /// Keeps the result at exactly the given length with three dots marking the cut: for 1900, a
    /// longer text becomes its first 1897 characters plus "...". Lengths below 3 are not handled,
    /// since the slice end would be negative.
    /// </summary>
    protected static string Limit(string text, int length)
        => text.Length <= length ? text : text[..(length - 3)] + "...";
}

/// <summary>
/// Discord's webhook: a JSON object with the message in <c>content</c>. The
/// per-message ceiling is 2000 characters, which is why the text is cut.
/// </summary>
internal sealed class DiscordChannel : WebChannel
{
    public DiscordChannel(HttpClient client, string url) : base(client, url)
    {
    }

    public override string Name => "Discord";

    protected override string Body(AlertMessage alert, string source)
    {
        // Discord renders markdown, so the title can carry weight.
        var content = $"{Icon(alert.Severity)} **{alert.Title}**\n{alert.Text}\n_{source}_";
        // Cut to 1900 rather than 2000, which leaves room under the ceiling for the JSON around it
        // and characters counted differently by the service.
        return JsonSerializer.Serialize(new { username = "NetProxy", content = Limit(content, 1900) });
    }

    /// <summary>
    /// Shared by the Slack body too, so a new severity only needs its icon here. The variation
    /// selector after the warning and info signs asks for emoji rather than text presentation.
    /// </summary>
    internal static string Icon(AlertSeverity severity) => severity switch
    {
        AlertSeverity.Recovered => "✅",
        AlertSeverity.Critical => "🚨",
        AlertSeverity.Warning => "⚠\uFE0F",
        _ => "ℹ\uFE0F"
    };
}

/// <summary>
/// Slack incoming webhook: <c>text</c> with mrkdwn adapted to its syntax, which
/// is *bold* rather than **bold**.
/// </summary>
internal sealed class SlackChannel : WebChannel
{
    public SlackChannel(HttpClient client, string url) : base(client, url)
    {
    }

    public override string Name => "Slack";

    protected override string Body(AlertMessage alert, string source)
    {
        var text = $"{DiscordChannel.Icon(alert.Severity)} *{alert.Title}*\n{alert.Text}\n_{source}_";
        return JsonSerializer.Serialize(new { text = Limit(text, 3500) });
    }
}

/// <summary>
/// A generic webhook: the alert as structured fields, for the receiving system
/// to arrange itself. A bearer token in the query string or a header is the
/// usual protection; the channel sends whatever address it was configured with.
/// </summary>
internal sealed class WebhookChannel : WebChannel
{
    public WebhookChannel(HttpClient client, string url, string? authorization)
        : base(client, url, authorization)
    {
    }

    public override string Name => "Webhook";

    protected override string Body(AlertMessage alert, string source)
        => JsonSerializer.Serialize(new
        {
            source,
            severity = alert.Severity.ToString(),
            key = alert.Key,
            title = alert.Title,
            text = alert.Text,
            timeUtc = alert.TimeUtc.ToString("O")
        });
}

/// <summary>
/// Mail to a fixed list of recipients. All recipients share one message.
/// </summary>
internal sealed class SmtpChannel : IAlertChannel
{
    private readonly SmtpSettings _settings;
    private readonly Func<MailMessage, CancellationToken, Task>? _send;

    public SmtpChannel(SmtpSettings settings, Func<MailMessage, CancellationToken, Task>? send = null)
    {
        _settings = settings;
        _send = send;
    }

    public string Name => "E-mail";

    public MailMessage Build(AlertMessage alert, string source)
    {
        // An invalid sender or recipient address throws here, which the dispatcher logs as a
        // failed delivery for this channel.
        var mail = new MailMessage { From = new MailAddress(_settings.From) };
        foreach (var to in _settings.To)
        {
            mail.To.Add(to);
        }

        mail.Subject = $"[{source}] {alert.Title}";
        mail.Body = $"{alert.Text}\n\n{source}\n{alert.TimeUtc:u}";
        return mail;
    }

    public async Task SendAsync(AlertMessage alert, string source, CancellationToken cancellationToken)
    {
        using var mail = Build(alert, source);

        // A supplied sender takes the place of the SMTP client.
        if (_send is not null)
        {
            await _send(mail, cancellationToken);
            return;
        }

        // A new client per message, disposed afterwards, so no connection is held between alerts.
        // The 15-second timeout stays under the dispatcher's 20-second limit per channel.
        using var client = new SmtpClient(_settings.Host, _settings.Port)
        {
            EnableSsl = _settings.Tls,
            Timeout = 15_000
        };

        // Without a user name the mail is sent unauthenticated, and the password is ignored.
        if (!string.IsNullOrEmpty(_settings.User))
        {
            client.Credentials = new NetworkCredential(_settings.User, _settings.Password);
        }

        await client.SendMailAsync(mail, cancellationToken);
    }
}
