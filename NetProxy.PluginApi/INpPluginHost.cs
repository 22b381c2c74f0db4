using System.Collections.Generic;

namespace NetProxy.PluginApi
{
    /// <summary>
    /// <para>
    /// Represents the host of a plugin.
    /// </para>
    /// </summary>
    /// <remarks>
    /// <para>
    /// A plugin can grab an instance of <see cref="INpPluginHost"/> from the constructor and use it to query plugin
    /// settings and to log information.
    /// </para>
    /// </remarks>
    public interface INpPluginHost
    {
        /// <summary>
        /// <para>
        /// The name of the instance of the proxy, which the plugin was loaded by.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// The name is configured in the NetProxy monitor application and may be useful for implementing plugins,
        /// which should be specific to one or more instances of NetProxy.
        /// </para>
        /// </remarks>
        string InstanceName { get; }

        /// <summary>
        /// <para>
        /// The key/value pairs representing the plugin's settings configured in NetProxy monitor.
        /// </para>
        /// </summary>
        IReadOnlyDictionary<string, string> Settings { get; }

        /// <summary>
        /// <para>
        /// The path of a directory, where the plugin can store data.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// The plugin is free to read and write to the directory path, which it returns.
        /// </para>
        /// </remarks>
        string DataDirectory { get; }

        /// <summary>
        /// <para>
        /// Writes information to the log of the NetProxy instance.
        /// </para>
        /// </summary>
        /// <param name="level">
        /// <para>
        /// The message's <see cref="NpPluginLogLevel"/>.
        /// </para>
        /// </param>
        /// <param name="message">
        /// <para>
        /// The text to be written to the log.
        /// </para>
        /// </param>
        void Log(NpPluginLogLevel level, string message);
    }
}
