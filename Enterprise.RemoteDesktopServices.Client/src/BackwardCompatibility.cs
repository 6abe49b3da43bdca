using System;

namespace Enterprise.RemoteDesktopServices.Client
{
    /// <summary>
    /// What an older server, known from the version it sent with SRPV, does not understand.
    /// </summary>
    internal static class BackwardCompatibility
    {
        static readonly Version TranslatedEmailAttachmentIdVersion = new Version(4, 12);

        public static bool IsTranslatedEmailAttachmentIdSupported(ChannelData channelData)
        {
            return channelData.ServerRDPVersion != null && channelData.ServerRDPVersion >= TranslatedEmailAttachmentIdVersion;
        }
    }
}
