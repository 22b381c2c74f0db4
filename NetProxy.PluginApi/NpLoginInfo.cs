namespace NetProxy.PluginApi
{
    /// <summary>
    /// <para>
    /// Describes a login to the management interface.
    /// See <see cref="NpPlugin.OnManagementLoginAsync"/>.
    /// </para>
    /// </summary>
    /// <param name="UserName">
    /// <para>
    /// The name of the user trying to log in.
    /// </para>
    /// </param>
    /// <param name="Succeeded">
    /// <para>
    /// Indicates, whether the client used the correct password.
    /// </para>
    /// </param>
    public sealed record NpLoginInfo(string UserName, bool Succeeded);
}
