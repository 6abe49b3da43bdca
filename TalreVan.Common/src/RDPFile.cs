/*
 * Reads RDP file text once, at construction, into a case-insensitive map of settings and keeps the
 * raw text; the named properties look up that map.
 */
using System.Collections.Generic;

namespace TalreVan.Common
{
    public class RDPFile
    {

        public static readonly string ReconnectionFlag = "-Reconnect";

        private readonly Dictionary<string, string> properties = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        public RDPFile(string rdpFileContents)
        {
            this.RawText = rdpFileContents;
            foreach (var l in rdpFileContents.Split(new[] { '\r', '\n' }))
            {
                // Lines take the form name:type:value, and the limit of three keeps colons inside
                // the value, so "full address:s:host:3389" stores "host:3389". Lines with fewer
                // than two colons are skipped, and a repeated name keeps its last value.
                var pair = l.Trim().Split( new char[] { ':' }, 3);
                if (pair.Length > 2)
                {
                    this.properties[pair[0]] = pair[2];
                }
            }
        }

        public string? FullAddress => this.GetValue("full address");

        public string? GatewayHostname => this.GetValue("gatewayhostname");

        public string? WorkspaceId => this.GetValue("workspace id");

        public string? Username => this.GetValue("username");

        public string? AccessToken => this.GetValue("gatewayaccesstoken");

        /// <summary>
        /// Only the exact string "1" gives true.
        /// </summary>
        public bool DisableConnectionSharing => this.GetValue("disableconnectionsharing") == "1";

        public string? GetValue(string property)
        {
            string? value = null;
            this.properties.TryGetValue(property, out value);
            return value;
        }

        public string? RawText { get; private set; }
    }
}
