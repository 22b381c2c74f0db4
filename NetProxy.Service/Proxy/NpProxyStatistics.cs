namespace NetProxy.Service.Proxy;

/// <summary>
/// The connection and traffic counts of one proxy.
/// </summary>
public class NpProxyStatistics
{
    /// <summary>
    /// Signed longs so Interlocked can update them; the getters cast them to ulong.
    /// </summary>
    private long _totalConnections;
    private int _currentConnections;
    private long _bytesRead;
    private long _bytesWritten;

    /// <summary>
    /// The total number of connections made to this proxy since it was last serviced.
    /// </summary>
    public ulong TotalConnections => (ulong)Interlocked.Read(ref _totalConnections);

    /// <summary>
    /// The number of connections to this proxy that are live right now.
    /// </summary>
    public int CurrentConnections => Volatile.Read(ref _currentConnections);

    /// <summary>
    /// The total number of bytes that have come into this proxy since it was last serviced.
    /// </summary>
    public ulong BytesRead => (ulong)Interlocked.Read(ref _bytesRead);

    /// <summary>
    /// The total number of bytes that have gone out of this proxy since it was last serviced.
    /// </summary>
    public ulong BytesWritten => (ulong)Interlocked.Read(ref _bytesWritten);

    /// <summary>
    /// Overwrites the totals with saved figures. The current count is left alone because live
    /// connections are never saved.
    /// </summary>
    internal void Restore(ulong totalConnections, ulong bytesRead, ulong bytesWritten)
    {
        Interlocked.Exchange(ref _totalConnections, (long)totalConnections);

        Interlocked.Exchange(ref _bytesRead, (long)bytesRead);

        Interlocked.Exchange(ref _bytesWritten, (long)bytesWritten);
    }

    internal void Reset() => Restore(0, 0, 0);

    /// <summary>
    /// Unlike an endpoint, a proxy counts a connection in its total as soon as it opens. Every call
    /// must be matched by ConnectionClosed.
    /// </summary>
    internal void ConnectionOpened()
    {
        Interlocked.Increment(ref _totalConnections);
        Interlocked.Increment(ref _currentConnections);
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
