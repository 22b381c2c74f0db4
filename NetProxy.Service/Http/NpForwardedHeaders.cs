using NetProxy.Library;
using NetProxy.Service.Http.Http2;
using System.Text.RegularExpressions;

namespace NetProxy.Service.Http
{
    /// <summary>
    /// Server originated X-Forwarded-For and X-Forwarded-Proto headers for traffic that
    /// is leaving NetProxy for the destination.
    /// </summary>
    internal sealed class NpForwardedHeaders
    {
        public const string ForwardedFor = "X-Forwarded-For";
        public const string ForwardedProto = "X-Forwarded-Proto";

        /// <summary>
        /// Multiline lets ^ match at the start of every header line, and the capture stops at the
        /// line break. Only the first matching line is used below.
        /// </summary>
        static private readonly Regex _forwardedForFinder = new(@"^X-Forwarded-For[ \t]*:[ \t]*([^\r\n]*)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        private readonly ForwardedHeadersMode _mode;
        private readonly string _clientAddress;
        private readonly string _scheme;

        public NpForwardedHeaders(ForwardedHeadersMode mode, string clientAddress, string scheme)
        {
            _mode = mode;
            _clientAddress = clientAddress;
            _scheme = scheme;
        }

        /// <summary>
        /// Returns an HTTP/1.x header block with the forwarded headers applied, replacing
        /// those the client may have supplied.
        /// </summary>
        public string ApplyToHttp1Request(string header, string delimiter)
        {
            if (_mode == ForwardedHeadersMode.Replace)
            {
                header = HttpUtility.UpsertHttpHostHeaderValue(header, ForwardedFor, _clientAddress, delimiter);
                return HttpUtility.UpsertHttpHostHeaderValue(header, ForwardedProto, _scheme, delimiter);
            }

            //Append mode keeps the addresses the client may have supplied and adds the
            //address of the client connection to the end of the chain.
            var match = _forwardedForFinder.Match(header);
            // A header that is present but blank is treated as absent, so the chain never starts
            // with an empty entry.
            if (match.Success && match.Groups[1].Value.Trim().Length > 0)
            {
                // The count of 1 rewrites only the first X-Forwarded-For line, which also
                // normalises the name's case. For example, a supplied value "a" becomes "a, "
                // followed by the client address.
                header = _forwardedForFinder.Replace(header, _ => $"{ForwardedFor}: {match.Groups[1].Value.Trim()}, {_clientAddress}", 1);
            }
            else
            {
                header = HttpUtility.UpsertHttpHostHeaderValue(header, ForwardedFor, _clientAddress, delimiter);
            }

            return HttpUtility.InsertHttpHostHeaderValue(header, ForwardedProto, _scheme, delimiter);
        }

        /// <summary>
        /// Applies the forwarded headers to a decoded HTTP/2 header block.
        /// </summary>
        public void ApplyToHttp2Request(List<HeaderField> fields)
        {
            // HTTP/2 header names travel in lower case, so the added fields use the lower-case
            // form.
            var forwardedFor = ForwardedFor.ToLowerInvariant();
            var forwardedProto = ForwardedProto.ToLowerInvariant();

            if (_mode == ForwardedHeadersMode.Replace)
            {
                fields.RemoveAll(f => Is(f, forwardedFor) || Is(f, forwardedProto));
                fields.Add(new HeaderField(forwardedFor, _clientAddress));
                fields.Add(new HeaderField(forwardedProto, _scheme));
                return;
            }

            //Append mode keeps any addresses the client may have supplied and adds the
            //address of the client connection to the end of the chain.
            var supplied = fields.Where(f => Is(f, forwardedFor)).Select(f => f.ValueText.Trim()).Where(o => o.Length > 0).ToList();
            fields.RemoveAll(f => Is(f, forwardedFor));
            fields.Add(new HeaderField(forwardedFor, string.Join(", ", supplied.Append(_clientAddress))));
            // A protocol the client supplied is kept in append mode.
            if (!fields.Any(f => Is(f, forwardedProto)))
            {
                fields.Add(new HeaderField(forwardedProto, _scheme));
            }
        }

        /// <summary>
        /// The comparison ignores case, so mixed-case names are still matched.
        /// </summary>
        static private bool Is(HeaderField field, string lowerCaseName)
        {
            return field.NameText.Equals(lowerCaseName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
