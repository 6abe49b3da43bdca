/*
 * Checks on the sending side whether a drag holds files to send. It walks the FileDrop paths,
 * counts only existing files, sums their lengths and tests each path with CheckMappable.
 * CheckMappable accepts paths that start with a drive letter and colon and are no longer than 250
 * characters.
 */
using System.IO;
using System.Windows.Forms;
using TalmeRo.Interop.DataObjects;

using System.Text.RegularExpressions;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	public static class DragDropMessageHelper
	{
		internal const int MappingPartStringLength = 9;

		public static bool HasDataToSend(ZDataObject dataObject)
		{
			return HasDataToSend(dataObject, out _, out _);
		}

		public static bool HasDataToSend(ZDataObject dataObject, out long size, out bool mappable)
		{
			var hasDataToSend = false;
			// Starts true, so a drag with no existing files reports mappable.
			mappable = true;
			size = 0;

			if (dataObject.GetDataPresent(DataFormats.FileDrop))
			{
				var fileDropList = (string[])dataObject.GetData(DataFormats.FileDrop);

				if (fileDropList != null)
				{
					foreach (var fileDrop in fileDropList)
					{
						if (!string.IsNullOrEmpty(fileDrop))
						{
							var fileInfo = new FileInfo(fileDrop);
							if (fileInfo.Exists)
							{
								mappable &= CheckMappable(fileInfo);
								hasDataToSend = true;
								size = checked(size + fileInfo.Length);
							}
						}
					}
				}
			}
			return hasDataToSend;
		}

		internal static bool CheckMappable(FileInfo fileInfo)
		{
			// Example: C:\Data\a.txt passes, while \\server\share\a.txt fails for lacking a drive
			// letter.
			var driveLetterRegex = new Regex(@"^[a-zA-Z]:");
			//30 is the maxlength of mapped directory name on client machine,
			//the max offset is "/" + 3d5f4098 = 9
			//final loc on client machine "\\tsclient\C\2+MappedDirName\fileName" < 250
			if (driveLetterRegex.IsMatch(fileInfo.FullName) && fileInfo.FullName.Length <= 250)
			{
				return true;
			}
			else
			{
				return false;
			}
		}
	}
}
