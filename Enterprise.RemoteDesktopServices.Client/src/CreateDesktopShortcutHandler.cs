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
				string str = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), safeFilename);
				string str1 = str;
				int num = 2;
				while (File.Exists(str1 + ".url"))
				{
					str1 = string.Concat(str, " (", num, ")");
					num++;
				}
				str1 = string.Concat(str1, ".url");
				string str2 = string.Concat("IconFile=", Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ApplicationIcon.ico"));
				string str3 = string.Concat(new string[] { "[InternetShortcut]\r\nURL=", message.url, "\r\nIconIndex=0\r\n", str2, "\r\n" });
				File.WriteAllText(str1, str3);
			}
			catch (IOException message1)
			{
				UserNotification.ShowError(message1.Message, Array.Empty<object>());
			}
			catch (UnauthorizedAccessException unauthorizedAccessException)
			{
				UserNotification.ShowError(unauthorizedAccessException.Message, Array.Empty<object>());
			}
		}
	}
}
