/*
 * Exercises client-credentials token issue and access-token validation against an identity
 * provider process. Each test instance makes a fresh RSA key and a self-signed certificate for it,
 * and writes the certificate as PEM into a temporary clients directory. It then starts the
 * provider with that directory, so the provider knows the identity "client". GetToken asks the
 * authority's /token endpoint for a token, passing the key and certificate, and Validate checks a
 * token against one authority and an expected audience. The tests cover success, an unknown
 * client, a wrong audience, a token from another issuer and an already expired token.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using IdentityProvider;
using JALMERIX.IdentitySecurity;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace JALMERIX.OpenIDConnect.Token.Tests
{
    public sealed class TokenTests : IDisposable
    {
        /// <summary>
        /// Created once per test instance and handed to every provider process the instance starts,
        /// including the extra one in the expiry test.
        /// </summary>
        readonly string clients = Directory.CreateTempSubdirectory().FullName;
        readonly RSA key = RSA.Create(2048);
        readonly X509Certificate2 certificate;
        readonly IdentityProviderProcess idp;

        public TokenTests()
        {
            var request = new CertificateRequest("CN=client", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Valid from a day back to a day ahead, so small clock differences between test and
            // provider do not put the certificate outside its validity window.
            certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            File.WriteAllText(Path.Combine(clients, "client.pem"), certificate.ToPem());
            // The PEM file is written before the provider is started with the directory on its
            // command line.
            idp = new IdentityProviderProcess("--clients", clients);
        }

        public void Dispose() => idp.Dispose();

        /// <summary>
        /// A new service collection per call supplies the IHttpClientFactory. The "api" passed here
        /// matches the audience that the success test later validates against.
        /// </summary>
        Task<string> GetToken(string authority, string clientId = "client") =>
            new OAuthClientTokenGenerator(new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>())
                .GetClientAccessTokenAsync(authority + "/token", key, certificate, clientId, "api", default);

        /// <summary>
        /// Only one authority is accepted, and the remaining collaborators are given null.
        /// </summary>
        static Task<System.IdentityModel.Tokens.Jwt.JwtSecurityToken> Validate(string authority, string audience, string token) =>
            new OAuthClientTokenValidator(new OpenIdConnectConfigurationHelper(null), null).ValidateAccessTokenAsync(new[] { authority }, audience, token, default);

        [Fact]
        public async Task ClientCredentialsToken_ValidatesAgainstDiscovery_ToItsClaims()
        {
            var token = await GetToken(idp.HttpsAuthority);

            var validated = await Validate(idp.HttpsAuthority, "api", token);
            Assert.Equal("client", validated.Subject);
            Assert.Equal(idp.HttpsAuthority, validated.Issuer);
        }

        [Fact]
        public async Task ErrorAnswer_BecomesInvalidOperationException()
        {
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => GetToken(idp.HttpsAuthority, "unknown"));
            Assert.Contains("invalid_client", e.Message);
        }

        [Fact]
        public async Task WrongAudienceAndUnknownIssuer_GiveTheirExceptionType()
        {
            var token = await GetToken(idp.HttpsAuthority);
            // Same token, but the audience "other" instead of "api", which gives the
            // TokenValidation failure type.
            var wrongAudience = await Assert.ThrowsAsync<ValidateTokenException>(() => Validate(idp.HttpsAuthority, "other", token));
            Assert.Equal(ValidateTokenExceptionType.TokenValidation, wrongAudience.Type);

            // Issued by the HTTP authority, so its issuer differs from the HTTPS authority it is
            // checked against, which gives Token rather than TokenValidation.
            var otherIssuer = await GetToken(idp.HttpAuthority);
            var unknownIssuer = await Assert.ThrowsAsync<ValidateTokenException>(() => Validate(idp.HttpsAuthority, "api", otherIssuer));
            Assert.Equal(ValidateTokenExceptionType.Token, unknownIssuer.Type);
        }

        [Fact]
        public async Task ExpiredToken_GivesTokenExpired()
        {
            // A second provider with a negative token lifetime issues tokens that are already
            // expired. The using statement stops it when the test ends, while the class-level
            // provider keeps running.
            using var expiring = new IdentityProviderProcess("--clients", clients, "--token-lifetime", "-600");
            var token = await GetToken(expiring.HttpsAuthority);

            var e = await Assert.ThrowsAsync<ValidateTokenException>(() => Validate(expiring.HttpsAuthority, "api", token));
            Assert.Equal(ValidateTokenExceptionType.TokenExpired, e.Type);
        }
    }
}
