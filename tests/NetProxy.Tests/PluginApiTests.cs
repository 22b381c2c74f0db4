/*
 * Tests the event arguments that plugins receive, without a running proxy: answering or dropping
 * data, replacing it, and reordering or narrowing endpoint lists, including which calls mark the
 * arguments as changed.
 */
using NetProxy.PluginApi;

namespace NetProxy.Tests;

public class PluginApiTests
{
    [Fact]
    public void DataRespondNeedsCanRespondAndDropsTheData()
    {
        var refused = new NpDataEventArgs(null!, NpDataDirection.ClientToEndpoint, new byte[] { 1 }, false, false);
        // Respond without canRespond throws and leaves no response and nothing dropped.
        Assert.Throws<InvalidOperationException>(() => refused.Respond(new byte[] { 9 }));
        Assert.Null(refused.Response);
        Assert.False(refused.IsDropped);

        var args = new NpDataEventArgs(null!, NpDataDirection.ClientToEndpoint, new byte[] { 1 }, false, false, canRespond: true);
        var answer = new byte[] { 9 };
        args.Respond(answer, closeConnection: true);
        // Changing the array after Respond does not reach the stored response, so Respond keeps
        // its own copy.
        answer[0] = 0;
        Assert.Equal(new byte[] { 9 }, args.Response!.Value.ToArray());
        Assert.True(args.CloseAfterResponse);
        // Responding also drops the data, leaving it empty, and asks for the connection to close
        // afterwards.
        Assert.True(args.IsDropped);
        Assert.True(args.Data.IsEmpty);
    }

    [Fact]
    public void DataReplaceCopiesAndDropAfterItKeepsBothFlags()
    {
        var args = new NpDataEventArgs(null!, NpDataDirection.EndpointToClient, new byte[] { 1 }, false, false);
        var replacement = new byte[] { 2, 3 };
        args.Replace(replacement);
        // The same holds for Replace: a later change to the source array does not show in Data.
        replacement[0] = 0;
        Assert.Equal(new byte[] { 2, 3 }, args.Data.ToArray());
        Assert.True(args.IsModified);

        // Closing after a replace drops the data but keeps IsModified, and an empty reason stays
        // empty rather than null.
        args.CloseConnection("");
        Assert.True(args.IsDropped);
        Assert.True(args.IsModified);
        Assert.Equal("", args.CloseReason);
        Assert.True(args.Data.IsEmpty);
    }

    private static readonly NpEndpointInfo A = new(Guid.NewGuid(), "a", 1, false);
    private static readonly NpEndpointInfo B = new(Guid.NewGuid(), "b", 2, false);
    private static readonly NpEndpointInfo C = new(Guid.NewGuid(), "c", 3, false);

    [Fact]
    public void PreferKeepsCurrentOrderAndOnlyFlagsRealChanges()
    {
        var args = new NpEndpointOrderEventArgs(null!, [A, B, C]);
        // A is already first, so preferring it changes nothing.
        args.Prefer([A.Id]);
        Assert.False(args.IsChanged);
        // Unknown ids are ignored, and preferred endpoints move to the front in their current
        // order, not the order given: B stays before C, giving B, C, A.
        args.Prefer([C.Id, B.Id, Guid.NewGuid()]);
        Assert.Equal([B, C, A], args.Endpoints);
        Assert.True(args.IsChanged);
    }

    [Fact]
    public void OnlyRemovesTheOthers()
    {
        var args = new NpEndpointOrderEventArgs(null!, [A, B, C]);
        // Keeping every endpoint is no change; keeping only B removes the others.
        args.Only([A.Id, B.Id, C.Id]);
        Assert.False(args.IsChanged);
        args.Only([B.Id]);
        Assert.Equal([B], args.Endpoints);
        Assert.True(args.IsChanged);
    }

    [Fact]
    public void UnavailableRespondNeedsCanRespond()
    {
        var refused = new NpUnavailableEventArgs(null!, [], canRespond: false);
        Assert.Throws<InvalidOperationException>(() => refused.Respond(new byte[] { 1 }));
        Assert.Null(refused.Response);

        var args = new NpUnavailableEventArgs(null!, [], canRespond: true);
        // An empty answer still counts as a response.
        args.Respond(ReadOnlyMemory<byte>.Empty);
        Assert.NotNull(args.Response);
    }
}
