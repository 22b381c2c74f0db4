namespace NetProxy.Plugins.Alerts;

/// <summary>How bad an alert is.</summary>
public enum AlertSeverity { Information, Warning, Critical, Recovered }

/// <summary>Where alerts are sent to.</summary>
internal interface IAlertChannel
{
    string Name { get; }

    /// <summary>
    /// Channels take the message and the source name; cancellation stops a send in progress.
    /// </summary>
    Task SendAsync( AlertMessage alert, string source, CancellationToken cancellationToken );
}
