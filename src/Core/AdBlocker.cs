/*
 * The ad & tracker shield that every tab's request filter asks. A request is blocked when its host
 * is, or is a subdomain of, a domain in a short built-in list of well-known ad and analytics
 * domains, unless the shield is off, the request is the top-level document, or it goes to the
 * site of the page being shown. Blocked requests are counted for the shield count and the new-tab
 * page.
 */
using System;
using System.Collections.Generic;

namespace GalteVio.Core
{
    /// <summary>Domain-list request blocker shared by all tabs.</summary>
    public sealed class AdBlocker
    {
        private static readonly HashSet<string> BlockedDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "doubleclick.net",
            "googlesyndication.com",
            "googleadservices.com",
            "google-analytics.com",
            "googletagmanager.com",
            "googletagservices.com",
            "adservice.google.com",
            "amazon-adsystem.com",
            "adnxs.com",
            "criteo.com",
            "taboola.com",
            "outbrain.com",
            "scorecardresearch.com",
            "quantserve.com",
            "moatads.com",
            "pubmatic.com",
            "rubiconproject.com",
            "hotjar.com"
        };

        public bool Enabled { get; set; } = true;

        /// <summary>Requests blocked since start.</summary>
        public long TotalBlocked { get; private set; }

        /// <summary>
        /// True, counting the request, when its host is a listed domain or a subdomain of one.
        /// False while disabled, for the top-level document, for a URI that does not parse and
        /// for a request to pageHost's own site.
        /// </summary>
        public bool ShouldBlock(string requestUri, string pageHost, bool isMainFrame)
        {
            if (!Enabled || isMainFrame) return false;
            if (!Uri.TryCreate(requestUri, UriKind.Absolute, out var uri)) return false;

            // The page's site is its host without a leading "www.", so a page on www.example.com
            // may load from example.com and any of its subdomains.
            var host = uri.Host;
            if (!string.IsNullOrEmpty(pageHost)
                && IsSameOrSubdomain(host, pageHost.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? pageHost.Substring(4) : pageHost))
                return false;

            // Walks from the full host up through its parent domains: a.b.example.com, then
            // b.example.com, then example.com.
            for (var d = host; d.Contains("."); d = d.Substring(d.IndexOf('.') + 1))
            {
                if (BlockedDomains.Contains(d))
                {
                    TotalBlocked++;
                    return true;
                }
            }
            return false;
        }

        private static bool IsSameOrSubdomain(string host, string domain)
        {
            return host.Equals(domain, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
        }
    }
}
