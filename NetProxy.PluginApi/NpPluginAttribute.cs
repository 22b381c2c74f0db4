using System;

namespace NetProxy.PluginApi;

/// <summary>
/// Marks a class as a NetProxy plugin.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public sealed class NpPluginAttribute : Attribute
{
	/// <summary>
	/// Only Name is required; the other properties get defaults and can be set as named attribute
	/// arguments.
	/// </summary>
	public NpPluginAttribute(string name)
	{
		Name = name;
		Version = "1.0";
		Description = string.Empty;
		Author = string.Empty;
		// Defaults to the API version this assembly was compiled with, not the host's runtime
		// version.
		ApiVersion = NpPluginApiInfo.Version;
	}

	/// <summary>Unique, short, stable identifier.</summary>
	public string Name { get; }

	public string Version { get; set; }
	public string Description { get; set; }
	public string Author { get; set; }

	/// <summary>Plugin API version the plugin was built against.</summary>
	public int ApiVersion { get; set; }
}
