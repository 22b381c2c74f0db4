using NetProxy.Library;
using NetProxy.Library.Payloads.Routing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NetProxy.Service.Http.Http2
{
    /// <summary>
    /// Applies the proxy's configured header rules to HTTP/2 header lists. HTTP/1 rules use
    /// HTTP/1 header names (host, connection) that are illegal in HTTP/2, so they are mapped: the
    /// authority carries the host, and connection-specific names are stripped rather than added.
    /// </summary>
    internal static class Http2HeaderRules
    {
        /// <summary>
        /// Names matched against the lowercased rule name, so the set itself holds only lowercase
        /// entries.
        /// </summary>
        private static readonly HashSet<string> _connectionSpecific = new(StringComparer.Ordinal)
        {
            "connection", "keep-alive", "proxy-connection", "transfer-encoding", "upgrade"
        };

        /// <summary>
        /// Rules run in order against the same list, so a later rule sees the effect of an earlier
        /// one. An empty or whitespace name skips the rule.
        /// </summary>
        public static void Apply(List<HeaderField> fields, IEnumerable<NpHttpHeaderRule> rules, bool isRequest)
        {
            foreach (var rule in rules)
            {
                var name = rule.Name.Trim().ToLowerInvariant();
                if (name.Length == 0)
                {
                    continue;
                }

                var value = Encoding.Latin1.GetBytes(rule.Value ?? string.Empty);

                // "host" on a request is the authority pseudo-header in HTTP/2.
                var target = isRequest && name == "host" ? ":authority" : name;
                // True only for a request host rule; such a rule also matches a literal "host"
                // field so it cannot survive beside ":authority".
                var isHostRule = target != name;

                if (rule.Action == HttpHeaderAction.Remove)
                {
                    // Remove is checked before the connection-specific filter, so connection
                    // headers can still be stripped.
                    fields.RemoveAll(f => Is(f, target) || (isHostRule && Is(f, name)));
                    continue;
                }

                // Connection-specific headers are illegal in HTTP/2; never add them.
                if (_connectionSpecific.Contains(target))
                {
                    continue;
                }

                var existing = fields.Any(f => Is(f, target) || (isHostRule && Is(f, name)));

                // Any action other than Add overwrites every matching field, including duplicates,
                // instead of adding one more.
                if (existing && rule.Action != HttpHeaderAction.Add)
                {
                    foreach (var field in fields.Where(f => Is(f, target) || (isHostRule && Is(f, name))))
                    {
                        field.Value = value;
                    }

                    continue;
                }

                // Modify never creates a missing header; other actions add one only when none
                // exists.
                if (!existing && rule.Action != HttpHeaderAction.Modify)
                {
                    if (target.StartsWith(':'))
                    {
                        // Only ":authority" can legally be added from an HTTP/1 host rule.
                        if (target == ":authority")
                        {
                            // Pseudo-headers must precede regular fields, so ":authority" goes
                            // right after the last pseudo-header. With none present, FindLastIndex
                            // gives -1 and the insert lands at 0.
                            var insert = fields.FindLastIndex(f => f.Name.Length > 0 && f.Name[0] == ':') + 1;
                            fields.Insert(insert, new HeaderField(Encoding.Latin1.GetBytes(target), value));
                        }
                    }
                    else
                    {
                        // Regular fields go at the end, after all pseudo-headers.
                        fields.Add(new HeaderField(Encoding.Latin1.GetBytes(target), value));
                    }
                }
            }
        }

        private static bool Is(HeaderField field, string lowerCaseName) =>
            field.NameText.Equals(lowerCaseName, StringComparison.OrdinalIgnoreCase);
    }
}
