using NetProxy.PluginApi;

namespace NetProxy.Plugins.Common;

/// <summary>
/// Feeds a buffered request reader, then passes on only what is decided: the
/// prefix the reader released is replaced, a fully held read is dropped (the reader consumed
/// the bytes), and a read released whole is left alone.
/// </summary>
internal static class HeadGate
{
    public static List<SeenRequest> Feed(RequestReader reader, NpDataEventArgs data)
    {
        var decided = reader.Feed(data.Data.Span);
        // Nothing is touched when the reader holds no bytes and its buffer is exactly this read,
        // i.e. the read passed whole.
        if (reader.Buffer.Length != data.Data.Length || reader.HeldFrom < reader.Buffer.Length)
        {
            // HeldFrom 0 means none of the buffer is decided yet, so nothing may go on.
            if (reader.HeldFrom == 0)
                data.Drop();
            else
                data.Replace(reader.Buffer.AsMemory(0, reader.HeldFrom));
        }
        return decided;
    }
}
