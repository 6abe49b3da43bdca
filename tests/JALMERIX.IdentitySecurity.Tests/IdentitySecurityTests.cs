using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace JALMERIX.IdentitySecurity.Tests
{
    public class IdentitySecurityTests
    {
        static string Write(JwtSecurityToken jwt) => new JwtSecurityTokenHandler().WriteToken(jwt);

        [Fact]
        public void AccessToken_IsSignedRs256AndVerifiesWithThePublicKey()
        {
            using var rsa = RSA.Create(2048);
            var token = Write(JwtSecurity.GenerateAccessToken(rsa, "client", "api", null, DateTime.UtcNow.AddMinutes(5)));
            using var publicKey = RSAKeyProvider.ImportPublicKey(rsa.ExportPublicKey());

            var verified = (JwtSecurityToken)JwtSecurity.VerifySignedJwt(publicKey, token);
            Assert.Equal("RS256", verified.Header.Alg);
            Assert.Equal("client", verified.Issuer);
            Assert.Equal("client", verified.Payload.Azp);
            Assert.Equal(new[] { "api" }, verified.Audiences);
        }

        [Fact]
        public void Verify_RejectsOtherKeyAndExpiredToken()
        {
            using var rsa = RSA.Create(2048);
            using var other = RSA.Create(2048);
            var token = Write(JwtSecurity.GenerateAccessToken(rsa, "client", "api", null, DateTime.UtcNow.AddMinutes(5)));
            Assert.ThrowsAny<SecurityTokenException>(() => JwtSecurity.VerifySignedJwt(other, token));

            var expired = Write(JwtSecurity.GenerateAccessToken(rsa, "client", "api", null, DateTime.UtcNow.AddHours(-1)));
            Assert.Throws<SecurityTokenExpiredException>(() => JwtSecurity.VerifySignedJwt(rsa, expired));
            Assert.Throws<ArgumentNullException>(() => JwtSecurity.GenerateAccessToken(rsa, "", "api", null, DateTime.UtcNow));
        }

        [Fact]
        public void JwtWithCertificate_CarriesThumbprintHeaders()
        {
            using var rsa = RSA.Create(2048);
            using var cert = new CertificateRequest("CN=client", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            var payload = new JwtPayload { { "sub", "me" }, { "exp", DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds() } };

            var token = JwtSecurity.GenerateSignedJwt(rsa, cert, payload);
            var verified = (JwtSecurityToken)JwtSecurity.VerifySignedJwt(rsa, token);
            Assert.Equal(Base64UrlEncoder.Encode(cert.GetCertHash()), verified.Header.X5t);
            Assert.Equal(cert.Thumbprint, verified.Header.Kid);
            Assert.Equal("me", verified.Subject);
        }

        [Fact]
        public void Pem_ExportsAndImportsKeys()
        {
            using var rsa = RSA.Create(2048);
            var privatePem = rsa.ExportPrivateKey();
            Assert.StartsWith("-----BEGIN RSA PRIVATE KEY-----", privatePem);
            Assert.StartsWith("-----BEGIN PUBLIC KEY-----", rsa.ExportPublicKey());

            using var imported = RSAKeyProvider.ImportPrivateKey(privatePem);
            Assert.Equal(rsa.ExportParameters(true).D, imported.ExportParameters(true).D);
            using var publicFromPrivate = RSAKeyProvider.ImportPublicKey(privatePem);
            Assert.Equal(rsa.ExportParameters(false).Modulus, publicFromPrivate.ExportParameters(false).Modulus);

            Assert.Null(RSAKeyProvider.ImportPrivateKey(rsa.ExportPublicKey()));
            Assert.Null(RSAKeyProvider.ImportPublicKey("not a pem"));
        }

        [Fact]
        public void SigningRequest_VerifiesAndReadsBack()
        {
            using var rsa = new RSACryptoServiceProvider(2048);
            var csr = new CertificateSigningRequest("CN=device", rsa);
            Assert.True(csr.Verify());

            var read = CertificateRequest.LoadSigningRequestPem(csr.ToPem(), HashAlgorithmName.SHA256);
            Assert.Equal("CN=device", read.SubjectName.Name);
            Assert.Equal(rsa.ExportParameters(false).Modulus, read.PublicKey.GetRSAPublicKey().ExportParameters(false).Modulus);
        }

        [Fact]
        public void Pfx_CombinesPemKeyWithCertificate()
        {
            using var rsa = RSA.Create(2048);
            using var cert = new CertificateRequest("CN=client", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            using var publicOnly = X509CertificateLoader.LoadCertificate(cert.RawData);

            var pfx = CertificateBuilder.CombineCertificateWithPrivateKey(rsa.ExportPrivateKey(), publicOnly, "secret");
            using var loaded = X509CertificateLoader.LoadPkcs12(pfx, "secret");
            Assert.True(loaded.HasPrivateKey);
            Assert.Equal(cert.Thumbprint, loaded.Thumbprint);
            Assert.Equal(cert.Thumbprint, X509Certificate2.CreateFromPem(publicOnly.ToPem()).Thumbprint);

            Assert.Throws<InvalidOperationException>(() => CertificateBuilder.CombineCertificateWithPrivateKey("bad", publicOnly, "secret"));
        }
    }
}
