/*
 * Tells the receiver which sign-in method to use, either user name and password or token, together
 * with an enterprise code.
 */
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
    [XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
    public sealed class WCAAuthenticationMessage
    {
        /// <summary>
        /// XmlSerializer writes enum members by name, so renaming one breaks messages read by the
        /// other side.
        /// </summary>
        public enum WCAAuthenticationType
        {
            UsernameAndPassword,
            TokenBased
        }

        public WCAAuthenticationMessage.WCAAuthenticationType authenticationType;
        public string enterpriseCode;

        public WCAAuthenticationMessage()
        {
        }

        public WCAAuthenticationMessage(WCAAuthenticationMessage.WCAAuthenticationType authenticationType, string enterpriseCode)
        {
            this.authenticationType = authenticationType;
            this.enterpriseCode = enterpriseCode;
        }
    }
}
