/*
 * Builds a PKCS#10 certificate signing request signed with SHA-256 with RSA, and writes it as PEM.
 * The public constructor converts the .NET key to a BouncyCastle pair and hands it to the private
 * one, which signs through the base class.
 */
using System.Security.Cryptography;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace JALMERIX.IdentitySecurity;


public class CertificateSigningRequest : Pkcs10CertificationRequest
{
    /// <summary>
    /// Initialize a new instance of the <see cref="CertificateSigningRequest"></see> class.
    /// </summary>
    /// <param name="subjectName">The Certificate subject.</param>
    /// <param name="rsa">The RSA asymmetric provider.</param>
    public CertificateSigningRequest(string subjectName, RSACryptoServiceProvider rsa)
        : this(
              subjectName: subjectName, 
              keyPair: DotNetUtilities.GetRsaKeyPair(rsa)
              )
    {
    }

    /// <summary>
    /// The subject string is parsed as an X.500 name such as CN=example, O=org. The empty attribute
    /// set means no extensions are requested.
    /// </summary>
    private CertificateSigningRequest(string subjectName, Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair keyPair)
        : base(
              signatureAlgorithm: oids[PkcsObjectIdentifiers.Sha256WithRsaEncryption].ToString(),
              subject: new X509Name(subjectName ?? throw new ArgumentNullException(nameof(subjectName))),
              publicKey: (keyPair ?? throw new ArgumentNullException(nameof(keyPair))).Public,
              attributes: new DerSet(),
              signingKey: keyPair.Private
              )
    {
    }

    public string ToPem() => RSAKeyProvider.WritePem(this);
}
