namespace NetProxy.PluginApi
{
    /// <summary>
    /// <para>
    /// Provides information about the NetProxy Plugin API in this library.
    /// </para>
    /// </summary>
    public static class NpPluginApiInfo
    {
        /// <summary>
        /// <para>
        /// The plugin API version represented by this library.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// Currently, 1 is the only supported plugin API version.
        /// </para>
        /// </remarks>
        public const int Version = 1;
    }
}
