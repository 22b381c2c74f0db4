using System.Net.Sockets;

namespace NetProxy.Plugins.Metrics
{
    internal sealed partial class MetricsServer
    {
        /// <summary>
        /// Answers one request: GET or HEAD on the configured path, with the bearer token when one is set.
        /// </summary>
        private async Task ServeAsync(TcpClient client)
        {
            try
            {
                // Linking to the stop token lets a shutdown cancel the read and the write, as well
                // as the ten-second limit.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                NetworkStream stream = client.GetStream();

                string head = await ReadHeadAsync(stream, timeout.Token);
                if (head == null)
                {
                    return;
                }

                string[] lines = head.Split("\r\n");
                string[] request = lines[0].Split(' ');
                string method = request[0];
                // The query string is cut off before comparing, so "/metrics?x=1" matches
                // "/metrics"; a request line with no target gives an empty path.
                string path = request.Length > 1 ? request[1].Split('?')[0] : string.Empty;
                // Only HEAD drops the body, on error replies as well as on the metrics reply.
                bool includeBody = method != "HEAD";

                byte[] reply;
                // The path is checked first and the token last, so a wrong path gets 404 whatever
                // the method, and a 401 comes only for the right path and method.
                if (!string.Equals(path, _path, StringComparison.Ordinal))
                {
                    reply = Response(404, "Not Found", "Not found.\n", includeBody);
                }
                else if (method != "GET" && method != "HEAD")
                {
                    reply = Response(405, "Method Not Allowed", "Only GET and HEAD are allowed.\n", includeBody, "Allow: GET, HEAD\r\n");
                }
                else if (!string.IsNullOrEmpty(_token) && !Authorized(lines))
                {
                    reply = Response(401, "Unauthorized", "A bearer token is needed.\n", includeBody, "WWW-Authenticate: Bearer\r\n");
                }
                else
                {
                    reply = Response(200, "OK", _render(), includeBody, contentType: "text/plain; version=0.0.4; charset=utf-8");
                }

                await stream.WriteAsync(reply, timeout.Token);
            }
            catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
            {
                // The client went away or took too long.
            }
            finally
            {
                client.Dispose();
                // This runs on every exit, including the early return and errors, so the count
                // drops once per client.
                Interlocked.Decrement(ref _active);
            }
        }
    }
}
