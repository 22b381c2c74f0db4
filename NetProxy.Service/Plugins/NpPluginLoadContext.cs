using System.Reflection;
using System.Runtime.Loader;

namespace NetProxy.Service.Plugins
{
    /// <summary>
    /// A collectible <see cref="AssemblyLoadContext"/> for one plug-in - the uploaded assembly, plus
    /// its own dependencies. The plug-in and everything it loads lives here, so when the plug-in is
    /// updated, enabled or disabled, the whole context can be <c>Unload</c>ed and the memory given
    /// back (once nothing else references the instances - the host drops those instances on this
    /// side at the same time).
    /// <para>
    /// The plug-in API and this library are always the ones shipped with the service: sharing them
    /// with the default context keeps <see cref="NetProxy.PluginApi.NpPlugin"/> compatible between the two,
    /// and means a plug-in does not need to copy the API assembly into its own folder.
    /// </para>
    /// </summary>
    internal sealed class NpPluginLoadContext : AssemblyLoadContext
    {
        /// <summary>
        /// Resolves the plug-in's dependencies from the .deps.json next to the plug-in file.
        /// </summary>
        private readonly AssemblyDependencyResolver _resolver;

        public NpPluginLoadContext(string pluginPath)
            : base(name: $"NetProxyPlugin:{Path.GetFileName(pluginPath)}", isCollectible: true)
        {
            _resolver = new AssemblyDependencyResolver(pluginPath);
        }

        /// <summary>Loads the plug-in's assembly from its file (the bytes are loaded first - see below).</summary>
        /// <remarks>
        /// The file is read into memory, so loading the assembly does not lock it on disk - that is
        /// what allows a plug-in file to be replaced while the service keeps running (the old context
        /// is unloaded, the new file is loaded into a new context).
        /// </remarks>
        public Assembly LoadPlugin(string path)
        {
            // The bytes are loaded from memory, so the assembly's Location is empty, and the
            // resolver, not the assembly, has to be used to find its dependencies.
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            return LoadFromStream(stream);
        }

        protected override Assembly? Load(AssemblyName assemblyName)
        {
            //  The API and the library come from the service's own folder, so the plug-in shares one
            //  set with the service, rather than shipping copies of its own.
            if (assemblyName.Name == "NetProxy.PluginApi"
                || assemblyName.Name == "NetProxy.Library")
            {
                // Returning null hands resolution to the default context, so NpPlugin is the same
                // type on both sides and the host's type checks and casts succeed.
                return null;
            }

            //  Everything else comes from the plug-in's folder (or, for a framework assembly, the
            //  shared framework, which the context already knows how to resolve).
            string? path = _resolver.ResolveAssemblyToPath(assemblyName);
            // A null result falls back to the default context, which resolves framework
            // assemblies.
            return path is null ? null : LoadFromAssemblyPath(path);
        }
    }
}
