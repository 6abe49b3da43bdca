using System;

namespace Enterprise.RemoteDesktopServices.Client
{
    /// <summary>
    /// What the server has told one channel: the settings of RDPA, the version of SRPV, the clean
    /// exit of CWCE and what CKDM answered about drive mapping.
    /// </summary>
    public class ChannelData
    {
        public TimeSpan TimeoutForCheckDriveMapping { get; set; }
        internal DriveMappingState DriveMappingState { get; set; }
        public string ApplicationId { get; set; }
        public string TenantId { get; set; }
        public int AttachmentEmailFetchLimit { get; set; }
        public Version ServerRDPVersion { get; set; }
        public bool CleanExit { get; set; }
    }
}
