/*
 * Stores the server-sent authentication type and enterprise code as the AuthenticationType and
 * DomainHint values under a fixed key in the current user's 32-bit registry view.
 */
using Enterprise.RemoteDesktopServices.MessageElements;
using Microsoft.Win32;
using static System.String;

namespace Enterprise.RemoteDesktopServices.Client
{
    internal class WCAAuthenticationHandler : XmlMessageHandler<WCAAuthenticationMessage>
    {
        public const string RegistryName = @"SOFTWARE\LanleTix Global\WCAClient";

        protected override void Handle(IEnterpriseChannel channel, WCAAuthenticationMessage message)
        {
            // CreateSubKey opens the key or creates it if absent. This first open only checks that
            // the key is available; SetRegistryValue then reopens it for writing.
            using (var userKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            {
                using (var key = userKey.CreateSubKey(RegistryName))
                {
                    if (key != null && !IsNullOrEmpty(message.authenticationType.ToString()))
                    {
                        // A null enterprise code is stored as an empty string.
                        var state = new[] {message.authenticationType.ToString(), message.enterpriseCode ?? Empty};
                        SetRegistryValue(state);
                    }
                }
            }
        }

        /// <summary>
        /// Ignores anything but a two-element string array: element 0 becomes AuthenticationType
        /// and element 1 becomes DomainHint.
        /// </summary>
        protected void SetRegistryValue(object state)
        {
            using (var userKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            {
                using (var key = userKey.CreateSubKey(RegistryName, true))
                {
                    if (state is string[] strings && strings.Length == 2 && key != null)
                    {
                        var authType = strings[0];
                        var domainHint = strings[1];

                        key.SetValue("AuthenticationType", authType);
                        key.SetValue("DomainHint", domainHint);
                    }
                }
            }
        }
    }
}
