/*
 * Process-wide static state within the assembly: the load-balancer cookie name, the current user
 * name and the last cookie value seen for each authority.
 */
using System;
using System.Collections.Concurrent;

namespace TalreVan.Common
{
    internal static class WebFailoverGlobals
    {
        public const string LoadBalancerCookieName = "WCACFE";

        public static string? CurrentWcaUserName;

        /// <summary>
        /// Authority keys compare case-insensitively.
        /// </summary>
        public static readonly ConcurrentDictionary<string, string?> LastLbCookieValuesByAuthority = new(StringComparer.OrdinalIgnoreCase);
    }
}
