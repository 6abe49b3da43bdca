/*
 * Reports which TLS protocol versions and cipher suites the machine's registry enables, packed
 * into a TLSInfo. Versions are probed per protocol and role through RegistryUtils.GetTLSVersion,
 * and suites come from the Functions value of a local-machine cryptography key.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TalreVan.Common;
using TalreVan.TortaZa.Interfaces;

namespace TalreVan.TortaZa
{
    public class TLSInfoService : ITLSInfoService
    {
        public TLSInfo GetTLSInfo()
        {
            return new TLSInfo
            {
                AvailableVersions = GetVersions(),
                AvailableCipherSuites = GetCiphersuites()
            };
        }             

        private static string[] GetVersions()
        {
            string[] roleTypes = new[] { "Server", "Client" };
            string[] protocolVersions = new[] { "1.0", "1.1", "1.2", "1.3" };
            List<string> versions = new();

            foreach (var protocolVersion in protocolVersions)
            {
                foreach (var roleType in roleTypes)
                {
                    // Each key is disposed at the end of its inner iteration; a null key is
                    // skipped, so that pair is not listed.
                    using var key = RegistryUtils.GetTLSVersion(protocolVersion, roleType);
                    if (key == null)
                        continue;

                    var value = key.GetValue("Enabled");
                    // Only an Enabled value of exactly 1 counts, and entries come out as 1.0
                    // Server, 1.0 Client, 1.1 Server and so on, e.g. "TLS 1.2 Client".
                    if (value != null && (int)value == 1)
                    {
                        versions.Add($"TLS {protocolVersion} {roleType}");
                    }
                }
            }

            return versions.ToArray();
        }

        private static string[] GetCiphersuites()
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Cryptography\Configuration\Local\SSL\00010002");
            var suites = key?.GetValue("Functions") as string[];
            // A missing key, missing value or empty list all give an empty array, never null.
            if (suites == null || suites.Length == 0)
                return Array.Empty<string>();

            return suites;
        }
    }
}
