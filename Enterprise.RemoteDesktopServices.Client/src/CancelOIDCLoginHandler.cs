/*
 * Cancels a pending request when the host sends its Guid identifier as a string, by cancelling the
 * token source the channel holds for that request.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Enterprise.RemoteDesktopServices.Client
{
	internal sealed class CancelOIDCLoginHandler : XmlMessageHandler<string>
	{
		[SuppressMessage("Style", "IDE0078:Use pattern matching", Justification = "Enterprise Client does not support C# 9.0 language version")]
		protected override void Handle(IEnterpriseChannel channel, string requestId)
		{
			// Identifiers that do not parse or are not known to the channel are ignored, and the
			// cast requires the channel to be a MessageChannel.
			if (Guid.TryParse(requestId, out var requestGuid) && ((MessageChannel)channel).TryGetCancellationTokenSource(requestGuid, out var cancellationTokenSource))
			{
				cancellationTokenSource.Cancel();
			}
		}
	}
}
