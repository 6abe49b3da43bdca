// Stand-in for the maker's framework (TalmeRo.Cryptoki.Common.ClientServerApi): the client end of
// the PKCS#11 bridge, which serves the server's requests from this machine's smart-card module. The
// bridge is not rebuilt: this machine has no module, so every request fails.
using System;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    public class CryptoApiServer
    {
        public byte[] ExecuteBinary(byte[] request)
        {
            throw new PlatformNotSupportedException("No PKCS#11 module is installed on this machine.");
        }
    }
}
