/*
 * Collects the client's user, machine, domain, IP and MAC details and writes a log line once per
 * user name for the life of the process. Results are cached in a static thread-safe dictionary, so
 * later calls for the same name return the first UserInfo and ignore any new IP address.
 */
using TalreVan.Common;
using System;
using System.Collections.Concurrent;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Net.NetworkInformation;

namespace TalreVan.TortaZa
{
    public static class UserInfoLogger
    {
        private static readonly ConcurrentDictionary<string, UserInfo> loggedInfo = new ConcurrentDictionary<string, UserInfo>();

        public static UserInfo LogUserInfo(string userName, string publicIPAddress)
        {
            // The factory, log line included, runs when the name is not yet cached; a null user
            // name throws ArgumentNullException from the dictionary.
            loggedInfo.GetOrAdd(userName, (s) =>
            {
                var info = new UserInfo
                {
                    UserName = userName,
                    WindowsUserName = GetWindowsUsername(),
                    ClientHostName = GetClientHostName(),
                    ActiveDirectoryDomain = GetCurrentDomainSafe(),
                    PublicIPAddress = publicIPAddress,
                    MACAddress = GetMacAddress()
                };

                // Only the user name, domain and IP go to the log; host, Windows name and MAC stay
                // in the returned object.
                ConnectionInfo.Instance.Log($"Username:{info.UserName}|ActiveDirectoryDomain:{info.ActiveDirectoryDomain}|IP:{info.PublicIPAddress}");
                return info;
            });

            return loggedInfo[userName];
        }

        private static string GetWindowsUsername()
        {
            try
            {
                return Environment.UserName;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string GetClientHostName()
        {
            try
            {
                return Environment.MachineName;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string GetCurrentDomainSafe()
        {
            try
            {
                // On a machine outside a domain, or when the domain can't be reached, this throws
                // and an empty string is returned.
                return Domain.GetCurrentDomain()?.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string GetMacAddress()
        {
            try
            {
                // Takes the first interface that is up, in enumeration order; with none up it
                // gives Unknown, and on an exception an empty string.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                    .Select(nic => nic.GetPhysicalAddress().ToString())
                    .FirstOrDefault() ?? "Unknown";
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
