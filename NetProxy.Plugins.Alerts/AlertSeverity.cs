namespace NetProxy.Plugins.Alerts;

/// <summary>How bad an alert is.</summary>
public enum AlertSeverity { Information, Warning, Critical, Recovered }
