using NetProxy.Library.Payloads.Routing;

namespace NetProxy.Library
{
    /// <summary>
    /// Works on HTTP/1 header blocks held as Latin-1 strings: the start line, the header lines and the blank line.
    /// </summary>
    public static class HttpUtility
    {
        public static readonly string[] HttpVerbStrings = ["GET", "HEAD", "POST", "PUT", "DELETE", "CONNECT", "OPTIONS", "TRACE", "PATCH"];

        /// <summary>
        /// Whether the block starts a request (the verb is given) or a response (the verb is empty).
        /// </summary>
        public static HttpHeaderType IsHttpHeader(string header, out string? verb)
        {
            foreach (var candidate in HttpVerbStrings)
            {
                if (header.StartsWith(candidate + " ", StringComparison.OrdinalIgnoreCase))
                {
                    verb = candidate;
                    return HttpHeaderType.Request;
                }
            }

            if (header.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase))
            {
                verb = string.Empty;
                return HttpHeaderType.Response;
            }

            verb = null;
            return HttpHeaderType.None;
        }

        /// <summary>
        /// Where the blank line that ends the head starts, with the line delimiter in use; less than 0 when there is none.
        /// </summary>
        public static int GetHttpHeaderEnd(string header, out string delimiter)
        {
            int end = header.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0)
            {
                delimiter = "\r\n";
                return end;
            }

            end = header.IndexOf("\n\n", StringComparison.Ordinal);
            delimiter = end >= 0 ? "\n" : string.Empty;
            return end;
        }

        /// <summary>
        /// The enabled rules of the proxy for requests or responses; a rule with a verb applies to requests with that
        /// verb only.
        /// </summary>
        public static IEnumerable<NpHttpHeaderRule> GetApplicableRules(NpProxyConfiguration configuration, HttpHeaderType headerType, string verb)
            => configuration.HttpHeaderRules.Collection.Where(o => o.Enabled
                && (o.HeaderType == headerType || o.HeaderType == HttpHeaderType.Both)
                && (string.IsNullOrEmpty(verb) || string.IsNullOrWhiteSpace(o.Verb) || o.Verb == "*"
                    || o.Verb!.Trim().Equals(verb, StringComparison.OrdinalIgnoreCase)));

        public static string ApplyHttpHeaderRules(NpProxyConfiguration configuration, string header, HttpHeaderType headerType, string verb, string delimiter)
        {
            foreach (var rule in GetApplicableRules(configuration, headerType, verb))
            {
                var name = rule.Name.Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                header = Apply(header, name, rule.Value ?? string.Empty, rule.Action, delimiter);
            }
            return header;
        }

        /// <summary>
        /// Sets the header, adding it when it is missing.
        /// </summary>
        public static string UpsertHttpHostHeaderValue(string header, string name, string value, string delimiter)
            => Apply(header, name, value, HttpHeaderAction.Upsert, delimiter);

        /// <summary>
        /// Adds the header only when it is missing.
        /// </summary>
        public static string InsertHttpHostHeaderValue(string header, string name, string value, string delimiter)
            => Apply(header, name, value, HttpHeaderAction.Add, delimiter);

        private static string Apply(string header, string name, string value, HttpHeaderAction action, string delimiter)
        {
            int end = GetHttpHeaderEnd(header, out var found);
            if (end < 0)
            {
                return header;
            }
            if (delimiter.Length == 0)
            {
                delimiter = found;
            }

            var lines = header.Substring(0, end).Split([delimiter], StringSplitOptions.None).ToList();
            var rest = header.Substring(end + found.Length * 2);

            bool IsNamed(string line)
            {
                int colon = line.IndexOf(':');
                return colon > 0 && line.Substring(0, colon).Trim().Equals(name, StringComparison.OrdinalIgnoreCase);
            }

            bool present = lines.Skip(1).Any(IsNamed);

            switch (action)
            {
                case HttpHeaderAction.Remove:
                    lines = lines.Take(1).Concat(lines.Skip(1).Where(o => !IsNamed(o))).ToList();
                    break;
                case HttpHeaderAction.Add when present:
                case HttpHeaderAction.Modify when !present:
                    return header;
                default:
                    if (present)
                    {
                        for (int i = 1; i < lines.Count; i++)
                        {
                            if (IsNamed(lines[i]))
                            {
                                lines[i] = $"{lines[i].Substring(0, lines[i].IndexOf(':'))}: {value}";
                            }
                        }
                    }
                    else
                    {
                        lines.Add($"{name}: {value}");
                    }
                    break;
            }

            return string.Join(delimiter, lines) + delimiter + delimiter + rest;
        }
    }
}
