using NetProxy.Library.Utilities;
using NTDLS.Persistence;
using System.Text.Json;

namespace NetProxy.Service.Proxy;

/// <summary>
/// Plain records with settable properties so they can be serialized.
/// </summary>
public class NpEndpointStatisticsRecord
{
    public Guid EndpointId { get; set; }
    public ulong TotalConnections { get; set; }
    public ulong BytesRead { get; set; }
    public ulong BytesWritten { get; set; }
}

public class NpProxyStatisticsRecord
{
    public Guid ProxyId { get; set; }
    public ulong TotalConnections { get; set; }
    public ulong BytesRead { get; set; }
    public ulong BytesWritten { get; set; }
    public List<NpEndpointStatisticsRecord> Endpoints { get; set; } = [];

    /// <summary>
    /// Used only to age out proxies that are gone, and left out of the comparison that decides
    /// whether to write.
    /// </summary>
    public DateTime CapturedUtc { get; set; }
}

/// <summary>
/// The connection and traffic counts of each proxy and endpoint, kept on disk and put back when the service
/// starts, so that neither forgets them when it is serviced or started again.
/// </summary>
internal sealed class NpStatisticsStore : IDisposable
{
    /// <summary>
    /// How long to keep the figures of a proxy that is no longer configured, in case it comes back.
    /// </summary>
    private static readonly TimeSpan _keepGone = TimeSpan.FromMinutes(5);

    private readonly object _lock = new();
    private readonly object _saveLock = new();

    private Dictionary<Guid, NpProxyStatisticsRecord> _records = [];
    private Func<IEnumerable<NpProxy>> _proxies = () => [];
    private Timer? _timer;
    private string _lastWritten = string.Empty;

    /// <summary>
    /// Reads the figures off the disk, or starts from nothing if there are none or they cannot be read.
    /// </summary>
    public void Load()
    {
        try
        {
            var records = CommonApplicationData.LoadFromDisk(Singletons.ConfigurationName, new List<NpProxyStatisticsRecord>());

            lock (_lock)
            {
                // If an id appears more than once in the file, the first record wins.
                _records = records.GroupBy(o => o.ProxyId).ToDictionary(o => o.Key, o => o.First());
            }
        }
        catch (Exception ex)
        {
            Singletons.Logging.Write("The statistics could not be read, so they start from zero", ex);

            lock (_lock)
            {
                _records = [];
            }
        }
    }

    /// <summary>
    /// Begins writing the figures off at regular intervals as well as when the store is disposed.
    /// </summary>
    public void Start(Func<IEnumerable<NpProxy>> proxies)
    {
        // Save calls this each time. Until Start is called it yields no proxies.
        _proxies = proxies;

        _timer?.Dispose();
        var interval = TimeSpan.FromSeconds(120);
        // The first save comes after 120 seconds, then every 120 seconds after that.
        _timer = new Timer(_ => Save(), null, interval, interval);
    }

    /// <summary>
    /// Puts back the figures this proxy had when they were last captured.
    /// </summary>
    public void Restore(NpProxy proxy)
    {
        NpProxyStatisticsRecord? record;

        lock (_lock)
        {
            _records.TryGetValue(proxy.Configuration.Id, out record);
        }

        if (record == null)
        {
            return;
        }

        proxy.Statistics.Restore(record.TotalConnections, record.BytesRead, record.BytesWritten);

        // Saved figures for endpoints that are no longer configured are skipped.
        var endpointIds = proxy.Configuration.Endpoints.Collection.Select(o => o.Id).ToHashSet();

        foreach (var saved in record.Endpoints.Where(o => endpointIds.Contains(o.EndpointId)))
        {
            proxy.EndpointStatistics.GetOrAdd(saved.EndpointId, _ => new())
                .Restore(saved.TotalConnections, saved.BytesRead, saved.BytesWritten);
        }
    }

    /// <summary>
    /// Captures the figures of this proxy and its endpoints.
    /// </summary>
    public void Capture(NpProxy proxy)
    {
        var record = new NpProxyStatisticsRecord
        {
            ProxyId = proxy.Configuration.Id,
            TotalConnections = proxy.Statistics.TotalConnections,
            BytesRead = proxy.Statistics.BytesRead,
            BytesWritten = proxy.Statistics.BytesWritten,
            CapturedUtc = DateTime.UtcNow,

            Endpoints = proxy.EndpointStatistics.Select(o => new NpEndpointStatisticsRecord
            {
                EndpointId = o.Key,
                TotalConnections = o.Value.TotalConnections,
                BytesRead = o.Value.BytesRead,
                BytesWritten = o.Value.BytesWritten
            }).ToList()
        };

        lock (_lock)
        {
            // Replaces the whole record, so endpoints missing from this capture are dropped from
            // it.
            _records[record.ProxyId] = record;
        }
    }

    /// <summary>
    /// Captures the figures of every proxy that exists and writes them to the disk.
    /// </summary>
    public void Save()
    {
        // _saveLock keeps timer saves and the save on dispose from overlapping. _lock is held only
        // briefly, so Capture and Restore are not held up by the disk write.
        lock(_saveLock)
        {
            try
            {
                var proxies = _proxies().ToList();

                foreach(var proxy in proxies)
                {
                    Capture(proxy);
                }

                List<NpProxyStatisticsRecord> snapshot;

                lock (_lock)
                {
                    //  Drop the figures of proxies that are gone for good, which is what a proxy that has
                    //  stayed deleted long enough is.
                    var liveIds = proxies.Select(o => o.Configuration.Id).ToHashSet();

                    // Copied to a list first because the dictionary cannot change while it is
                    // being enumerated. A proxy gone for six minutes is dropped; one gone for four
                    // is kept.
                    foreach (var record in _records.Values.Where(o => !liveIds.Contains(o.ProxyId) && DateTime.UtcNow - o.CapturedUtc > _keepGone).ToList())
                    {
                        _records.Remove(record.ProxyId);
                    }

                    snapshot = _records.Values.OrderBy(o => o.ProxyId).ToList();
                }

                //  The figures only move while traffic does, so when they have not there is nothing to write.
                var serialized = JsonSerializer.Serialize(snapshot.Select(o => new
                {
                    o.ProxyId,
                    o.TotalConnections,
                    o.BytesRead,
                    o.BytesWritten,
                    o.Endpoints
                }));

                // Because CapturedUtc is not compared, a newer capture time alone never causes a
                // write.
                if (serialized == _lastWritten)
                {
                    return;
                }

                CommonApplicationData.SaveToDisk(Singletons.ConfigurationName, snapshot);

                // Updated only after the write succeeds, so a failed write is tried again on the
                // next save.
                _lastWritten = serialized;
            }
            catch (Exception ex)
            {
                Singletons.Logging.Write("Failed to save the statistics", ex);
            }
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;

        // The timer is disposed first so this last save is not followed by another timer save.
        Save();
    }
}
