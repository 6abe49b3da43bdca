/*
 * Defines drive-mapping outcome codes, with Success as -1 and Disabled as 0, and the channel name
 * constants used when opening the channel.
 */
using TalmeRo.IO;

namespace Enterprise.RemoteDesktopServices
{
	public enum DriveMappingResult
	{
		Success = -1,
		Disabled = 0,
		VolumeSeparatorFormatError = 5,
		ParentDirectoryDoesNotExist = 10,
		FileDoesNotExist = 20,
		DoesNotHaveReadPermissionToExistingFile = 21,
	}

	public static class EnterpriseChannelInfo
	{
		public const string CitrixChannelLegacyName = "EDICTX";
		public const string CitrixChannelName = "EDICT2";
		public const string ChannelName = "EDIENT";
	}
}
