/*
 * Writes an Internet shortcut file to the user's desktop from the caption and URL sent by the
 * host. Its icon points at ApplicationIcon.ico next to the running assembly. The caption is passed
 * through PathValidation.GetSafeFilename with '_', and a numbered suffix keeps an existing
 * shortcut from being overwritten. IO and access errors are shown to the user rather than passed
 * on.
 */
using Enterprise.RemoteDesktopServices.MessageElements;
using System;
using System.IO;
using System.Reflection;
using TalmeRo.IO;

namespace Enterprise.RemoteDesktopServices.Client
{
	internal class CreateDesktopShortcutHandler : XmlMessageHandler<CreateDesktopShortcutMessage>
	{
		protected override void Handle(IEnterpriseChannel channel, CreateDesktopShortcutMessage message)
		{
			try
			{
				string safeFilename = PathValidation.GetSafeFilename(message.caption, '_');
				string shortcutBasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), safeFilename);
				string shortcutPath = shortcutBasePath;
				int copyNumber = 2;
				// Tries Name.url first, then Name (2).url, Name (3).url and so on until a name is
				// free.
				while (File.Exists(shortcutPath + ".url"))
				{
					shortcutPath = string.Concat(shortcutBasePath, " (", copyNumber, ")");
					copyNumber++;
				}
				shortcutPath = string.Concat(shortcutPath, ".url");
				string iconFileLine = string.Concat("IconFile=", Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ApplicationIcon.ico"));
				string contents = string.Concat(new string[] { "[InternetShortcut]\r\nURL=", message.url, "\r\nIconIndex=0\r\n", iconFileLine, "\r\n" });
				File.WriteAllText(shortcutPath, contents);
			}
			catch (IOException ioException)
			{
				UserNotification.ShowError(ioException.Message, Array.Empty<object>());
			}
			catch (UnauthorizedAccessException unauthorizedAccessException)
			{
				UserNotification.ShowError(unauthorizedAccessException.Message, Array.Empty<object>());
			}
		}
	}
}
