/*
 * Keeps the service's list of plugins, read from and written to the plugin configuration file, and
 * keeps each entry's running instance in step with its settings. Operations that start, stop or
 * replace plugins run one at a time under an async gate. A separate lock guards only the list
 * itself, so readers such as ForService, ForProxy, GetGridItems and the tick loop take a quick
 * snapshot without waiting for a plugin to start or stop. Each edit that changes the list ends
 * with Save, which writes the configurations in list order. StartAsync creates the tick loop, and
 * StopAsync cancels that loop before stopping the plugins.
 */
using Newtonsoft.Json;
using NetProxy.Library.Payloads.Routing;
using NetProxy.Library.Utilities;
using NTDLS.Persistence;

namespace NetProxy.Service.Plugins
{
    /// <summary>
    /// Loads, starts, stops and stores the plugins.
    /// </summary>
    internal sealed class NpPluginManager
    {
        /// <summary>
        /// Serialises the operations that start or stop plugins. A SemaphoreSlim is needed because
        /// those operations await while holding it, which a lock statement cannot do.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        /// <summary>
        /// Guards reads and writes of _plugins. It is held only for quick list work and never
        /// across an await, so readers don't wait on plugin start-up.
        /// </summary>
        private readonly object _listLock = new();
        /// <summary>
        /// Replaced whole by StartAsync, ReplaceAllAsync and ReloadFromDiskAsync, and edited in
        /// place by UpsertAsync, DeleteAsync and MoveAsync, in every case under _listLock.
        /// </summary>
        private List<NpLoadedPlugin> _plugins = [];
        /// <summary>
        /// Cancelled by StopAsync to end the tick loop.
        /// </summary>
        private CancellationTokenSource? _tickStop;
        private Task? _tickTask;

        public async Task StartAsync()
        {
            await _gate.WaitAsync();

            try
            {
                // Reads the saved configurations before any plugin is created.
                var configurations = CommonApplicationData.LoadFromDisk(Singletons.ConfigurationName, new List<NpPluginConfiguration>());

                var loaded = new List<NpLoadedPlugin>();
                foreach (var configuration in configurations)
                {
                    // Each entry is awaited, so one plugin's start finishes before the next
                    // begins, in file order.
                    loaded.Add(await CreateAsync(configuration));
                }

                lock (_listLock)
                {
                    // The new list is published in a single assignment, so readers see either the
                    // old list or the complete new one.
                    _plugins = loaded;
                }

                // Logs only when there are entries. For example, three entries where two report
                // IsLoaded log "Loaded 2 of 3 plugins."
                if (loaded.Count > 0)
                {
                    Singletons.Logging.Write(NpLogging.Severity.Info,
                        $"Loaded {loaded.Where(o => o.IsLoaded).Count()} of {loaded.Count} plugins.");
                }
            }
            finally
            {
                _gate.Release();
            }

            // The loop starts after the list is in place and the gate is released, so its first
            // snapshot already holds the loaded plugins.
            _tickStop = new CancellationTokenSource();
            _tickTask = Task.Run(() => TickLoopAsync(_tickStop.Token));
        }

        public async Task StopAsync()
        {
            // Cancelling first keeps the loop from starting new ticks on plugins that are about to
            // stop. Errors are swallowed so shutdown always continues.
            try { _tickStop?.Cancel(); } catch { }
            // Waits at most five seconds for the loop to end. A timeout or fault is ignored, and
            // the plugins are stopped anyway.
            try { if (_tickTask != null) await _tickTask.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }

            // Taking the gate makes the stop wait for any upsert, delete or reload that is in
            // progress.
            await _gate.WaitAsync();

            try
            {
                NpLoadedPlugin[] plugins;
                lock (_listLock)
                {
                    // Works on a snapshot so the list lock isn't held while each plugin's stop is
                    // awaited.
                    plugins = _plugins.ToArray();
                }

                foreach (var plugin in plugins)
                {
                    await plugin.StopAsync();
                }
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Loads a plugin and starts is, if it is enabled.
        /// </summary>
        private static async Task<NpLoadedPlugin> CreateAsync(NpPluginConfiguration configuration)
        {
            // A disabled configuration still gets an entry, but it is not loaded. It stays in the
            // list, is saved, and shows in the grid.
            var plugin = new NpLoadedPlugin(configuration);

            if (configuration.Enabled)
            {
                // Load comes before StartAsync, so starting always works on a loaded plugin.
                plugin.Load();
                await plugin.StartAsync();
            }

            return plugin;
        }

        private void Save()
        {
            // Failures are logged, not thrown. An operation that has already changed the running
            // plugins still returns its normal result when the file can't be written.
            try
            {
                List<NpPluginConfiguration> configurations;

                lock (_listLock)
                {
                    // The configurations are copied under the lock and written outside it, so disk
                    // I/O never blocks readers.
                    configurations = _plugins.Select(o => o.Configuration).ToList();
                }

                CommonApplicationData.SaveToDisk(Singletons.ConfigurationName, configurations);
            }
            catch (Exception ex)
            {
                Singletons.Logging.Write("Failed to save the plugins", ex);
            }
        }

        /// <summary>
        /// Calls all of the "tick" notifications that are due.
        /// </summary>
        private async Task TickLoopAsync(CancellationToken stop)
        {
            // Due ticks are checked once a second, so a gap between ticks can exceed a plugin's
            // interval by up to about a second.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));

            try
            {
                // When stop is cancelled, WaitForNextTickAsync throws OperationCanceledException,
                // which ends the loop in the catch below.
                while (await timer.WaitForNextTickAsync(stop))
                {
                    NpLoadedPlugin[] plugins;

                    lock (_listLock)
                    {
                        plugins = _plugins.ToArray();
                    }

                    foreach (var plugin in plugins)
                    {
                        var interval = plugin.Instance?.TickInterval;
                        // Skips a plugin that has no instance, reports no interval, or doesn't
                        // handle OnTickAsync.
                        if (interval == null || (plugin.Handles("OnTickAsync") == false))
                        {
                            continue;
                        }

                        // For example, with a 10-second interval and a last tick 9.4 seconds ago,
                        // the plugin waits for a later beat.
                        if ((DateTime.UtcNow - plugin.LastTickUtc) < interval)
                        {
                            continue;
                        }

                        // Recorded when the tick is started, so the interval is measured from one
                        // tick's start to the next.
                        plugin.LastTickUtc = DateTime.UtcNow;

                        // Started without being awaited, through a one-plugin set, so a slow
                        // plugin doesn't delay the others or the next beat.
                        new NpPluginSet([plugin]).TickAsync(plugin).AsTask();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                /// The service is stopping.
            }
        }

        /// <summary>
        /// The loaded and started plugins.
        /// </summary>
        public NpPluginSet ForService()
        {
            lock (_listLock)
            {
                // An empty list returns the shared empty set. Otherwise the set holds only plugins
                // that report IsLoaded, in list order.
                return _plugins.Count == 0 ? NpPluginSet.Empty : new NpPluginSet(_plugins.Where(o => o.IsLoaded));
            }
        }

        /// <summary>
        /// A set of the enabled plugins of a proxy.
        /// </summary>
        public NpPluginSet ForProxy(NpProxyConfiguration proxy)
        {
            // A proxy with no plugin ids gets the empty set without taking the lock.
            if (proxy.PluginIds.Count == 0)
            {
                return NpPluginSet.Empty;
            }

            lock (_listLock)
            {
                // The set keeps the manager's list order, not the order of proxy.PluginIds.
                return new NpPluginSet(_plugins.Where(o => o.IsLoaded && proxy.PluginIds.Contains(o.Configuration.Id)));
            }
        }

        /// <summary>
        /// The plugins for a management dialog.
        /// </summary>
        public List<NpPluginGridItem> GetGridItems()
        {
            lock (_listLock)
            {
                // Each row is built under the lock. Plugin details come back as empty strings when
                // Info is null.
                return _plugins.Select(o => new NpPluginGridItem
                {
                    Id = o.Configuration.Id,
                    Name = o.Configuration.Name,
                    Description = o.Configuration.Description,
                    Enabled = o.Configuration.Enabled,
                    AssemblyPath = o.Configuration.AssemblyPath,
                    TypeName = o.Configuration.TypeName,
                    Settings = new(o.Configuration.Settings),
                    TimeoutMilliseconds = o.Configuration.TimeoutMilliseconds,
                    IsLoaded = o.IsLoaded,
                    LoadError = o.LoadError,
                    PluginName = o.Info?.Name ?? string.Empty,
                    PluginVersion = o.Info?.Version ?? string.Empty,
                    PluginDescription = o.Info?.Description ?? string.Empty,
                    PluginAuthor = o.Info?.Author ?? string.Empty,
                }).ToList();
            }
        }

        /// <summary>
        /// Returns null on success, or a message when nothing was changed. An Id already in the
        /// list replaces that entry; a new Id appends one.
        /// </summary>
        public async Task<string?> UpsertAsync(NpPluginConfiguration configuration)
        {
            // Trimming and clamping change the caller's object before validation, so they stick
            // even when a message is returned. For example, a TimeoutMilliseconds of 0 becomes 10,
            // and 900000 becomes 600000.
            configuration.Name = configuration.Name.Trim();
            configuration.AssemblyPath = configuration.AssemblyPath.Trim();
            configuration.TypeName = configuration.TypeName.Trim();
            configuration.TimeoutMilliseconds = Math.Clamp(configuration.TimeoutMilliseconds, 10, 600000);

            if (configuration.Name.Length == 0)
                return "The plugin needs a name.";
            if (configuration.AssemblyPath.Length == 0)
                return "The plugin needs an assembly (.dll).";

            await _gate.WaitAsync();

            try
            {
                NpLoadedPlugin? existing;

                lock (_listLock)
                {
                    // Names must be unique, ignoring case, among other ids. The entry being edited
                    // may keep its own name.
                    if (_plugins.Any(o => o.Configuration.Id != configuration.Id
                        && o.Configuration.Name.Equals(configuration.Name, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        return $"There is already a plugin named '{configuration.Name}'.";
                    }

                    existing = _plugins.FirstOrDefault(o => o.Configuration.Id == configuration.Id);
                }

                if (existing != null)
                {
                    // The old instance is stopped before the new one is created, so the two never
                    // run side by side.
                    await existing.StopAsync();
                }

                var plugin = await CreateAsync(configuration);

                lock (_listLock)
                {
                    // The position is looked up again after the awaits. A null index fails the
                    // index >= 0 test, so a new id is appended while an existing entry keeps its
                    // place.
                    int? index = existing == null ? null : _plugins.IndexOf(existing);

                    if (index >= 0)
                    {
                        _plugins[index.Value] = plugin;
                    }
                    else
                    {
                        _plugins.Add(plugin);
                    }
                }

                Save();
                return null;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Returns false, without saving, when no entry has the id.
        /// </summary>
        public async Task<bool> DeleteAsync(Guid id)
        {
            await _gate.WaitAsync();

            try
            {
                NpLoadedPlugin? plugin;

                lock (_listLock)
                {
                    plugin = _plugins.FirstOrDefault(o => o.Configuration.Id == id);
                    if (plugin == null)
                        return false;

                    // The entry leaves the list before it is stopped, so readers stop handing it
                    // out while the stop is awaited.
                    _plugins.Remove(plugin);
                }

                await plugin.StopAsync();

                Save();
                return true;
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task ReplaceAllAsync(IEnumerable<NpPluginConfiguration> configurations)
        {
            await _gate.WaitAsync();

            try
            {
                NpLoadedPlugin[] old;
                lock (_listLock)
                {
                    old = _plugins.ToArray();
                }
                // Every old plugin is stopped before any new one is created. Until the new list is
                // published, readers still see the stopped entries.
                foreach (var plugin in old)
                {
                    await plugin.StopAsync();
                }

                var loaded = new List<NpLoadedPlugin>();
                foreach (var configuration in configurations)
                {
                    loaded.Add(await CreateAsync(configuration));
                }

                lock (_listLock)
                {
                    _plugins = loaded;
                }

                Save();
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Moves a plugin one place in the running order, towards the front when direction &lt; 0.
        /// </summary>
        public async Task MoveAsync(Guid id, int direction)
        {
            await _gate.WaitAsync();

            try
            {
                lock (_listLock)
                {
                    var at = _plugins.FindIndex(o => o.Configuration.Id == id);
                    // Math.Sign reduces any direction to a single step. For example, direction -7
                    // at index 2 swaps with index 1. A missing id (at is -1) or a step past either
                    // end returns without saving.
                    var to = at + Math.Sign(direction);

                    if (at < 0 || to < 0 || to >= _plugins.Count)
                        return;

                    (_plugins[at], _plugins[to]) = (_plugins[to], _plugins[at]);
                }

                Save();
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// The result of reloading the plugins from their file.
        /// </summary>
        public sealed class FileReloadResult
        {
            /// <summary>
            /// Any Problems mean no plugin was touched. Changes lists what a reload did, or in a
            /// dry run what it would do.
            /// </summary>
            public List<string> Changes { get; } = [];
            public List<string> Problems { get; } = [];
        }

        /// <summary>
        /// Makes the running plugins agree with the plugin file.
        /// A plugin that is unchanged keeps its running state.
        /// </summary>
        public async Task<FileReloadResult> ReloadFromDiskAsync(bool dryRun)
        {
            var result = new FileReloadResult();

            List<NpPluginConfiguration> desired;
            try
            {
                // The file is read before the gate is taken, and a read error becomes a Problem
                // rather than an exception.
                desired = CommonApplicationData.LoadFromDisk(Singletons.ConfigurationName, new List<NpPluginConfiguration>());
            }
            catch (Exception ex)
            {
                result.Problems.Add($"The plugin file could not be read: {ex.GetBaseException().Message}");
                return result;
            }

            await _gate.WaitAsync();

            try
            {
                NpLoadedPlugin[] current;
                lock (_listLock)
                {
                    current = _plugins.ToArray();
                }

                // An empty file is refused only while plugins are running. With none running, the
                // reload simply finds no changes.
                if (desired.Count == 0 && current.Length != 0)
                {
                    result.Problems.Add("The plugin file has no plugins, which is probably a mistake (delete the plugins with the plugin remove command if you mean it).");
                    return result;
                }

                var taken = new HashSet<NpLoadedPlugin>();
                var matches = new Dictionary<NpPluginConfiguration, NpLoadedPlugin>();

                /// A running plugin is matched to a listed plugin by the same id,
                /// or, failing that, by the same name.
                foreach (var plugin in desired)
                {
                    // Id matching runs for every entry first, so the name pass can't claim a
                    // plugin whose id another entry lists. The taken set lets each running plugin
                    // match one entry at most. A second entry with the same id is left for the
                    // name pass or becomes an addition.
                    var match = current.FirstOrDefault(o => o.Configuration.Id == plugin.Id && taken.Contains(o) == false);
                    if (match != null)
                    {
                        matches[plugin] = match;
                        taken.Add(match);
                    }
                }

                foreach (var plugin in desired.Where(o => matches.ContainsKey(o) == false))
                {
                    var match = current.FirstOrDefault(o => taken.Contains(o) == false
                        && o.Configuration.Name.Equals(plugin.Name, StringComparison.CurrentCultureIgnoreCase));
                    if (match != null)
                    {
                        /// The id will follow the plugin when the file is saved.
                        plugin.Id = match.Configuration.Id;
                        matches[plugin] = match;
                        taken.Add(match);
                    }
                }

                // Validation comes after matching, but any problem returns before a plugin is
                // stopped or created. Names that differ only by case, such as "Log" and "log", add
                // one message for each entry.
                foreach (var plugin in desired)
                {
                    if (string.IsNullOrWhiteSpace(plugin.Name) || string.IsNullOrWhiteSpace(plugin.AssemblyPath))
                    {
                        result.Problems.Add($"Plugin '{plugin.Name}': it needs a name and an assembly.");
                    }
                    else if (desired.Count(o => string.Equals(o.Name, plugin.Name, StringComparison.CurrentCultureIgnoreCase)) > 1)
                    {
                        result.Problems.Add($"There is more than one plugin named '{plugin.Name}'.");
                    }
                }

                if (result.Problems.Count > 0)
                {
                    return result;
                }

                var removed = current.Where(o => taken.Contains(o) == false).ToList();
                var added = desired.Where(o => matches.ContainsKey(o) == false).ToList();
                // A match counts as changed when its JSON differs from the running configuration.
                // A name match has just taken the running id, so a different id alone isn't a
                // change.
                var changed = desired.Where(plugin =>
                    matches.TryGetValue(plugin, out var match)
                    && JsonConvert.SerializeObject(match.Configuration) != JsonConvert.SerializeObject(plugin)).ToList();
                // Order is compared only when nothing was added or removed, since only then do
                // both sides hold the same ids. For example, running A,B against a file listing
                // B,A reports a new order.
                var reordered = removed.Count == 0 && added.Count == 0
                    && desired.Select(o => o.Id).SequenceEqual(current.Select(o => o.Configuration.Id)) == false;

                result.Changes.AddRange(removed.Select(o => $"Plugin '{o.Configuration.Name}': removed."));
                result.Changes.AddRange(changed.Select(o => $"Plugin '{o.Name}': changed."));
                result.Changes.AddRange(added.Select(o => $"Plugin '{o.Name}': added."));
                if (reordered)
                {
                    result.Changes.Add("Plugins: new order.");
                }

                // A dry run returns the same Changes without touching any plugin.
                if (dryRun)
                {
                    return result;
                }

                // Removed plugins stop first, then changed ones, then additions start.
                foreach (var plugin in removed)
                {
                    await plugin.StopAsync();
                }

                var replacements = new Dictionary<NpLoadedPlugin, NpLoadedPlugin>();
                // Each changed plugin is stopped and recreated from its file entry before the
                // next. A match that is unchanged keeps its running instance.
                foreach (var plugin in changed)
                {
                    var existing = matches[plugin];
                    await existing.StopAsync();
                    replacements[existing] = await CreateAsync(plugin);
                }

                var created = new Dictionary<NpPluginConfiguration, NpLoadedPlugin>();
                foreach (var plugin in added)
                {
                    created[plugin] = await CreateAsync(plugin);
                }

                lock (_listLock)
                {
                    var rebuilt = new List<NpLoadedPlugin>();
                    // The rebuilt list follows file order, using the replacement for changed
                    // entries and the running instance for unchanged ones.
                    foreach (var configuration in desired)
                    {
                        // Added plugins are looked up by their entry, as two entries may share an
                        // id. Every other entry is certain to have a match, because an entry is
                        // either matched or added.
                        if (created.TryGetValue(configuration, out var fresh))
                        {
                            rebuilt.Add(fresh);
                            continue;
                        }

                        var match = matches[configuration];
                        rebuilt.Add(replacements.TryGetValue(match, out var replaced) ? replaced : match);
                    }

                    _plugins = rebuilt;
                }

                // Saving writes the file back with the ids that name matching took from running
                // plugins.
                Save();
                return result;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Restarts a plugin with its current settings.
        /// </summary>
        public async Task<bool> ReloadAsync(Guid id)
        {
            NpPluginConfiguration? configuration;
            lock (_listLock)
            {
                // The entry's own configuration object is passed on, so UpsertAsync sees the same
                // Id and replaces the entry in place.
                configuration = _plugins.FirstOrDefault(o => o.Configuration.Id == id)?.Configuration;
            }

            // A missing id, or any message from UpsertAsync, gives false. Otherwise the plugin has
            // been stopped and recreated, and the list saved.
            return configuration != null && await UpsertAsync(configuration) == null;
        }
    }
}
