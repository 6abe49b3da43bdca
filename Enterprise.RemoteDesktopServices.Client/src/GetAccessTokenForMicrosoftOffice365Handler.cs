/*
 * Returns an access token from MicrosoftIdentityHelper for the channel's data, and throws
 * ArgumentNullException when the channel has no application id.
 */
using System;

namespace Enterprise.RemoteDesktopServices.Client
{
	internal class GetAccessTokenForMicrosoftOffice365Handler : XmlMessageHandlerWithReturn<string, string>
	{
		protected override string DoHandle(IEnterpriseChannel channel, string message)
		{
			ChannelData data = ((EnterpriseChannel)channel).Data;
			// A null id and an empty id are both rejected.
			if (string.IsNullOrEmpty(data.ApplicationId))
			{
				throw new ArgumentNullException("ApplicationId", "ChannelData.ApplicationId is empty. Cannot retrieve access token without application id.");
			}
			return MicrosoftIdentityHelper.Instance.GetAccessToken(data);
		}
	}
}
