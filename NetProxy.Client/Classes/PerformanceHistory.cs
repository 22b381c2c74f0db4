/*
 * Keeps a rolling history of throughput and connection counts, both for each proxy and combined,
 * by turning cumulative byte counters into per-second rates. Add takes one stats snapshot and
 * records a combined sample under Guid.Empty plus one sample for each entry. It then drops the
 * series of any id missing from that snapshot.
 */
using NetProxy.Library.Payloads;

namespace NetProxy.Client.Classes
{
    public class PerformanceHistory
    {
        private class Series
        {
            public readonly List<PerformanceSample> Samples = [];
            public ulong LastBytesSent;
            public ulong LastBytesReceived;
            public DateTime? LastTime;
        }

        private readonly Dictionary<Guid, Series> _series = [];

        public static readonly Guid All = Guid.Empty;

        public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

        public void Add(IReadOnlyList<NpProxyGridStats> statistics, DateTime time)
        {
            // The combined byte totals use Aggregate with a ulong seed because Enumerable.Sum has
            // no ulong overload.
            AddSample(All, time, statistics.Aggregate(0UL, (sum, o) => sum + o.BytesWritten),
                statistics.Aggregate(0UL, (sum, o) => sum + o.BytesRead),
                statistics.Sum(o => o.CurrentConnections));

            foreach (var statistic in statistics)
            {
                AddSample(statistic.Id, time, statistic.BytesWritten, statistic.BytesRead, statistic.CurrentConnections);
            }

            var ids = statistics.Select(o => o.Id).ToHashSet();

            // The keys are copied with ToList first, because removing from a Dictionary while
            // enumerating it throws.
            foreach (var stale in _series.Keys.Where(o => o != All && !ids.Contains(o)).ToList())
            {
                _series.Remove(stale);
            }
        }

        private void AddSample(Guid key, DateTime time, ulong bytesSent, ulong bytesReceived, int connections)
        {
            if (!_series.TryGetValue(key, out var series))
            {
                series = new Series();
                _series.Add(key, series);
            }

            double sendRate = 0, receiveRate = 0;

            // The rate is the counter delta divided by elapsed seconds, so 10,000 rising to 25,000
            // over 5 s gives 3,000 bytes/s. A counter that goes down yields 0. A time not after
            // the last one adds no sample, but the stored counters still move.
            if (series.LastTime is DateTime last && time > last)
            {
                var seconds = (time - last).TotalSeconds;

                sendRate = bytesSent >= series.LastBytesSent ? (bytesSent - series.LastBytesSent) / seconds : 0;
                receiveRate = bytesReceived >= series.LastBytesReceived ? (bytesReceived - series.LastBytesReceived) / seconds : 0;

                series.Samples.Add(new PerformanceSample(time, sendRate, receiveRate, connections));
            }
            else if (series.LastTime is null)
            {
                // The first sample of a series has no earlier counters, so its rates are zero.
                series.Samples.Add(new PerformanceSample(time, 0, 0, connections));
            }

            series.LastBytesSent = bytesSent;
            series.LastBytesReceived = bytesReceived;
            series.LastTime = time;

            // Samples are kept for five seconds beyond Window.
            var oldest = time - Window - TimeSpan.FromSeconds(5);
            series.Samples.RemoveAll(o => o.Time < oldest);
        }

        public IReadOnlyList<PerformanceSample> Get(Guid key)
            => _series.TryGetValue(key, out var series) ? series.Samples : [];

        public void Clear() => _series.Clear();
    }
}
