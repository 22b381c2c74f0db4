using System;
using System.Collections.Generic;
using System.Linq;

namespace NetProxy.PluginApi
{
    /// <summary>
    /// <para>
    /// Provides information about the order of the endpoints in an incoming connection.
    /// See <see cref="NpPlugin.OnEndpointsOrderingAsync"/>.
    /// </para>
    /// </summary>
    public sealed class NpEndpointOrderEventArgs
    {
        #region Construction

        /// <summary>
        /// <para>
        /// Initializes a new <see cref="NpEndpointOrderEventArgs"/> object.
        /// </para>
        /// </summary>
        /// <param name="connection">
        /// <para>
        /// The connection, which the endpoints will serve.
        /// </para>
        /// </param>
        /// <param name="endpoints">
        /// <para>
        /// The endpoints, that would be employed in the remote connection establishment, if no plugin intervened.
        /// </para>
        /// </param>
        public NpEndpointOrderEventArgs(INpConnection connection, IEnumerable<NpEndpointInfo> endpoints)
        {
            // The sequence is copied into a private list, so later changes to the caller's
            // collection do not affect this object, and Prefer and Only can reorder or shrink it
            // in place.
            _endpoints = endpoints.ToList();
            Connection = connection;
        }

        #endregion
        #region Properties

        /// <summary>
        /// <para>
        /// The connection, which the endpoints will serve.
        /// </para>
        /// </summary>
        public INpConnection Connection { get; }

        /// <summary>
        /// <para>
        /// The endpoints, that would be employed in the remote connection establishment, if no plugin intervened.
        /// </para>
        /// </summary>
        public IReadOnlyList<NpEndpointInfo> Endpoints
        {
            // The list is exposed only as a read-only view, so plugins can change the order or the
            // set of endpoints only through Prefer and Only, and IsChanged stays accurate.
            get { return _endpoints; }
        }

        /// <summary>
        /// <para>
        /// Indicates, whether the order of the <see cref="Endpoints"/> was changed.
        /// </para>
        /// </summary>
        public bool IsChanged { get; private set; }

        #endregion
        #region Methods

        /// <summary>
        /// <para>
        /// Changes the order of the <see cref="Endpoints"/> so, that the endpoints with the given IDs are preferred.
        /// </para>
        /// </summary>
        /// <param name="endpointIds">
        /// <para>
        /// The <see cref="NpEndpointInfo.Id"/> values of the endpoints to be preferred.
        /// </para>
        /// </param>
        /// <remarks>
        /// <para>
        /// Any of the given IDs that match one of the existing <see cref="Endpoints"/> are placed at the beginning of the
        /// <see cref="Endpoints"/> list. The remaining endpoint IDs are treated as fallback endpoints and are placed hereafter in the
        /// previous relative order. Thus, the initial order may be preserved.
        /// </para>
        /// <para>
        /// If the given sequence contains an ID multiple times, the endpoint is preferred as if a single entry had been given.
        /// </para>
        /// <para>
        /// If no given ID matches any of the <see cref="Endpoints"/>, or all endpoint IDs are given in the sequence,
        /// the <see cref="Endpoints"/> remain unchanged.
        /// </para>
        /// </remarks>
        public void Prefer(IEnumerable<Guid> endpointIds)
        {
            // A hash set turns duplicate IDs into a single entry and makes each lookup constant
            // time; IDs that match no endpoint are simply never found.
            var ids = endpointIds.ToHashSet();

            // The preferred endpoints keep their current relative order, not the order of the
            // given IDs. For endpoints A, B, C and the IDs C, A, the result is A, C, then B.
            var preferred = _endpoints.Where(o => ids.Contains(o.Id)).ToList();
            // When no endpoint or every endpoint matches, the order would stay the same, so the
            // method returns early and IsChanged is left untouched.
            if (preferred.Count == 0 || preferred.Count == _endpoints.Count)
                return; // Nothing matches or the order remains intact.

            var newOrder = preferred.Concat(_endpoints.Where(o => !ids.Contains(o.Id))).ToList();

            // A partial match can still produce the same order, for example when A is preferred in
            // A, B, C; IsChanged is set only when the order actually differs.
            if (!newOrder.SequenceEqual(_endpoints))
            {
                // The list is cleared and refilled in place rather than replaced, because the
                // field is readonly and the Endpoints property returns this same instance.
                _endpoints.Clear();
                _endpoints.AddRange(newOrder);
                IsChanged = true;
            }
        }

        /// <summary>
        /// <para>
        /// Removes endpoints from the <see cref="Endpoints"/>, unless they have the specified IDs.
        /// </para>
        /// </summary>
        /// <param name="endpointIds">
        /// <para>
        /// The <see cref="NpEndpointInfo.Id"/> values of the endpoints, which should be kept in the <see cref="Endpoints"/> list.
        /// </para>
        /// </param>
        public void Only(IEnumerable<Guid> endpointIds)
        {
            var ids = endpointIds.ToHashSet();
            // Endpoints whose IDs are not given are removed. An empty sequence removes every
            // endpoint, and IsChanged is set only when at least one endpoint was removed.
            if (_endpoints.RemoveAll(o => !ids.Contains(o.Id)) > 0)
                IsChanged = true;
        }

        #endregion
        #region Fields

        /// <summary>
        /// This list holds the only copy of the endpoints, and only Prefer and Only change it.
        /// </summary>
        private readonly List<NpEndpointInfo> _endpoints;

        #endregion
    }
}
