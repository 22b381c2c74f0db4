namespace NetProxy.Service.Proxy;

/// <summary>
/// The connection and traffic counts of one endpoint.
/// </summary>
public class NpProxyEndpointStatistics
{
    /// <summary>
    /// Counts are signed longs so Interlocked can update them; the public getters cast them to
    /// ulong.
    /// </summary>
    private long _totalConnections;
    private int _currentConnections;
    private long _bytesRead;
    private long _bytesWritten;
    /// <summary>
    /// UTC ticks of the last failure. Zero means there has been none, which LastFailure turns into
    /// null.
    /// </summary>
    private long _lastFailureTicks;

    /// <summary>
    /// The total number of connections made to this endpoint since the proxy was last serviced.
    /// </summary>
    public ulong TotalConnections => (ulong)Interlocked.Read(ref _totalConnections);

    /// <summary>
    /// The number of connections to this endpoint that are live right now.
    /// </summary>
    public int CurrentConnections => Volatile.Read(ref _currentConnections);

    /// <summary>
    /// The total number of bytes that have come from this endpoint since the proxy was last serviced.
    /// </summary>
    public ulong BytesRead => (ulong)Interlocked.Read(ref _bytesRead);

    /// <summary>
    /// The total number of bytes that have gone to this endpoint since the proxy was last serviced.
    /// </summary>
    public ulong BytesWritten => (ulong)Interlocked.Read(ref _bytesWritten);

    /// <summary>
    /// When the last failure of this endpoint started, or null if it has not failed.
    /// </summary>
    public DateTime? LastFailure
    {
        get
        {
            var ticks = Interlocked.Read(ref _lastFailureTicks);
            return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// Overwrites the totals rather than adding to them, and leaves the current count and failure
    /// time alone. Each field is set on its own, so a reader may see some of them updated and
    /// others not yet.
    /// </summary>
    internal void Restore(ulong totalConnections, ulong bytesRead, ulong bytesWritten)
    {
        Interlocked.Exchange(ref _totalConnections, (long)totalConnections);

        Interlocked.Exchange(ref _bytesRead, (long)bytesRead);

        Interlocked.Exchange(ref _bytesWritten, (long)bytesWritten);
    }

    internal void Reset() => Restore(0, 0, 0);

    /// <summary>
    /// Counts an attempt as current before it has connected. Each call must be followed by exactly
    /// one ReleaseFailed, or by Established and later ConnectionClosed, or CurrentConnections
    /// drifts.
    /// </summary>
    internal void Reserve()
    {
        Interlocked.Increment(ref _currentConnections);
    }

    internal void ReleaseFailed()
    {
        Interlocked.Decrement(ref _currentConnections);
        Interlocked.Exchange(ref _lastFailureTicks, DateTime.UtcNow.Ticks);
    }

    /// <summary>
    /// Only a connection that got through adds to the total, and it clears the failure mark.
    /// </summary>
    internal void Established()
    {
        Interlocked.Increment(ref _totalConnections);
        Interlocked.Exchange(ref _lastFailureTicks, 0);
    }

    /// <summary>
    /// Marks a failure without touching the current count, unlike ReleaseFailed.
    /// </summary>
    internal void MarkFailed()
    {
        Interlocked.Exchange(ref _lastFailureTicks, DateTime.UtcNow.Ticks);
    }

    internal void ConnectionClosed()
    {
        Interlocked.Decrement(ref _currentConnections);
    }

    internal void AddBytesRead(long bytes)
    {
        Interlocked.Add(ref _bytesRead, bytes);
    }

    internal void AddBytesWritten(long bytes)
    {
        Interlocked.Add(ref _bytesWritten, bytes);
    }
}
