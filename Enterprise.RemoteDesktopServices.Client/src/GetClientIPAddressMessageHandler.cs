/*
 * Asks WCAClient for the client IP address of a domain, passing the timestamp and token as quoted
 * arguments. The tab-separated reply is split into the address and a Base64-decoded signature.
 */
using Enterprise.RemoteDesktopServices.MessageElements;
using System;
using System.Text;
using TalmeRo.Shared;

namespace Enterprise.RemoteDesktopServices.Client
{
	internal class GetClientIPAddressMessageHandler : XmlMessageHandlerWithReturn<GetClientIPAddressMessage, GetClientIPAddressResultMessage>
	{
		protected override GetClientIPAddressResultMessage DoHandle(IEnterpriseChannel channel,
			GetClientIPAddressMessage message)
		{
			string[] replyFields = WCAClient.Execute(message.domain, $"GetClientIp {QuoteArgument($"{message.timestamp}")} {QuoteArgument($"{message.token}")}").Split(new char[] { '\t' });
			return new GetClientIPAddressResultMessage()
			{
				clientIPAddress = replyFields[0],
				signature = Convert.FromBase64String(replyFields[1])
			};
		}

		/// <summary>
		/// Wraps the value in double quotes. Each quote gets a backslash, backslashes before a
		/// quote or at the end are doubled, and other backslashes stay as they are. For example,
		/// a"b becomes "a\"b", c:\ becomes "c:\\", and null gives "".
		/// </summary>
		private static string QuoteArgument(string value)
		{
			var sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in value ?? string.Empty)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
				backslashes = 0;
				sb.Append(c);
			}
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}
	}
}
