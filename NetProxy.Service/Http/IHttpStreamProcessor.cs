namespace NetProxy.Service.Http
{
    /// <summary>
    /// Per-connection processor for a decrypted TCP stream that is not plain HTTP/1.
    /// Process() is called from a single receive thread per direction, in order.
    /// </summary>
    internal interface IHttpStreamProcessor
    {
        (byte[] buffer, int length) Process(byte[] bytes, int length);
    }
}
