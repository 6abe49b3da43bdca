// Example for 002 with 008: makes a key and certificate, registers the certificate with the identity provider
// (stand-in: its clients folder), gets a client-credentials token with a signed client assertion, validates it
// against the provider's discovery, and prints the claims.
// Usage: ClientCredentials <https authority> [clients folder] [client id] [audience]
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using JALMERIX.IdentitySecurity;
using JALMERIX.OpenIDConnect.Token;
using Microsoft.Extensions.DependencyInjection;

var authority = args[0].TrimEnd('/');
var clients = args.ElementAtOrDefault(1) ?? Path.Combine(Path.GetTempPath(), "IdentityProvider", "clients");
var clientId = args.ElementAtOrDefault(2) ?? "example-client";
var audience = args.ElementAtOrDefault(3) ?? "api://example";

using var key = RSA.Create(2048);
using var certificate = new CertificateRequest($"CN={clientId}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddDays(1));
Directory.CreateDirectory(clients);
File.WriteAllText(Path.Combine(clients, clientId + ".pem"), certificate.ToPem());

var services = new ServiceCollection().AddHttpClient().BuildServiceProvider();
var configuration = new OpenIdConnectConfigurationHelper(null);
var discovery = await configuration.GetDiscoveryDocumentAsync(authority, default)
    ?? throw new InvalidOperationException($"No discovery document at {authority}");

var generator = new OAuthClientTokenGenerator(services.GetRequiredService<IHttpClientFactory>());
var accessToken = await generator.GetClientAccessTokenAsync(discovery.TokenEndpoint, key, certificate, clientId, audience, default);

var validator = new OAuthClientTokenValidator(configuration, null);
var token = await validator.ValidateAccessTokenAsync(new[] { authority }, audience, accessToken, default);
foreach (var claim in token.Claims)
    Console.WriteLine($"{claim.Type}: {claim.Value}");
