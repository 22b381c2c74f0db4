using NetProxy.Library.Payloads.Routing;
using NetProxy.Library.Utilities;
using NetProxy.PluginApi;
using System.Reflection;

namespace NetProxy.Service.Plugins
{
    /// <summary>
    /// One plugin that this service has in memory - the configuration it was loaded from, the
    /// instance running in it (null when it could not be loaded), and the hooks that it overrides.
    /// </summary>
    internal sealed class NpLoadedPlugin(NpPluginConfiguration configuration) : INpPluginHost
    {
        /// <summary>
        /// Plug-ins that declare an ApiVersion above this value are refused at load time; those
        /// that declare none, or a lower one, are loaded.
        /// </summary>
        private const int HostApiVersion = NpPluginApiInfo.Version;

        private NpPluginLoadContext? _context;

        /// <summary>
        /// Names of the NpPlugin virtual "On..." methods this plug-in's class overrides, so the
        /// host can skip hooks it does not handle. Reset to empty on every unload.
        /// </summary>
        private HashSet<string> _handled = [];

        /// <summary>
        /// When a failure was last logged for this plugin - a plugin that is failing on every packet
        /// would otherwise flood the log, so failures are reported at most once per interval.
        /// </summary>
        private long _lastFailureLogTicks;

        /// <summary>
        /// With a five-second interval, a plug-in failing on every packet produces at most about
        /// twelve log lines a minute.
        /// </summary>
        private static readonly TimeSpan _failureLogInterval = TimeSpan.FromSeconds(5);

        /// <summary>The configuration that this plugin was loaded from.</summary>
        public NpPluginConfiguration Configuration { get; } = configuration;

        /// <summary>The instance of the plug-in, or null if the plug-in no longer exists or could not be loaded.</summary>
        public NpPlugin? Instance { get; private set; }

        /// <summary>The plug-in's information attribute, if the plug-in declares one.</summary>
        public NpPluginAttribute? Info { get; private set; }

        /// <summary>When the plugin was last ticked (or started, before it has ever been ticked).</summary>
        public DateTime LastTickUtc { get; set; } = DateTime.UtcNow;

        /// <summary>True if the plug-in is loaded and running.</summary>
        public bool IsLoaded => Instance is not null;

        /// <summary>Why the plug-in is not loaded, or empty if it is.</summary>
        public string LoadError { get; private set; } = string.Empty;

        #region INpPluginHost.

        public string InstanceName => Configuration.Name;

        public IReadOnlyDictionary<string, string> Settings => Configuration.Settings;

        public string DataDirectory
        {
            get
            {
                // The folder is keyed by the configuration Id in "N" format (32 hex digits, no
                // dashes), so renaming the plug-in keeps its data.
                var path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Singletons.ConfigurationName, "Plugins", Configuration.Id.ToString("N"));

                // CreateDirectory does nothing when the folder already exists, so every read of
                // this property makes sure the folder is there.
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public void Log(NpPluginLogLevel level, string message)
        {
            // Any level not listed here, including values outside the enum, is logged as an error.
            var severity = level switch
            {
                NpPluginLogLevel.Verbose => NpLogging.Severity.Verbose,
                NpPluginLogLevel.Information => NpLogging.Severity.Info,
                NpPluginLogLevel.Warning => NpLogging.Severity.Warning,
                _ => NpLogging.Severity.Error,
            };

            Singletons.Logging.Write(severity, $"[Plugin '{Configuration.Name}'] {message}");
        }

        public bool Handles(string hook)
            => _handled.Contains(hook);

        #endregion

        #region Loading.

        /// <summary>
        /// Loads the plug-in's assembly in a collectible context and creates the instance, calling
        /// <see cref="NpPlugin.Attach"/>. On any problem the plugin is left unloaded, and the error
        /// message is stored in <see cref="LoadError"/>.
        /// </summary>
        public void Load()
        {
            // Cleared first so a reload that fails part way never leaves the previous instance or
            // error showing.
            Instance = null;
            LoadError = string.Empty;

            try
            {
                var path = Path.IsPathRooted(Configuration.AssemblyPath)
                    ? Configuration.AssemblyPath
                    : Path.Combine(AppContext.BaseDirectory, Configuration.AssemblyPath);

                // A blank path is checked here, after Combine, because combining a blank path with
                // the base directory yields the directory itself, which File.Exists reports as
                // missing anyway; the message then shows the resolved path.
                if (string.IsNullOrWhiteSpace(Configuration.AssemblyPath) || File.Exists(path) == false)
                {
                    throw new FileNotFoundException($"The plug-in file '{path}' was not found.");
                }

                _context = new NpPluginLoadContext(path);
                var assembly = _context.LoadPlugin(path);

                Type? type;
                if (string.IsNullOrWhiteSpace(Configuration.TypeName))
                {
                    // When no type is configured, the first public, non-abstract NpPlugin class in
                    // the assembly is used; with several such classes, which one is first depends
                    // on reflection order.
                    type = assembly.GetExportedTypes().FirstOrDefault(
                        o => o.IsAbstract == false && typeof(NpPlugin).IsAssignableFrom(o))
                        ?? throw new InvalidOperationException("The assembly has no public plug-in class (a class that derives from NpPlugin).");
                }
                else
                {
                    type = assembly.GetType(Configuration.TypeName.Trim())
                        ?? throw new InvalidOperationException($"The class '{Configuration.TypeName}' was not found in the assembly.");
                }

                // Needed for the configured-type branch, where GetType can return any class,
                // including an abstract one.
                if (typeof(NpPlugin).IsAssignableFrom(type) == false || type.IsAbstract)
                {
                    throw new InvalidOperationException($"'{type.FullName}' is not a plug-in class (it has to derive from NpPlugin).");
                }

                //  If the plug-in declares the API version that it was written for, and it is newer
                //  than this service implements, it is not safe to load it, so this is checked before
                //  the instance is even created.
                var info = type.GetCustomAttribute<NpPluginAttribute>();
                if (info is not null && info.ApiVersion > HostApiVersion)
                {
                    throw new InvalidOperationException(
                        $"The plug-in was written for version {info.ApiVersion} of the plug-in API, and this service has version {HostApiVersion}.");
                }

                if (Activator.CreateInstance(type) is not NpPlugin instance)
                {
                    throw new InvalidOperationException($"'{type.FullName}' could not be created.");
                }

                // Attach runs before the instance is published, so a throw here goes to the catch
                // and leaves Instance null.
                instance.Attach(this);

                //  A hook counts as handled when the plug-in's class resolves the method to a
                //  declaration other than the one in NpPlugin itself.
                _handled = typeof(NpPlugin).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Where(o => o.IsVirtual && o.Name.StartsWith("On"))
                    .Where(o => type.GetMethod(o.Name)?.DeclaringType != typeof(NpPlugin))
                    .Select(o => o.Name)
                    .ToHashSet();

                // Info and Instance are set last, so IsLoaded only turns true once every step
                // above has succeeded.
                Info = info;
                Instance = instance;
            }
            catch (Exception ex)
            {
                LoadError = ex.GetBaseException().Message;
                Singletons.Logging.Write(NpLogging.Severity.Warning,
                    $"Plugin '{Configuration.Name}' could not be loaded: {LoadError}");

                // Unload also drops a context that was created before the failure, so a failed
                // load keeps no assembly in memory.
                Unload();
            }
        }

        /// <summary>Starts a loaded plug-in (<see cref="NpPlugin.OnServiceStartingAsync"/>).</summary>
        public async Task StartAsync()
        {
            if (Instance is null)
            {
                return;
            }

            try
            {
                // Starting gets four times the per-call timeout, never less than one second; for
                // example, a 200 ms timeout gives 1000 ms and a 500 ms timeout gives 2000 ms.
                using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(Math.Max(1000, Configuration.TimeoutMilliseconds * 4)));
                await Instance.OnServiceStartingAsync(cancel.Token).AsTask().WaitAsync(cancel.Token);
            }
            catch (Exception ex)
            {
                LoadError = $"The plug-in failed to start: {ex.GetBaseException().Message}";
                Singletons.Logging.Write(NpLogging.Severity.Warning,
                    $"Plugin '{Configuration.Name}': {LoadError}");
                Unload();
            }
        }

        /// <summary>Stops a loaded plug-in (<see cref="NpPlugin.OnServiceStoppingAsync"/>) - always unloads it.</summary>
        public async Task StopAsync()
        {
            if (Instance is not null)
            {
                // The stop hook runs under the normal call timeout; whether it succeeds, times out
                // or throws, the unload below still happens.
                await RunAsync(nameof(NpPlugin.OnServiceStoppingAsync), static async (plugin, cancel)
                    => await plugin.OnServiceStoppingAsync(cancel));
            }

            Unload();
        }

        /// <summary>
        /// Runs a hook that returns no value under the plugin's timeout. Returns true if the call
        /// completed.
        /// </summary>
        public async ValueTask<bool> RunAsync(string hook, Func<NpPlugin, CancellationToken, ValueTask> call)
            => (await RunAsync(hook, async (plugin, cancel) =>
            {
                await call(plugin, cancel);
                return true;
            })).Occurred;

        /// <summary>
        /// Runs the instance under the plugin's timeout. Returns false (and keeps going) if the
        /// plug-in is no longer loaded, times out or throws - one misbehaving plug-in must not be
        /// able to delay, or break, the whole service.
        /// </summary>
        public async ValueTask<(bool Occurred, T?)> RunAsync<T>(string hook, Func<NpPlugin, CancellationToken, ValueTask<T>> call)
        {
            // Instance is read once, so a concurrent Unload cannot null it between the check and
            // the call.
            var instance = Instance;
            if (instance is null)
            {
                return (false, default);
            }

            // The timeout is never below 10 ms, so a zero or negative setting does not cancel
            // every call at once.
            var timeout = TimeSpan.FromMilliseconds(Math.Max(10, Configuration.TimeoutMilliseconds));
            var cancel = new CancellationTokenSource(timeout);
            try
            {
                var async = call(instance, cancel.Token);

                T? result;
                // A hook that finishes synchronously returns its result directly, which skips
                // allocating a Task for the common fast path.
                if (async.IsCompletedSuccessfully)
                {
                    result = async.Result;
                    cancel.Dispose();
                }
                else
                {
                    // WaitAsync throws TimeoutException when the hook ignores the token, so the
                    // caller stops waiting even if the plug-in's work goes on running.
                    result = await async.AsTask().WaitAsync(timeout);
                    cancel.Dispose();
                }

                return (true, result);
            }
            catch (TimeoutException)
            {
                // Cancelled rather than disposed, so a hook still running sees its token
                // cancelled; the source is not disposed on this path.
                cancel.Cancel();
                LogFailure(hook, $"took longer than {timeout.TotalMilliseconds:n0} ms");
                return (false, default);
            }
            catch (Exception ex)
            {
                cancel.Dispose();
                LogFailure(hook, ex.GetBaseException().Message);
                return (false, default);
            }
        }

        private void Unload()
        {
            Instance = null;
            _handled = [];

            try
            {
                // Unload only starts collection; the memory is freed once nothing still references
                // the context's types or instances.
                _context?.Unload();
            }
            catch
            {
                //  Unloading the context may fail - a service that keeps running is more important
                //  than cleaning up one more context.
            }

            _context = null;
        }

        private void LogFailure(string hook, string problem)
        {
            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(in _lastFailureLogTicks);

            // Only the thread whose CompareExchange succeeds writes the line; others racing within
            // the same interval drop their message instead of logging twice.
            if (now - last >= _failureLogInterval.Ticks
                && Interlocked.CompareExchange(ref _lastFailureLogTicks, now, last) == last)
            {
                Singletons.Logging.Write(NpLogging.Severity.Warning,
                    $"Plugin '{Configuration.Name}' failed in {hook}: {problem}.");
            }
        }

        #endregion
    }
}
