/*
 * Creates RS256-signed JWTs from an RSA key and checks them again. The token-returning
 * GenerateSignedJwt is the shared core: the string overload adds certificate headers and
 * serializes, and GenerateAccessToken fills standard claims first. Signing and verification both
 * get their key from GetSigningKey.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Microsoft.IdentityModel.Tokens;

namespace JALMERIX.IdentitySecurity;

public static class JwtSecurity
{
    public static string GenerateSignedJwt(RSA privateKey, X509Certificate2 certificate, JwtPayload payload)
    {
        if (certificate is null) throw new ArgumentNullException(nameof(certificate));

        var jwt = GenerateSignedJwt(privateKey: privateKey, payload: payload);

        var certKey = new X509SecurityKey(certificate);
        // These are set before WriteToken so that both values are part of the serialized header.
        jwt.Header["x5t"] = certKey.X5t;
        jwt.Header["kid"] = certKey.KeyId;

        var handler = new JwtSecurityTokenHandler();
        return handler.WriteToken(jwt);
    }

    public static JwtSecurityToken GenerateSignedJwt(RSA privateKey, JwtPayload payload)
    {
        _ = privateKey ?? throw new ArgumentNullException(nameof(privateKey));
        _ = payload ?? throw new ArgumentNullException(nameof(payload));

        var signingCredentials = new SigningCredentials(key: GetSigningKey(privateKey), algorithm: SecurityAlgorithms.RsaSha256);
        var header = new JwtHeader(signingCredentials);
        return new JwtSecurityToken(
            header: header,
            payload: payload
            );
    }

    public static SecurityToken VerifySignedJwt(RSA rsa, string token)
    {
        _ = rsa ?? throw new ArgumentNullException(nameof(rsa));

        if (string.IsNullOrEmpty(token))
            throw new ArgumentNullException(nameof(token));

        var tokenHandler = new JwtSecurityTokenHandler();
        // Only the signature and lifetime are checked. ValidateToken throws when either fails, so
        // reaching the return means the token passed, and the returned principal is discarded.
        tokenHandler.ValidateToken(token,
           new TokenValidationParameters
           {
               ValidateAudience = false,
               ValidateIssuer = false,
               ValidateLifetime = true,
               IssuerSigningKey = GetSigningKey(rsa)
           },
           out var validatedToken);
        return validatedToken;
    }

    public static JwtSecurityToken GenerateAccessToken(RSA privateKey, string clientId, string audience, JwtPayload payload, DateTime expiryTime)
    {
        _ = privateKey ?? throw new ArgumentNullException(nameof(privateKey));

        CheckNotNull(clientId, nameof(clientId));
        CheckNotNull(audience, nameof(audience));

        // A null payload becomes an empty one. Because JwtPayload is a dictionary, Add throws if
        // the caller's payload already holds any of these five claim names.
        payload ??= [];

        // exp is in Unix seconds. A DateTime of Kind Utc one hour past the epoch gives 3600, while
        // Local or Unspecified values are read as local time.
        payload.Add("exp", new DateTimeOffset(expiryTime).ToUnixTimeSeconds());
        payload.Add("iss", clientId);
        payload.Add("nonce", Guid.NewGuid());
        payload.Add("azp", clientId);
        payload.Add("aud", audience);

        return GenerateSignedJwt(privateKey, payload);
    }

    private static void CheckNotNull(string paramValue, string paramName)
    {
        if (string.IsNullOrEmpty(paramValue))
            throw new ArgumentNullException(paramName);
    }

    private static RsaSecurityKey GetSigningKey(RSA rsa)
    {
        // With caching off, the factory builds a new signature provider for each use instead of
        // keeping one in its cache.
        var cryptoProviderFactory = new CryptoProviderFactory()
        {
            CacheSignatureProviders = false
        };
        return new RsaSecurityKey(rsa)
        {
            CryptoProviderFactory = cryptoProviderFactory
        };
    }
}
