using CommandLine;
using System;
using System.Text.RegularExpressions;

namespace TalreVan.WinzorClientStartup
{
    public class CommandLineOptions
    {
        [Option(nameof(ApplicationId))]
        public string? ApplicationId { get; set; }

        /// <summary>
        /// the url to get the client info from, normally it might be http(s)://localhost:49153/_sessionbroker/ClientInfo
        /// </summary>
        [Option(nameof(WinzorClientInfoUrl))]
        public string? WinzorClientInfoUrl { get; set; }

        /// <summary>
        /// the url launch the app once installed, it may be http(s)://localhost:49153...
        /// </summary>
        [Option(nameof(WinzorClientLaunchUrl))]
        public string? WinzorClientLaunchUrl { get; set; }

        [Option(nameof(DebugSimulateProgress), Hidden = true)]
        public bool DebugSimulateProgress { get; set; }

        public CommandLineOptions Validate()
        {
            if (this.DebugSimulateProgress)
            {
                return this;
            }

            if (IsValidLaunchUrl(nameof(WinzorClientLaunchUrl), WinzorClientLaunchUrl, out string? sessionBrokerAuthority))
            {
                //check the url to get url info.
                if (string.IsNullOrWhiteSpace(WinzorClientInfoUrl))
                {
                    SetWinzorClientInfoUrl(sessionBrokerAuthority);
                }

                return this;
            }
            else if (IsValidLaunchUrl(nameof(ApplicationId), ApplicationId, out sessionBrokerAuthority))
            {
                //if applicaitonId can be accepted, using it instead of WinzorClientLaunchUrl;
                WinzorClientLaunchUrl = ApplicationId;
                if (string.IsNullOrWhiteSpace(WinzorClientInfoUrl))
                {
                    SetWinzorClientInfoUrl(sessionBrokerAuthority);
                }

                return this;
            }
            else
            {
                throw new ArgumentException($"Invalid arguments, {nameof(ApplicationId)} = {ApplicationId}, WinzorClientInfo = {WinzorClientInfoUrl}, {nameof(WinzorClientLaunchUrl)} = {WinzorClientLaunchUrl} , can not work out {nameof(WinzorClientInfoUrl)} or {nameof(WinzorClientLaunchUrl)}.");
            }
        }

        private void SetWinzorClientInfoUrl(string baseUrl)
        {
            WinzorClientInfoUrl = new Uri(new Uri(baseUrl), "/_sessionbroker/ClientInfo").ToString();
        }

        internal static bool IsValidLaunchUrl(string fieldName, string? url, out string? sessionBrokerAuthority)
        {
            // the valid command line: <prefix>:http(s)://<host>/path?query=v
            if (string.IsNullOrWhiteSpace(url))
            {
                sessionBrokerAuthority = null;
                return false;
            }

            var matchBrokerLaunchUrls = new Regex(@"^(.*):(https?:\/\/.*)$", RegexOptions.Compiled);


            //explict call for performance.
            var match = matchBrokerLaunchUrls.Match(url);
            if (match.Success && match.Groups.Count == 3)
            {
                sessionBrokerAuthority = match.Groups[2].Value; //! the 1st one, is the implicit one , like about: in the previous example.
                return true;
            }

            sessionBrokerAuthority = null;
            return false;
        }
    }
}
