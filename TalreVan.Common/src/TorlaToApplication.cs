/*
 * Describes one launchable application for data-contract serialization, and holds string constants
 * for target-type values.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace TalreVan.Common
{
    [Serializable]
    [DataContract]
    public class TorlaToApplication
    {
        [DataMember] public string ApplicationName { get; set; }
        [DataMember] public string ApplicationId { get; set; }
        [DataMember] public string ApplicationType { get; set; }
        [DataMember] public string TargetType { get; set; }
        [DataMember] public string IconUrl { get; set; }
        [DataMember] public string ShortcutIconUrl { get; set; }
        /// <summary>
        /// These three properties have no DataMember attribute, so DataContract serialization
        /// neither writes nor reads them and they keep their defaults after deserialization.
        /// </summary>
        public string ShortcutTargetPath { get; set; }
        public bool Reconnection { get; set; }
        public string TerminalServer { get; set; }
        /// <summary>
        /// IsRequired = false lets incoming data omit this member without a serialization error;
        /// the same holds for the launch URL and ForceRdp below.
        /// </summary>
        [DataMember(IsRequired = false)] public string WinzorClientInfoUrl { get; set; }

        [DataMember(IsRequired = false)] public string WinzorClientLaunchUrl { get; set; }

        [DataMember(IsRequired = false)] public bool ForceRdp { get; set; }

        public TorlaToApplication()
        {
        }
    }

    /// <summary>
    /// Constant strings for target types; RDP carries a version suffix, so comparisons need the
    /// exact text "RDPV1".
    /// </summary>
    public static class ApplicationTargetTypes
    {
        public const string RDP = "RDPV1";
        public const string WEB = "WEB";
        public const string WINZOR = "WINZOR";
    }
}
