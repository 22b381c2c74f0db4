namespace NetProxy.PluginApi
{
    /// <summary>
    /// <para>
    /// Describes the password authentication of the proxy.
    /// See <see cref="IPasswordAuthenticationPluginV1.GetPasswordAsync"/>.
    /// </para>
    /// </summary>
    /// <param name="UserName">
    /// <para>
    /// The name of the user trying to log in (or empty, if the connection was not made using
    /// <see cref="NpProxyProtocolVersion.Socks5"/>).
    /// </para>
    /// </param>
    /// <param name="Succeeded">
    /// <para>
    /// Indicates, whether the client used the correct password (or what the plugin decided).
    /// </para>
    /// </param>
    public sealed record NpLoginInfo(string UserName, bool Succeeded);
}
