using System;
using System.Collections.Generic;
using System.Linq;

namespace NetProxy.PluginApi
{
    /// <summary>
    /// <para>
    /// Provides information about a connection which could not be established.
    /// See <see cref="NpPlugin.OnEndpointsUnavailableAsync"/>.
    /// </para>
    /// </summary>
    /// <param name="connection">
    /// <para>
    /// The connection which failed.
    /// </para>
    /// </param>
    /// <param name="failures">
    /// <para>
    /// Detailed information about all endpoints which could not be reached.
    /// </para>
    /// </param>
    /// <param name="canRespond">
    /// <para>
    /// Indicates, whether the connection can be answered from this event, for example by simulating a greeting from the service
    /// for which the connection failed. The plugin can determine in the <see cref="Failures"/>, whether the client respectively
    /// has already sent something to the proxy (or would not even be able to do so, for example because it could not
    /// connect to the proxy).
    /// </para>
    /// </param>
    public sealed class NpUnavailableEventArgs(INpConnection connection, IReadOnlyList<NpEndpointFailure> failures, bool canRespond)
    {
        /// <summary>
        /// <para>
        /// The connection which could not be established.
        /// </para>
        /// </summary>
        public INpConnection Connection { get; } = connection;

        /// <summary>
        /// <para>
        /// Detailed information about all endpoints which could not be reached.
        /// </para>
        /// </summary>
        public IReadOnlyList<NpEndpointFailure> Failures { get; } = failures;

        /// <summary>
        /// <para>
        /// Indicates, whether the connection can be answered, for example simulating a service.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// Use this plugin interface to simulate an endpoint for which no real endpoint could be incurred.
        /// </para>
        /// <para>
        /// Currently, plugins can only do this, if some endpoint has already been connected and has sent something.
        /// This may change in future when support more fine-granular control about both endpoints.
        /// </para>
        /// <para>
        /// With <see cref="Respond"/>, the plugin can send an arbitrary response to the client.
        /// </para>
        /// </remarks>
        public bool CanRespond { get; } = canRespond;

        /// <summary>
        /// <para>
        /// Simulates the endpoint by sending an answer to the client.
        /// See <see cref="CanRespond"/>.
        /// </para>
        /// </summary>
        /// <param name="response">
        /// <para>
        /// The response to be sent to the client.
        /// </para>
        /// </param>
        /// <remarks>
        /// <para>
        /// Prior to calling this method, the <see cref="CanRespond"/> property should be tested to make sure,
        /// a simulation is possible. Otherwise an exception will be thrown.
        /// </para>
        /// <para>
        /// Once this method is called, no other plugin can intercept the connection even if they would have been registered
        /// with a higher priority.
        /// </para>
        /// </remarks>
        public void Respond(ReadOnlyMemory<byte> response)
        {
            // The check is made before anything is stored, so a rejected call leaves Response null
            // and callers can still treat a null Response as meaning no answer was set.
            if (!CanRespond)
                throw new InvalidOperationException($"The client can not be answered from this event (see {nameof(NpUnavailableEventArgs)}.{nameof(CanRespond)}).");
            // The bytes are copied, so the caller may reuse or change its buffer after the call
            // returns. A second call overwrites the earlier response, and an empty response still
            // counts as set, because only null means not set.
            Response = response.ToArray();
        }

        /// <summary>
        /// <para>
        /// Indicates, whether the <see cref="Respond"/> method has been called,
        /// thus the connection has been simulated by the plugin.
        /// </para>
        /// </summary>
        public ReadOnlyMemory<byte>? Response { get; private set; }
    }
}
