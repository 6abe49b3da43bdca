/*
 * Packages a PEM private key with an X509Certificate2 into password-protected PKCS#12 bytes, and
 * renders a certificate as PEM. Both go through BouncyCastle types and the PEM helpers in
 * RSAKeyProvider.
 */
using System.Security.Cryptography.X509Certificates;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace JALMERIX.IdentitySecurity;

public static class CertificateBuilder
{
    public static byte[] CombineCertificateWithPrivateKey(string privateKeyPem, X509Certificate2 cert, string password)
    {
        if (cert is null) throw new ArgumentNullException(nameof(cert));

        var keyObj = RSAKeyProvider.ReadPem(privateKeyPem);

        AsymmetricKeyParameter? privateKey = null;
        // The PEM may parse to a key pair or to a lone key, and only the private half is kept.
        // Unparsable text, which ReadPem turns into null, fails below.
        if (keyObj is AsymmetricCipherKeyPair pair)
            privateKey = pair.Private;
        else if (keyObj is AsymmetricKeyParameter key)
            privateKey = key;

        if (privateKey is null)
            throw new InvalidOperationException("The private key is invalid");

        var certMaterial = DotNetUtilities.FromX509Certificate(cert);
        var certEntry = new X509CertificateEntry(certMaterial);
        var entry = new AsymmetricKeyEntry(privateKey);
        var builder = new Pkcs12StoreBuilder();
        var store = builder.Build();
        // The store alias is the certificate's friendly name, and the chain holds only this
        // certificate.
        store.SetKeyEntry(cert.FriendlyName, entry, [certEntry]);

        using var ms = new MemoryStream();
        store.Save(ms, password.ToCharArray(), new SecureRandom());

        return ms.ToArray();
    }

    public static string ToPem(this X509Certificate2 cert)
    {
        var content = DotNetUtilities.FromX509Certificate(cert);
        return RSAKeyProvider.WritePem(content);
    }
}
