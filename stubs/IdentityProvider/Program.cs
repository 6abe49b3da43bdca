// Stand-in for an OpenID Connect identity provider (a sign-in service, not rebuilt). It listens on 127.0.0.1 over
// http and https and serves discovery, keys (JWKS), authorize (answers at once with a code, as a user who signs in),
// token (authorization_code with PKCE, refresh_token, client_credentials with a private_key_jwt client assertion),
// and userinfo. Tokens are RS256 JWTs signed with a key made at start; the issuer is the scheme and host asked.
// Each browser sign-in is a session (the id token's sid), which its refresh tokens keep.
// Usage: IdentityProvider [--port N] [--https-port N] [--clients DIR] [--public-clients ID,ID] [--token-lifetime SECONDS]
//   port 0 (the default) takes a free port; the first two lines written are the http and https base addresses.
//   --clients DIR: the certificate (PEM or DER) of each client_credentials client, in DIR/<client_id>.pem|.cer|.crt,
//   read at each request; the client assertion's signature is checked against it.
//   --public-clients: the client ids that may sign users in (default: any); for another, authorize shows an error
//   page and does not redirect (RFC 6749 4.1.2.1), so the sign-in waits as a user left on that page.
//   The https certificate (CN=127.0.0.1) is kept in the user's My store and trusted in the user's Root store.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
int Option(string name, int value) => options.TryGetValue(name, out var v) ? int.Parse(v) : value;
var clientsDir = options.GetValueOrDefault("clients", Path.Combine(Path.GetTempPath(), "IdentityProvider", "clients"));
var tokenLifetime = Option("token-lifetime", 3600);
var publicClients = options.GetValueOrDefault("public-clients")?.Split(',');
const string User = "user";

var signingKey = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
var credentials = new SigningCredentials(signingKey, SecurityAlgorithms.RsaSha256);
var codes = new ConcurrentDictionary<string, Dictionary<string, string>>();
var refreshTokens = new ConcurrentDictionary<string, (string ClientId, string Sid, string Scope)>();
var handler = new JwtSecurityTokenHandler { MapInboundClaims = false };

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, Option("port", 0));
    k.Listen(IPAddress.Loopback, Option("https-port", 0), l => l.UseHttps(TrustedCertificate()));
});
var app = builder.Build();

string Issuer(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

string Sign(HttpContext c, string audience, IDictionary<string, object> claims, int lifetime)
{
    var now = DateTime.UtcNow;
    var payload = new JwtPayload(Issuer(c), audience, null, now.AddSeconds(Math.Min(lifetime, 0) - 60), now.AddSeconds(lifetime), now.AddSeconds(Math.Min(lifetime, 0) - 60));
    foreach (var claim in claims) payload[claim.Key] = claim.Value;
    return handler.WriteToken(new JwtSecurityToken(new JwtHeader(credentials), payload));
}

IResult Error(string error, string description, int status = 400) =>
    Results.Json(new { error, error_description = description }, statusCode: status);

IResult Tokens(HttpContext c, string clientId, string sid, string scope, string nonce)
{
    var accessToken = Sign(c, clientId, new Dictionary<string, object> { ["sub"] = User, ["client_id"] = clientId, ["scope"] = scope }, tokenLifetime);
    var hash = SHA256.HashData(Encoding.ASCII.GetBytes(accessToken));
    var idClaims = new Dictionary<string, object> { ["sub"] = User, ["name"] = User, ["sid"] = sid, ["at_hash"] = Base64UrlEncoder.Encode(hash, 0, 16) };
    if (nonce != null) idClaims["nonce"] = nonce;
    var refreshToken = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
    refreshTokens[refreshToken] = (clientId, sid, scope);
    return Results.Json(new
    {
        access_token = accessToken,
        id_token = Sign(c, clientId, idClaims, tokenLifetime),
        refresh_token = refreshToken,
        token_type = "Bearer",
        expires_in = tokenLifetime,
        scope
    });
}

IResult ClientCredentials(HttpContext c, IFormCollection form)
{
    string clientId = form["client_id"];
    // Only a private_key_jwt client assertion is accepted here, so a client secret gets
    // invalid_client with status 401, although OAuth 2.0 providers commonly allow one for this
    // grant.
    if (form["client_assertion_type"] != "urn:ietf:params:oauth:client-assertion-type:jwt-bearer")
        return Error("invalid_client", "A client assertion (private_key_jwt) is required.", 401);
    var certificateFile = new[] { ".pem", ".cer", ".crt" }.Select(e => Path.Combine(clientsDir, clientId + e)).FirstOrDefault(File.Exists);
    if (string.IsNullOrEmpty(clientId) || certificateFile == null)
        return Error("invalid_client", $"Unknown client '{clientId}'.", 401);
    try
    {
        handler.ValidateToken(form["client_assertion"], new TokenValidationParameters
        {
            IssuerSigningKey = new X509SecurityKey(X509CertificateLoader.LoadCertificateFromFile(certificateFile)),
            ValidIssuer = clientId,
            ValidAudience = $"{Issuer(c)}{c.Request.Path}",
        }, out _);
    }
    catch (Exception e) when (e is SecurityTokenException or ArgumentException)
    {
        return Error("invalid_client", e.Message, 401);
    }
    var resource = ((string)form["scope"] ?? string.Empty).Replace("/.default", string.Empty);
    var accessToken = Sign(c, resource, new Dictionary<string, object> { ["sub"] = clientId, ["azp"] = clientId, ["client_id"] = clientId }, tokenLifetime);
    return Results.Json(new { access_token = accessToken, token_type = "Bearer", expires_in = tokenLifetime });
}

app.MapGet("/.well-known/openid-configuration", (HttpContext c) => Results.Json(new
{
    issuer = Issuer(c),
    authorization_endpoint = Issuer(c) + "/authorize",
    token_endpoint = Issuer(c) + "/token",
    userinfo_endpoint = Issuer(c) + "/userinfo",
    jwks_uri = Issuer(c) + "/keys",
    response_types_supported = new[] { "code" },
    subject_types_supported = new[] { "public" },
    id_token_signing_alg_values_supported = new[] { "RS256" },
    grant_types_supported = new[] { "authorization_code", "refresh_token", "client_credentials" },
    code_challenge_methods_supported = new[] { "S256", "plain" },
    token_endpoint_auth_methods_supported = new[] { "none", "private_key_jwt" },
    scopes_supported = new[] { "openid", "profile", "offline_access" }
}));

app.MapGet("/keys", () =>
{
    var key = JsonWebKeyConverter.ConvertFromRSASecurityKey(signingKey);
    return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = key.Kid, n = key.N, e = key.E } } });
});

app.MapGet("/authorize", (HttpContext c) =>
{
    var q = c.Request.Query;
    string redirectUri = q["redirect_uri"];
    if (string.IsNullOrEmpty(redirectUri) || q["response_type"] != "code")
        return Results.BadRequest("redirect_uri and response_type=code are required.");
    if (publicClients != null && !publicClients.Contains((string)q["client_id"]))
        return Results.BadRequest($"unauthorized_client: unknown client '{q["client_id"]}'.");
    var code = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
    // Codes stay in memory until they are redeemed and never expire, while a real provider drops
    // unused codes after a short lifetime.
    codes[code] = q.ToDictionary(p => p.Key, p => (string)p.Value);
    codes[code]["sid"] = Guid.NewGuid().ToString("N"); // the sign-in session, kept by its refresh tokens
    var separator = redirectUri.Contains('?') ? "&" : "?";
    return Results.Redirect($"{redirectUri}{separator}code={code}&state={Uri.EscapeDataString(q["state"].ToString())}&iss={Uri.EscapeDataString(Issuer(c))}");
});

app.MapPost("/token", async (HttpContext c) =>
{
    var form = await c.Request.ReadFormAsync();
    switch ((string)form["grant_type"])
    {
        case "authorization_code":
            if (!codes.TryRemove((string)form["code"] ?? string.Empty, out var request))
                return Error("invalid_grant", "Unknown or used authorization code.");
            if (request.GetValueOrDefault("client_id") != form["client_id"] || request.GetValueOrDefault("redirect_uri") != form["redirect_uri"])
                return Error("invalid_grant", "client_id or redirect_uri differ from the authorization request.");
            if (request.TryGetValue("code_challenge", out var challenge))
            {
                string verifier = (string)form["code_verifier"] ?? string.Empty;
                var expected = request.GetValueOrDefault("code_challenge_method") == "plain" ? verifier : Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
                if (expected != challenge)
                    return Error("invalid_grant", "PKCE code_verifier does not match the code_challenge.");
            }
            return Tokens(c, request["client_id"], request["sid"], request.GetValueOrDefault("scope"), request.GetValueOrDefault("nonce"));
        case "refresh_token":
            if (!refreshTokens.TryRemove((string)form["refresh_token"] ?? string.Empty, out var grant) || grant.ClientId != form["client_id"])
                return Error("invalid_grant", "Unknown refresh token.");
            return Tokens(c, grant.ClientId, grant.Sid, grant.Scope, null);
        case "client_credentials":
            return ClientCredentials(c, form);
        default:
            return Error("unsupported_grant_type", $"Grant type '{form["grant_type"]}' is not supported.");
    }
});

app.MapMethods("/userinfo", new[] { "GET", "POST" }, (HttpContext c) =>
{
    var authorization = c.Request.Headers.Authorization.ToString();
    try
    {
        // Any token of this issuer signed with this key is accepted here, id tokens as well as
        // access tokens, and the scheme word before the space is not checked to be Bearer, unlike
        // a real userinfo endpoint.
        var principal = handler.ValidateToken(authorization.Substring(authorization.IndexOf(' ') + 1), new TokenValidationParameters
        {
            IssuerSigningKey = signingKey,
            ValidIssuer = Issuer(c),
            ValidateAudience = false,
        }, out _);
        // Unlike a real provider, name is only the sub claim, the fixed "user", whatever the
        // token.
        return Results.Json(new { sub = principal.FindFirstValue("sub"), name = principal.FindFirstValue("sub") });
    }
    catch (Exception e) when (e is SecurityTokenException or ArgumentException)
    {
        return Error("invalid_token", e.Message, 401);
    }
});

await app.StartAsync();
foreach (var address in app.Services.GetService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.OrderBy(a => a.StartsWith("https")))
    Console.WriteLine(address);
Console.Out.Flush();
await app.WaitForShutdownAsync();

static X509Certificate2 TrustedCertificate()
{
    const string subject = "CN=127.0.0.1, O=IdentityProvider stand-in";
    using var my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
    my.Open(OpenFlags.ReadWrite);
    var certificate = my.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subject, false)
        .FirstOrDefault(x => x.HasPrivateKey && x.NotAfter > DateTime.Now.AddDays(1));
    if (certificate == null)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
        certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        my.Add(certificate);
    }
    using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
    root.Open(OpenFlags.ReadWrite);
    if (root.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0)
        root.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
    return certificate;
}
