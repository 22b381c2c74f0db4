using NetProxy.Library;
using NetProxy.Library.Payloads.Routing;
using NetProxy.Library.Utilities;
using Newtonsoft.Json;
using NTDLS.Persistence;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace NetProxy.Service.Proxy
{
    internal sealed class NpCertificateManager : IDisposable
    {
        /// <summary>
        /// How long a changed file has to stay unchanged before it is loaded. A write to a file is not atomic, and writes made here do not settle instantly.
        /// </summary>
        private static readonly TimeSpan _settleTime = TimeSpan.FromSeconds(3);
        /// <summary>
        /// After a failed load, the file is tried again after this interval, up to MaxRetries
        /// times.
        /// </summary>
        private static readonly TimeSpan _retryTime = TimeSpan.FromSeconds(10);
        /// <summary>
        /// This is the interval between the checks that catch changes FileSystemWatcher missed.
        /// </summary>
        private static readonly TimeSpan _pollTime = TimeSpan.FromSeconds(30);
        private const int MaxRetries = 6;

        /// <summary>
        /// An X509Certificate2 must be replaced by loading it again, so one that is being replaced must live long enough for the connections using it to finish.
        /// </summary>
        private static readonly TimeSpan _disposeDelay = TimeSpan.FromMinutes(10);

        /// <summary>
        /// _lock guards _entries and _byName. It is held only briefly and never while a file is
        /// being loaded.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// _saveLock keeps saves to one at a time. Upsert, Delete and ReplaceAll also call Save, so
        /// a caller must not hold _lock when it starts.
        /// </summary>
        private readonly object _saveLock = new();
        private Timer? _pollTimer;

        private List<Entry> _entries = [];
        private Dictionary<string, Entry> _byName = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The proxies, so that the certificates they use can be found. Given by the proxy manager, because the names of the certificates are stored in the proxies.
        /// </summary>
        public Func<IEnumerable<NpProxyConfiguration>> Proxies { get; set; } = () => Array.Empty<NpProxyConfiguration>();

        /// <summary>
        /// Called after a certificate is renamed, so that the proxies using it can be given its new name.
        /// </summary>
        public Action<string, string> Renamed { get; set; } = (_, _) => { };

        /// <summary>
        /// The path of a certificate's file as the service sees it. The service may be running from a different folder than the management tool, so a relative path is taken from the folder the service is running from.
        /// </summary>
        private static string ResolvePath(string path)
        {
            // A relative path such as "certs\site.pfx" is taken from AppContext.BaseDirectory.
            // GetFullPath then removes any ".." segments, so the watcher and the stamp see one
            // path.
            return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(AppContext.BaseDirectory, path));
        }

        /// <summary>
        /// When a file was last changed and how big it is, so that a file written at the same time can be told apart from one that was not.
        /// </summary>
        private static (DateTime time, long length) Stamp(string path)
        {
            try
            {
                var info = new FileInfo(path);
                // A missing or unreadable file gets a stamp that no existing file can have, so
                // deleting or creating the file always counts as a change.
                return info.Exists ? (info.LastWriteTimeUtc, info.Length) : (DateTime.MinValue, -1);
            }
            catch
            {
                return (DateTime.MinValue, -1);
            }
        }

        /// <summary>
        /// Gets a certificate by name. Returns null when there is no such certificate, or when it could not be loaded.
        /// </summary>
        public X509Certificate2? Get(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            Entry? entry;
            lock (_lock)
            {
                // The name is trimmed but compared without case, so " Web" finds "web".
                _byName.TryGetValue(name.Trim(), out entry);
            }

            return entry?.Certificate;
        }

        /// <summary>
        /// Whether a certificate with this name is set up, whether or not it could be loaded.
        /// </summary>
        public bool Exists(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            lock (_lock)
            {
                return _byName.ContainsKey(name.Trim());
            }
        }

        /// <summary>
        /// Why a certificate could not be used, or null when there is no problem.
        /// </summary>
        public string? GetProblem(string name)
        {
            Entry? entry;
            lock (_lock)
            {
                _byName.TryGetValue(name.Trim(), out entry);
            }

            if (entry == null)
            {
                return $"The TLS certificate '{name}' is not set up for the service.";
            }

            if (entry.Certificate != null)
            {
                return null;
            }

            return $"The TLS certificate '{name}' ('{entry.FullPath}') could not be loaded: {entry.Error}";
        }

        /// <summary>
        /// Loads the certificates from disk and watches their files for changes.
        /// </summary>
        public void Start()
        {
            ReadFromDisk(out var configurations, out var hasPlainTextSecrets);

            var entries = new List<Entry>();
            foreach (var configuration in configurations)
            {
                entries.Add(CreateEntry(configuration));
            }

            Entry[] replaced;
            lock (_lock)
            {
                // The lists are swapped under the lock, but the old entries are disposed outside
                // it, so Get is not held up while watchers and timers are torn down.
                replaced = _entries.ToArray();
                _entries = entries;
                _byName = Index(entries);
            }

            foreach (var entry in replaced)
            {
                entry.Dispose();
            }

            // Saving writes the plain-text passwords back to the file protected.
            if (hasPlainTextSecrets)
            {
                Save();
            }

            if (entries.Count > 0)
            {
                Singletons.Logging.Write(NpLogging.Severity.Info, $"Loaded {entries.Count(o => o.Certificate != null)} of {entries.Count} certificates.");
            }

            // Any earlier timer is disposed first, so calling Start again does not leave two
            // timers polling.
            _pollTimer?.Dispose();
            _pollTimer = new Timer(_ => Poll(), null, _pollTime, _pollTime);
        }

        private static Dictionary<string, Entry> Index(IEnumerable<Entry> entries)
        {
            var index = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                // If two entries share a name, the later one is the one the index finds.
                index[entry.Configuration.Name] = entry;
            }
            return index;
        }

        private static Entry CreateEntry(NpCertificateConfiguration configuration)
        {
            var entry = new Entry(configuration);
            if (entry.Load() == false)
            {
                Singletons.Logging.Write(NpLogging.Severity.Warning, $"Certificate '{configuration.Name}': the file '{entry.FullPath}' could not be loaded: {entry.Error}");
            }

            entry.StartWatching();
            return entry;
        }

        /// <summary>
        /// Checks the certificates' files. FileSystemWatcher can miss changes, for example over the network.
        /// </summary>
        private void Poll()
        {
            // The entries are copied under the lock and polled outside it, so reading file stamps
            // does not block Get.
            Entry[] entries;
            lock (_lock)
            {
                entries = _entries.ToArray();
            }

            foreach (var entry in entries)
            {
                entry.Poll();
            }
        }

        public void Dispose()
        {
            _pollTimer?.Dispose();
            _pollTimer = null;

            lock (_lock)
            {
                foreach (var entry in _entries)
                {
                    entry.Dispose();
                }

                _entries = [];
                _byName = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            }
        }

        private static void ReadFromDisk(out List<NpCertificateConfiguration> configurations, out bool hasPlainTextSecrets)
        {
            configurations = CommonApplicationData.LoadFromDisk(Singletons.ConfigurationName, new List<NpCertificateConfiguration>())!;

            hasPlainTextSecrets = false;
            foreach (var configuration in configurations)
            {
                // In memory, passwords are always plain text, and a value that cannot be
                // unprotected becomes empty. plainTextFound reports a password that was stored
                // unprotected.
                configuration.Password = SecretProtector.Unprotect(configuration.Password, $"the password of certificate '{configuration.Name}'", out var plainTextFound) ?? string.Empty;
                hasPlainTextSecrets |= plainTextFound;
            }
        }

        /// <summary>
        /// The names of the certificates the configuration file has, or none when it cannot be read.
        /// </summary>
        public List<string> ReadNamesFromDisk()
        {
            try
            {
                ReadFromDisk(out var configurations, out _);
                return configurations.Select(o => o.Name).ToList();
            }
            catch { return []; }
        }

        /// <summary>
        /// Encrypting writes the file back to disk, so the writes are made one at a time, and the entries are read when the write starts so that a later write is the one left on disk.
        /// </summary>
        private void Save()
        {
            // _saveLock is always taken before _lock and never the other way round. A snapshot is
            // taken under _lock, and the file is written outside it.
            lock (_saveLock)
            {
                try
                {
                    List<NpCertificateConfiguration> configurations;
                    lock (_lock)
                    {
                        // Copies are saved, so the protected password never replaces the plain one
                        // that the live configuration needs for loading.
                        configurations = _entries.Select(o => new NpCertificateConfiguration
                        {
                            Id = o.Configuration.Id,
                            Name = o.Configuration.Name,
                            Description = o.Configuration.Description,
                            Path = o.Configuration.Path,
                            Password = SecretProtector.Protect(o.Configuration.Password) ?? string.Empty,
                        }).ToList();
                    }

                    CommonApplicationData.SaveToDisk(Singletons.ConfigurationName, configurations);
                }
                catch (Exception ex)
                {
                    Singletons.Logging.Write("Failed to save the certificates", ex);
                }
            }
        }

        #region Management.

        /// <summary>
        /// The certificates with their problems.
        /// </summary>
        public List<NpCertificateGridItem> GetGridItems()
        {
            Entry[] entries;
            lock (_lock)
            {
                entries = _entries.ToArray();
            }

            var proxies = Proxies().ToList();

            var result = new List<NpCertificateGridItem>();
            foreach (var entry in entries)
            {
                var item = new NpCertificateGridItem
                {
                    Id = entry.Configuration.Id,
                    Name = entry.Configuration.Name,
                    Description = entry.Configuration.Description,
                    Path = entry.Configuration.Path,
                    Password = entry.Configuration.Password,
                    Error = entry.Error,
                    UsedBy = FindUsers(proxies, entry.Configuration.Name),
                };

                //The certificate itself is the source of truth, so that this reflects what is actually being presented rather than what is on disk.
                if (entry.Certificate is { } certificate)
                {
                    item.IsLoaded = true;
                    item.Subject = certificate.Subject;
                    item.Thumbprint = certificate.Thumbprint;
                    item.NotAfterUtc = certificate.NotAfter.ToUniversalTime();
                    // The days are rounded down. For example, 2.7 days left gives 2, and a
                    // certificate that expired 0.3 days ago gives -1.
                    item.DaysLeft = (int)Math.Floor((certificate.NotAfter.ToUniversalTime() - DateTime.UtcNow).TotalDays);
                }

                result.Add(item);
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Whether a certificate is used by a proxy, whether that proxy takes it for every address or only those answering on one name.
        /// </summary>
        private static bool Uses(NpProxyConfiguration proxy, string name)
        {
            // Names are trimmed and compared ordinally without case, as the index does, so " Web "
            // in a proxy matches the certificate "web".
            return string.Equals(proxy.TlsCertificate?.Trim(), name, StringComparison.OrdinalIgnoreCase)
                || proxy.HostNames.Any(o => string.Equals(o.TlsCertificate?.Trim(), name, StringComparison.OrdinalIgnoreCase));
        }

        private static List<string> FindUsers(IEnumerable<NpProxyConfiguration> proxies, string name)
        {
            return proxies.Where(o => Uses(o, name)).Select(o => o.Name).OrderBy(o => o, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns null when the certificate was accepted, or why it was not. Loading the file while the lock is held would block every handshake while the file is read.
        /// </summary>
        public string? Upsert(NpCertificateConfiguration configuration, out string? loadError, out bool created)
        {
            loadError = null;
            created = true;

            // Null fields become empty strings, and the name and path are trimmed, so the checks
            // below and the name lookups see the same text that gets saved.
            configuration.Name = configuration.Name?.Trim() ?? string.Empty;
            configuration.Path = configuration.Path?.Trim() ?? string.Empty;
            configuration.Description = configuration.Description?.Trim() ?? string.Empty;
            configuration.Password ??= string.Empty;

            if (configuration.Name.Length == 0)
            {
                return "The certificate needs a name.";
            }

            if (configuration.Path.Length == 0)
            {
                return "The certificate needs a PFX file.";
            }

            Entry? existing;
            string? renamedFrom = null;
            lock (_lock)
            {
                // A name must be unique among the other entries. Comparing Ids lets an entry keep
                // its own name, or change only the case of its name.
                if (_entries.Any(o => o.Configuration.Id != configuration.Id && o.Configuration.Name.Equals(configuration.Name, StringComparison.CurrentCultureIgnoreCase)))
                {
                    return $"There is already a certificate named '{configuration.Name}'.";
                }

                existing = _entries.FirstOrDefault(o => o.Configuration.Id == configuration.Id);
                if (existing != null)
                {
                    created = false;
                    renamedFrom = existing.Configuration.Name;
                }
            }

            //Loading the certificate is the test of whether it can be used. A certificate that cannot be loaded is still kept, because the file may be put in place or its password changed afterwards.
            var entry = CreateEntry(configuration);
            loadError = entry.Certificate == null ? entry.Error : null;

            lock (_lock)
            {
                // The list can have changed between the two locks, so the old entry is looked up
                // again. If it is gone (-1), the new entry is appended.
                var index = existing != null ? _entries.IndexOf(existing) : -1;

                if (index >= 0)
                {
                    _entries[index] = entry;
                }
                else
                {
                    _entries.Add(entry);
                }

                _byName = Index(_entries);
            }

            // The old entry is disposed only after it has left the list and the index, so Get no
            // longer returns it. Its certificate is still disposed only after the delay.
            existing?.Dispose();

            // This comparison is ordinal, so a rename that changes only the case of the name is
            // still passed on to the proxies.
            if (renamedFrom != null && renamedFrom.Equals(configuration.Name, StringComparison.Ordinal) == false)
            {
                Renamed(renamedFrom, configuration.Name);
            }

            Save();
            return null;
        }

        public string? Delete(Guid id, out bool found)
        {
            Entry? entry;
            lock (_lock)
            {
                entry = _entries.FirstOrDefault(o => o.Configuration.Id == id);
            }

            found = entry != null;
            if (entry == null)
            {
                return null;
            }

            //Deleting a certificate that a proxy still uses would stop that proxy from working at its next service start, while its configuration still said it should. So the delete is refused with the proxies it is used by named.
            var users = FindUsers(Proxies(), entry.Configuration.Name);
            if (users.Count > 0)
            {
                return $"The certificate '{entry.Configuration.Name}' is used by {string.Join(", ", users.Select(o => $"'{o}'"))}. Change those proxies first.";
            }

            lock (_lock)
            {
                _entries.Remove(entry);
                _byName = Index(_entries);
            }

            entry.Dispose();
            Save();
            return null;
        }

        public void ReplaceAll(IEnumerable<NpCertificateConfiguration> configurations)
        {
            // The configurations are loaded before the lock is taken, for the same reason given on
            // Upsert.
            var entries = configurations.Select(CreateEntry).ToList();

            Entry[] replaced;
            lock (_lock)
            {
                replaced = _entries.ToArray();
                _entries = entries;
                _byName = Index(entries);
            }

            foreach (var entry in replaced)
            {
                entry.Dispose();
            }

            Save();
        }

        /// <summary>
        /// A certificate that is unchanged in the file is carried over untouched, so that its watcher and its loaded certificate are not lost.
        /// </summary>
        public FileReloadResult ReloadFromDisk(bool dryRun, IEnumerable<NpProxyConfiguration>? desiredProxies = null)
        {
            var result = new FileReloadResult();

            List<NpCertificateConfiguration> configurations;
            try
            {
                ReadFromDisk(out configurations, out _);
            }
            catch (Exception ex)
            {
                result.Problems.Add("The certificate file could not be read: " + ex.GetBaseException().Message);
                return result;
            }

            Entry[] current;
            lock (_lock)
            {
                current = _entries.ToArray();
            }

            //A file with no certificates would take them all away, which a proxy still needs. Refused rather than treated as someone deleting them, so that a mistake does not do something that cannot be taken back.
            if (configurations.Count == 0 && current.Length != 0)
            {
                result.Problems.Add("The certificate file has no certificates, which is probably a mistake (delete the certificates with the cert remove command if you mean it).");
                return result;
            }

            var matches = new Dictionary<NpCertificateConfiguration, Entry>();
            var taken = new HashSet<Entry>();

            foreach (var certificate in configurations)
            {
                // The first pass matches by Id, so an entry keeps its watcher and certificate even
                // when it has been renamed in the file. The taken set stops two configurations
                // that share an Id from claiming the same entry.
                var entry = current.FirstOrDefault(o => o.Configuration.Id == certificate.Id && !taken.Contains(o));
                if (entry != null)
                {
                    matches[certificate] = entry;
                    taken.Add(entry);
                }
            }

            foreach (var certificate in configurations.Where(o => matches.ContainsKey(o) == false))
            {
                // The second pass is only for configurations whose Id matched nothing, such as
                // ones written by hand without an Id. These are matched by name to an entry that
                // is still unclaimed.
                var entry = current.FirstOrDefault(o => taken.Contains(o) == false && o.Configuration.Name.Equals(certificate.Name, StringComparison.CurrentCultureIgnoreCase));
                if (entry != null)
                {
                    // The name-matched configuration takes over the existing Id. This keeps the Id
                    // stable, and it keeps an Id difference alone from making the JSON comparison
                    // below count it as changed.
                    certificate.Id = entry.Configuration.Id;
                    matches[certificate] = entry;
                    taken.Add(entry);
                }
            }

            foreach (var certificate in configurations)
            {
                if (string.IsNullOrWhiteSpace(certificate.Name) || string.IsNullOrWhiteSpace(certificate.Path))
                {
                    result.Problems.Add($"Certificate '{certificate.Name}': it needs a name and a PFX file.");
                }
                else if (configurations.Count(o => string.Equals(o.Name, certificate.Name, StringComparison.CurrentCultureIgnoreCase)) > 1)
                {
                    result.Problems.Add($"There is more than one certificate named '{certificate.Name}'.");
                }
            }

            // Current entries that no configuration in the file claimed are the ones that would be
            // removed.
            var removed = current.Where(o => taken.Contains(o) == false).ToList();
            // When the proxies that are about to take effect are given, removal is checked against
            // them instead of the ones running now.
            var proxies = (desiredProxies ?? Proxies()).ToList();
            foreach (var entry in removed)
            {
                var users = FindUsers(proxies, entry.Configuration.Name);
                if (users.Count > 0)
                {
                    result.Problems.Add($"Certificate '{entry.Configuration.Name}' cannot be removed: {string.Join(", ", users.Select(o => $"'{o}'"))} use it.");
                }
            }

            if (result.Problems.Count > 0)
            {
                return result;
            }

            var added = configurations.Where(o => matches.ContainsKey(o) == false).ToList();
            //A certificate's password takes effect only if the certificate is loaded again, so a password changed in the file counts as a change even when the file itself has not moved.
            var changed = configurations.Where(o => matches.TryGetValue(o, out var entry) && JsonConvert.SerializeObject(entry.Configuration) != JsonConvert.SerializeObject(o)).ToList();

            result.Changes.AddRange(removed.Select(o => $"Certificate '{o.Configuration.Name}': removed."));
            result.Changes.AddRange(changed.Select(o => $"Certificate '{o.Name}': changed."));
            result.Changes.AddRange(added.Select(o => $"Certificate '{o.Name}': added."));

            // A dry run stops here, after the problems have been checked and the changes listed,
            // so it reports exactly what a real run would do. A run with no changes also leaves
            // the entries and the file untouched.
            if (dryRun || result.Changes.Count == 0)
            {
                return result;
            }

            // The old names come from the matched entries, so they must be read here, before those
            // entries are replaced in the list.
            var renamed = changed.Where(o => string.Equals(matches[o].Configuration.Name, o.Name, StringComparison.Ordinal) == false).Select(o => (from: matches[o].Configuration.Name, to: o.Name)).ToList();

            var entries = new List<Entry>();
            foreach (var certificate in configurations)
            {
                // Only unchanged matches are carried over as they are. Changed and added
                // configurations get a new entry, which loads and watches the file again.
                entries.Add(matches.TryGetValue(certificate, out var entry) && changed.Contains(certificate) == false ? entry : CreateEntry(certificate));
            }

            lock (_lock)
            {
                _entries = entries;
                _byName = Index(entries);
            }

            //The previously selected instance can still be needed by a handshake that picked it up before the replacement, so it is disposed after a delay rather than immediately.
            foreach (var entry in removed.Concat(changed.Select(o => matches[o])))
            {
                entry.Dispose();
            }

            foreach (var (from, to) in renamed)
            {
                Renamed(from, to);
            }

            Save();
            return result;
        }

        /// <summary>
        /// A certificate and its file.
        /// </summary>
        private sealed class Entry : IDisposable
        {
            private FileSystemWatcher? _watcher;
            private Timer? _settleTimer;
            private (DateTime time, long length) _stamp;
            private X509Certificate2? _certificate;
            private int _retries;
            private bool _disposed;

            public NpCertificateConfiguration Configuration { get; }
            public string FullPath { get; }
            public X509Certificate2? Certificate => Volatile.Read(ref _certificate);

            /// <summary>
            /// Held while the file is being loaded, so that a change being reloaded cannot be made to load twice.
            /// </summary>
            private readonly object _reloadLock = new();

            /// <summary>
            /// Why the certificate could not be loaded from its file. Replaced as a whole, so that it can be read without locking while handshakes are using the certificate.
            /// </summary>
            public string Error { get; private set; } = string.Empty;

            public Entry(NpCertificateConfiguration configuration)
            {
                Configuration = configuration;
                FullPath = ResolvePath(configuration.Path);
            }

            /// <summary>
            /// Loads the certificate from its file and keeps it if it works. A certificate that could not be loaded leaves the previous one in use.
            /// </summary>
            public bool Load()
            {
                lock (_reloadLock)
                {
                    var stamp = Stamp(FullPath);
                    try
                    {
                        // An empty password is passed as null, meaning the PFX has no password.
                        var certificate = X509CertificateLoader.LoadPkcs12FromFile(FullPath, string.IsNullOrEmpty(Configuration.Password) ? null : Configuration.Password, X509KeyStorageFlags.DefaultKeySet);
                        // The stamp is taken before the file is read. A write that lands during
                        // the read leaves the file's stamp different from _stamp, so the next poll
                        // or event still reloads it.
                        _stamp = stamp;
                        Error = string.Empty;
                        Replace(certificate);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Error = ex.GetBaseException().Message;
                        return false;
                    }
                }
            }

            private void Replace(X509Certificate2 certificate)
            {
                // Readers take the certificate through Volatile.Read without a lock, so the new
                // one is published in a single atomic swap. The old one is not disposed until
                // _disposeDelay has passed, because a handshake may already hold it.
                var old = Interlocked.Exchange(ref _certificate, certificate);
                if (old != null)
                {
                    Task.Delay(_disposeDelay).ContinueWith(_ => old.Dispose());
                }
            }

            public void StartWatching()
            {
                try
                {
                    // The watcher covers only this one file name in its folder, so changes to
                    // other files in the folder do not trigger a reload.
                    _watcher = new FileSystemWatcher(Path.GetDirectoryName(FullPath)!, Path.GetFileName(FullPath))
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                        EnableRaisingEvents = true,
                    };

                    _watcher.Changed += (_, _) => Changed();
                    _watcher.Created += (_, _) => Changed();
                    _watcher.Renamed += (_, _) => Changed();
                    _watcher.Deleted += (_, _) => Changed();
                    // An error means events may have been lost, so it is handled as a change, and
                    // the stamp check in Reload then decides whether anything needs loading.
                    _watcher.Error += (_, _) => Changed();
                }
                catch (Exception ex)
                {
                    Singletons.Logging.Write(NpLogging.Severity.Warning, $"Certificate '{Configuration.Name}': the file '{FullPath}' cannot be watched ({ex.Message}). It is checked every {_pollTime.TotalSeconds:0} seconds instead.");
                }

                // The timer is created disarmed. Only Changed arms it, and each new change pushes
                // the load back by the settle time.
                _settleTimer = new Timer(_ => Reload(), null, Timeout.Infinite, Timeout.Infinite);
            }

            /// <summary>
            /// Checks the file, for changes that FileSystemWatcher did not report.
            /// </summary>
            public void Poll()
            {
                var stamp = Stamp(FullPath);
                // Poll calls Changed only when the stamp differs. A failed load leaves _stamp at
                // its old value, so a file that cannot be loaded is handed to Changed again on
                // every poll, which resets the retries.
                if (stamp != _stamp)
                {
                    Changed();
                }
            }

            private void Changed()
            {
                lock (_reloadLock)
                {
                    // An event or poll that reaches an entry after Dispose has nothing to re-arm.
                    if (_disposed)
                    {
                        return;
                    }

                    //Starting again with a patience of its own, so that reloading a file that is still being written cannot use up the retries before it has been given a fair settle time.
                    _retries = 0;
                    // Re-arming replaces any pending due time, so a burst of events produces one
                    // reload, made 3 seconds after the last event.
                    _settleTimer?.Change(_settleTime, Timeout.InfiniteTimeSpan);
                }
            }

            private void Reload()
            {
                lock (_reloadLock)
                {
                    // A settle timer callback can already be queued when Dispose runs. This check,
                    // made under the same lock that Dispose uses to set the flag, stops that late
                    // callback from loading a certificate into a disposed entry.
                    if (_disposed)
                    {
                        return;
                    }

                    var stamp = Stamp(FullPath);
                    // _stamp is only updated by a successful load. An equal stamp therefore means
                    // the file is the one already loaded, and a file that failed to load still
                    // differs, so it is retried.
                    if (stamp == _stamp)
                    {
                        return;
                    }

                    // This is recorded before loading, so the warning can say whether a previous
                    // certificate is still being presented.
                    var hadCertificate = Certificate != null;

                    if (Load())
                    {
                        Singletons.Logging.Write(NpLogging.Severity.Info, $"Certificate '{Configuration.Name}': the file was reloaded. New connections use it.");
                        return;
                    }

                    //The file may not be finished being written. Retried with patience rather than given up on - an error is shown when the certificate is not there at all, but a proxy that works and starts failing is much worse.
                    if (_retries++ < MaxRetries)
                    {
                        _settleTimer?.Change(_retryTime, Timeout.InfiniteTimeSpan);
                        return;
                    }

                    Singletons.Logging.Write(NpLogging.Severity.Warning, $"Certificate '{Configuration.Name}': the changed file cannot be used{(hadCertificate ? ", so the previous certificate stays in use" : string.Empty)}. {Error}");
                }
            }

            public void Dispose()
            {
                // The flag is set under _reloadLock, so a reload already in progress finishes
                // first, and no reload starts after this point.
                lock (_reloadLock)
                {
                    _disposed = true;
                }

                _watcher?.Dispose();
                _settleTimer?.Dispose();

                var certificate = Interlocked.Exchange(ref _certificate, null);
                if (certificate != null)
                {
                    Task.Delay(_disposeDelay).ContinueWith(_ => certificate.Dispose());
                }
            }
        }

        /// <summary>
        /// What reconciling the certificates with the file changed, or why it could not.
        /// </summary>
        public sealed class FileReloadResult
        {
            public List<string> Changes { get; } = [];
            public List<string> Problems { get; } = [];
        }
    }
}
