using System;
using System.DirectoryServices;
using System.Globalization;
using TorlaToCommon.Exceptions;

namespace TorlaToCommon
{
    /// <summary>
    /// Facilitates finding a new SamAccountName.
    /// </summary>
    internal interface ISamAccountNameFinder
    {
        /// <summary>
        /// Finds an available SamAccountName.
        /// </summary>
        /// <param name="principalName">The principal name.</param>
        /// <param name="domain">The AD domain.</param>
        /// <param name="adUserName">An account user name.</param>
        /// <param name="adPassword">The account password.</param>
        /// <returns>A sam account name that can be used for a new user.</returns>
        string FindSamAccountName(string principalName, string domain, string adUserName, string adPassword);
    }

    /// <summary>
    /// Facilitates finding a new SamAccountName.
    /// </summary>
    public class SamAccountNameFinder : ISamAccountNameFinder
    {
        private readonly IActiveDirectoryAdapter activeDirectoryAdapter;

        /// <summary>
        /// Initializes a new instance of the <see cref="SamAccountNameFinder"/> class.
        /// </summary>
        /// <param name="adAdapter">The AD adapter.</param>
        public SamAccountNameFinder(IActiveDirectoryAdapter adAdapter)
        {
            activeDirectoryAdapter = adAdapter;
        }

        /// <inheritdoc />
        public string FindSamAccountName(string principalName, string domain, string adUserName, string adPassword)
        {
            var samAccountName = string.Empty;
            var potentialSAMname = ReplaceIllegalCharacters(principalName ?? throw new ArgumentNullException(nameof(principalName)));

            if (potentialSAMname.Length > 20)
            {
                potentialSAMname = potentialSAMname.Substring(0, 20);
            }

            while (potentialSAMname.EndsWith(".", StringComparison.OrdinalIgnoreCase))
            {
                potentialSAMname = potentialSAMname.Substring(0, potentialSAMname.Length - 1);
            }

            var baseSAMname = potentialSAMname;
            for (var i = 1; i <= 1000; i++)
            {
                if (activeDirectoryAdapter.UserExists(potentialSAMname, domain, adUserName, adPassword))
                {
                    var appenderValue = i.ToString(CultureInfo.InvariantCulture);
                    var sam = baseSAMname;

                    if (baseSAMname.Length + appenderValue.Length > 20)
                    {
                        sam = sam.Substring(0, baseSAMname.Length - appenderValue.Length);
                    }

                    potentialSAMname = sam + appenderValue;
                }
                else
                {
                    samAccountName = potentialSAMname;
                    break;
                }
            }

            if (string.IsNullOrEmpty(samAccountName))
            {
                throw new SamAccountNameException(principalName);
            }

            return samAccountName;
        }

        private static string ReplaceIllegalCharacters(string samName)
        {
            // these are the illegal characters for SAMAccountName
            var illegalCharacters = "/\\[]:;|=,+*?<>@\"";

            for (var i = 0; i < illegalCharacters.Length; i++)
            {
                var c = illegalCharacters[i];
                samName = samName.Replace(c, '_');
            }

            return samName;
        }
    }
}
