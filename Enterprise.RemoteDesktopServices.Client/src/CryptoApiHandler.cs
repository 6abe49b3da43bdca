/*
 * Forwards each binary request to a single CryptoApiServer that lives as long as the handler, and
 * returns that server's binary reply.
 */
using TalmeRo.Cryptoki.Common.ClientServerApi;

namespace Enterprise.RemoteDesktopServices.Client
{
	internal class CryptoApiHandler : XmlMessageHandlerWithReturn<byte[], byte[]>
	{
		private readonly CryptoApiServer server = new CryptoApiServer();

		protected override byte[] DoHandle(IEnterpriseChannel channel, byte[] request)
		{
			return this.server.ExecuteBinary(request);
		}
	}
}
