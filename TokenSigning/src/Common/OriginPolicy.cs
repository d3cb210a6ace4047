using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using log4net;

namespace TokenSigning.Common
{
    /// <summary>
    /// Origin hardening for the localhost signing service.
    /// Browsers add "Origin:" to cross-site requests, so any website could
    /// otherwise drive signing (CSRF). Only the portal origins are allowed
    /// (exact host + dot-boundary subdomains, so
    /// "https://ekyc.vendor.example.evil.example" is rejected).
    /// </summary>
    public static class OriginPolicy
    {
        private static readonly ILog _LOG = LogManager.GetLogger(typeof(OriginPolicy));

        private static readonly string[] AllowedOriginPatterns = new[]
        {
            "https://ekyc.vendor.example", "https://*.vendor.example", "https://*.partner.example"
        };

        // Hosts the app itself may call outbound.
        private static readonly string[] AllowedOutboundHosts = new[]
        {
            "ekyc.vendor.example", "*.vendor.example", "*.partner.example"
        };

        private static List<Regex> _allowed;
        private static bool _allowLocal;

        private static void Load()
        {
            // Built once, lazily. There is no lock, so concurrent first calls may each build an
            // equivalent list.
            if (_allowed != null) return;
            var list = new List<Regex>();
            foreach (string p in AllowedOriginPatterns)
            {
                string o = p.Trim().TrimEnd('/');
                string re = "^" + Regex.Escape(o).Replace(@"\*", @"[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*") + "(:[0-9]+)?$";
                list.Add(new Regex(re, RegexOptions.IgnoreCase));
            }
            _allowed = list;
            // "null" and "file:" origins are not allowed to sign.
            _allowLocal = false;
        }

        /// <summary>
        /// Outbound HTTP (update manifest / config / token-auth) may only go
        /// over HTTPS to the known hosts.
        /// </summary>
        public static bool IsAllowedOutboundUrl(string url)
        {
            System.Uri u;
            if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out u)) return false;
            if (!string.Equals(u.Scheme, "https", StringComparison.OrdinalIgnoreCase))
                return false;
            foreach (string p in AllowedOutboundHosts)
            {
                // Matched against Uri.Host, which carries no port, so there is no port group here.
                string re = "^" + Regex.Escape(p).Replace(@"\*", @"[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*") + "$";
                if (Regex.IsMatch(u.Host, re, RegexOptions.IgnoreCase)) return true;
            }
            _LOG.Warn("Outbound URL refused (host not allowed): " + url);
            return false;
        }

        public static string OriginFromHeader(string header)
        {
            if (string.IsNullOrEmpty(header)) return null;
            // Multiline lets ^ and $ match each line, so a whole header block can be passed in;
            // the first Origin line is used.
            var m = Regex.Match(header, @"^\s*Origin:\s*(\S+)\s*$",
                RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        /// <summary>Origin may be null (curl / native, no browser involved).</summary>
        public static bool IsAllowed(string origin, int functionId)
        {
            Load();
            // Without an Origin header, only function IDs 0 and 1 are allowed.
            if (origin == null)
                return functionId == 0 || functionId == 1;
            // Checked before the patterns so these origins follow the local flag alone.
            if (origin.Equals("null", StringComparison.OrdinalIgnoreCase) ||
                origin.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                return _allowLocal;

            foreach (Regex re in _allowed)
                if (re.IsMatch(origin)) return true;

            _LOG.Warn($"Request refused from origin '{origin}' (functionID {functionId})");
            return false;
        }
    }
}
