/*
 * Moves RSA keys between PEM text and .NET RSA objects through BouncyCastle. ReadPem and WritePem
 * do the PEM work for this class and the others in the assembly. Both swallow errors, giving null
 * or an empty string instead of an exception. The import methods return null when the PEM holds no
 * usable key.
 */
using System.Security.Cryptography;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.IO;

namespace JALMERIX.IdentitySecurity;
public static class RSAKeyProvider
{
    public static RSA? ImportPrivateKey(string pem)
    {
        var pemObject = ReadPem(pem);
        var rsa = RSA.Create();
        rsa.KeySize = 2048;

        // Both branches accept only private keys that carry CRT parameters; a PEM that parses to
        // anything else gives null.
        if (pemObject is AsymmetricCipherKeyPair pair)
        {
            var parameters = DotNetUtilities.ToRSAParameters(pair.Private as RsaPrivateCrtKeyParameters);
            rsa.ImportParameters(parameters);
            return rsa;
        }

        if (pemObject is RsaPrivateCrtKeyParameters keyParameters)
        {
            var parameters = DotNetUtilities.ToRSAParameters(keyParameters);
            rsa.ImportParameters(parameters);
            return rsa;
        }

        return null;
    }

    public static RSA? ImportPublicKey(string pem)
    {
        var pemObject = ReadPem(pem);
        var rsa = RSA.Create();
        rsa.KeySize = 2048;
        if (pemObject is AsymmetricCipherKeyPair pair)
        {
            var parameters = DotNetUtilities.ToRSAParameters(pair.Public as RsaKeyParameters);
            rsa.ImportParameters(parameters);
            return rsa;
        }
        if (pemObject is RsaPrivateCrtKeyParameters privateKey)
        {
            // The public key is rebuilt from the private key's modulus and public exponent, so a
            // private PEM also yields its public half.
            var publicKey = new RsaKeyParameters(isPrivate: false, modulus: privateKey.Modulus, exponent: privateKey.PublicExponent);
            var parameters = DotNetUtilities.ToRSAParameters(publicKey);
            rsa.ImportParameters(parameters);
            return rsa;
        }
        if (pemObject is RsaKeyParameters keyParameters)
        {
            var parameters = DotNetUtilities.ToRSAParameters(keyParameters);
            rsa.ImportParameters(parameters);
            return rsa;
        }

        return null;
    }

    public static string ExportPrivateKey(this RSA rsa)
    {
        var pair = DotNetUtilities.GetRsaKeyPair(rsa);
        return WritePem(pair.Private);
    }

    public static string ExportPublicKey(this RSA rsa)
    {
        // GetRsaKeyPair reads the full parameters, so the instance must hold a private key even
        // though only the public half is written.
        var pair = DotNetUtilities.GetRsaKeyPair(rsa);
        return WritePem(pair.Public);
    }

    internal static object? ReadPem(string pem)
    {
        object? result = null;
        try
        {
            using var reader = new StringReader(pem);
            var pemReader = new PemReader(reader);
            // Only the first PEM object is read, and text with no PEM block gives null.
            result = pemReader.ReadObject();
        }
        catch { }
        return result;
    }

    internal static string WritePem(object obj)
    {
        var result = string.Empty;
        try
        {
            var strBuilder = new System.Text.StringBuilder();
            var writer = new PemWriter(new StringWriter(strBuilder));
            writer.WriteObject(obj);
            // Flushing pushes the PEM writer's buffered text into the StringBuilder before it is
            // read.
            writer.Writer.Flush();
            result = strBuilder.ToString();
        }
        catch { }
        return result;
    }
}
