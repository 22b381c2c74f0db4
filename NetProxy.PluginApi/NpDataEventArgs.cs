using System;

namespace NetProxy.PluginApi
{
    /// <summary>
    /// <para>
    /// Provides information about data exchanged over a connection.
    /// See <see cref="NpPlugin.OnDataReceivedAsync"/> and <see cref="NpPlugin.OnDataSendingAsync"/>.
    /// </para>
    /// </summary>
    public sealed class NpDataEventArgs
    {
        #region Construction

        /// <summary>
        /// <para>
        /// Initializes a new <see cref="NpDataEventArgs"/> object.
        /// </para>
        /// </summary>
        /// <param name="connection">
        /// <para>
        /// The connection the data were sent with.
        /// </para>
        /// </param>
        /// <param name="direction">
        /// <para>
        /// The data's direction, for example of client is the sender.
        /// </para>
        /// </param>
        /// <param name="data">
        /// <para>
        /// The data being sent, where available.
        /// </para>
        /// </param>
        /// <param name="receivedEncrypted">
        /// <para>
        /// Indicates, whether the data were encrypted when received by the proxy.
        /// </para>
        /// </param>
        /// <param name="willBeSentEncrypted">
        /// <para>
        /// Indicates, whether the data will be sent encrypted be the proxy.
        /// </para>
        /// </param>
        /// <param name="canRespond">
        /// <para>
        /// Indicates, whether the client can be responded to from this event, for example to deny service (available with
        /// <see cref="NpPlugin.OnDataReceivedAsync"/> of data from the client, only).
        /// </para>
        /// </param>
        public NpDataEventArgs(INpConnection connection, NpDataDirection direction, ReadOnlyMemory<byte> data,
            bool receivedEncrypted, bool willBeSentEncrypted, bool canRespond = false)
        {
            // No argument is validated here; the data are kept as given, without being copied,
            // until Replace or Drop changes them.
            Connection = connection;
            Direction = direction;
            Data = data;
            ReceivedEncrypted = receivedEncrypted;
            WillBeSentEncrypted = willBeSentEncrypted;
            // CanRespond defaults to false, so a caller must opt in before Respond can be used.
            CanRespond = canRespond;
        }

        #endregion
        #region Properties

        /// <summary>
        /// <para>
        /// The connection, on which these data are being sent.
        /// </para>
        /// </summary>
        public INpConnection Connection { get; }

        /// <summary>
        /// <para>
        /// The direction of the exchange.
        /// </para>
        /// </summary>
        public NpDataDirection Direction { get; }

        /// <summary>
        /// <para>
        /// The data, that were received from the past sender.
        /// </para>
        /// </summary>
        public ReadOnlyMemory<byte> Data { get; private set; }

        /// <summary>
        /// <para>
        /// Indicates, whether the data were received encrypted, for example over a secure transport such as TLS.
        /// </para>
        /// </summary>
        public bool ReceivedEncrypted { get; }

        /// <summary>
        /// <para>
        /// Indicates, whether the data will be sent encrypted to the recipient, for example over a secure transport such as TLS.
        /// </para>
        /// </summary>
        public bool WillBeSentEncrypted { get; }

        /// <summary>
        /// <para>
        /// Indicates, whether the <see cref="Data"/> have been replaced by the plugin, relative to their value when the event was invoked.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// If multiple plugins intervened, this property is set when the <see cref="Data"/> were replaced by the last of them.
        /// </para>
        /// </remarks>
        public bool IsModified { get; private set; }

        /// <summary>
        /// <para>
        /// Indicates, whether the message was dropped by the plugin and must not be forwarded to the recipient.
        /// </para>
        /// </summary>
        public bool IsDropped { get; private set; }

        /// <summary>
        /// <para>
        /// Indicates, if the connection was closed by a plugin, and the provided <see cref="string"/> as the reason for this to happen.
        /// </para>
        /// </summary>
        public string? CloseReason { get; private set; }

        /// <summary>
        /// <para>
        /// Indicates, whether the client, which sent the <see cref="Data"/>, can be responded to by a plugin.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// Use this property to decide if a plugin can deny processing.
        /// </para>
        /// <para>
        /// Typically, this property is <see langword="true"/> when the data were received from the client. With specific protocols, such
        /// as FTP, it can also be <see langword="true"/>, when the client is passive on the control connection.
        /// It is <see langword="false"/>, if the data were received from the endpoint.
        /// </para>
        /// </remarks>
        public bool CanRespond { get; }

        /// <summary>
        /// <para>
        /// A reply sent to the client or <see langword="null"/>, if not or if the reply failed.
        /// </para>
        /// </summary>
        /// <seealso cref="Respond"/>.
        public ReadOnlyMemory<byte>? Response { get; private set; }

        /// <summary>
        /// <para>
        /// Indicates, whether the connection has been closed after responding to the client.
        /// </para>
        /// </summary>
        public bool CloseAfterResponse { get; private set; }

        #endregion
        #region Methods

        /// <summary>
        /// <para>
        /// Sends a response to the client, from which the <see cref="Data"/> were received.
        /// </para>
        /// </summary>
        /// <param name="response">
        /// <para>
        /// The reply to be sent to the client.
        /// </para>
        /// </param>
        /// <param name="closeConnection">
        /// <para>
        /// Indicates, whether the connection should be closed once the <paramref name="response"/> has been sent.
        /// </para>
        /// </param>
        /// <remarks>
        /// <para>
        /// Prior to calling this method, the <see cref="CanRespond"/> property should be tested to make sure,
        /// the client could be responded to this way.
        /// </para>
        /// <para>
        /// If the client could not be responded to in the manner expected, such as if <see cref="CanRespond"/> is <see langword="false"/>,
        /// an exception will be thrown.
        /// </para>
        /// <para>
        /// If a response has been sent, the <see cref="Data"/> are dropped.
        /// </para>
        /// </remarks>
        public void Respond(ReadOnlyMemory<byte> response, bool closeConnection = false)
        {
            // The check is made before any state changes, so a rejected call leaves Response,
            // CloseAfterResponse, Data and IsDropped exactly as they were.
            if (!CanRespond)
                throw new InvalidOperationException($"The client can not be answered from this event (see {nameof(NpDataEventArgs)}.{nameof(CanRespond)}).");
            // The response is copied, so the caller's buffer may be reused once the call returns.
            // A later call overwrites both the response and the close flag.
            Response = response.ToArray();
            CloseAfterResponse = closeConnection;
            // Responding also drops the data, so a message the plugin has answered is not
            // forwarded to the endpoint as well.
            Drop();
        }

        /// <summary>
        /// <para>
        /// Indicates, that the given replacement <paramref name="data"/> should be sent to the recipient, rather than the original
        /// <see cref="Data"/>.
        /// </para>
        /// </summary>
        /// <param name="data">
        /// <para>
        /// The new data, which will be sent to the recipient of <see cref="Data"/>.
        /// </para>
        /// </param>
        /// <remarks>
        /// <para>
        /// No specific checks for proper data format are performed. Hence it is possible to send garbage either to the client or
        /// to the endpoint. When such a case is encountered, the other party of the connection may disengage (or just ignore the
        /// altered data).
        /// </para>
        /// </remarks>
        public void Replace(ReadOnlyMemory<byte> data)
        {
            // The replacement is copied, so later changes to the caller's buffer cannot alter the
            // forwarded data. IsDropped is not cleared here, so after a Drop followed by a Replace
            // both flags are true.
            Data = data.ToArray();
            // IsModified is never reset, so it stays true after a later Drop; the forwarding side
            // has to weigh IsDropped against IsModified.
            IsModified = true;
        }

        /// <summary>
        /// <para>
        /// Indicates, that the message is dropped, unless a later plugin sends a <see cref="Replace"/> response.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// When multiple plugins intercept a connection and one calls this method, but a later plugin decides to
        /// <see cref="Replace"/> the message, the message will still be sent with the new content.
        /// Only if the last plugin in the chain does nothing, the message will no longer be sent at all.
        /// </para>
        /// </remarks>
        public void Drop()
        {
            // Data are emptied as well as flagged, so code that looks only at Data sends nothing.
            // A later Replace puts content back, while IsDropped remains true.
            Data = ReadOnlyMemory<byte>.Empty;
            IsDropped = true;
        }

        /// <summary>
        /// <para>
        /// Closes/aborts the remote connection, extinguishing any other endpoint to the proxy.
        /// </para>
        /// </summary>
        /// <param name="reason">
        /// <para>
        /// The reason for the connection being closed.
        /// </para>
        /// </param>
        /// <remarks>
        /// <para>
        /// If an endpoint is connected to the proxy, it will be aborted, but it still depends on the protocol, if the client
        /// is notified about it. If the client is connected, it will be closed, and if HTTP/1.x is employed, the last HTTP request
        /// will be responded to.
        /// For the FTP protocol, the <paramref name="reason"/> can be sent to the client, before closing.
        /// </para>
        /// </remarks>
        public void CloseConnection(string reason)
        {
            // Closing first drops the data, so the current message is never forwarded once a
            // plugin has decided to close.
            Drop();
            // A non-null CloseReason is the only sign that a close was requested; an empty reason
            // still counts, because only null means no close.
            CloseReason = reason;
        }

        #endregion
    }
}
