namespace NetProxy.PluginApi
{
    /// <summary>
    /// <para>
    /// Level of log message severity.
    /// </para>
    /// </summary>
    public enum NpPluginLogLevel
    {
        /// <summary>
        /// <para>
        /// Indicates, that the message contains verbose data.
        /// </para>
        /// </summary>
        Verbose = 0,

        /// <summary>
        /// <para>
        /// Indicates, that the message contains general information.
        /// </para>
        /// </summary>
        Information = 1,

        /// <summary>
        /// <para>
        /// Indicates, that the message contains a warning.
        /// </para>
        /// </summary>
        Warning = 2,

        /// <summary>
        /// <para>
        /// Indicates, that the message contains an error.
        /// </para>
        /// </summary>
        Error = 3,
    }
}
