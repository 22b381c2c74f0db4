namespace NetProxy.PluginApi
{
    /// <summary>
    /// <para>
    /// Indicates the change kind for shared facilities and settings.
    /// </para>
    /// </summary>
    public enum NpChangeKind
    {
        /// <summary>
        /// <para>
        /// The configuration value has been added or set for the first time.
        /// </para>
        /// </summary>
        Added = 0,

        /// <summary>
        /// <para>
        /// The configuration value has been modified.
        /// </para>
        /// </summary>
        Changed = 1,

        /// <summary>
        /// <para>
        /// The configuration value has been removed or reset to default.
        /// </para>
        /// </summary>
        Deleted = 2,
    }
}
