/*
 * Turns an AuthFlowState into a compact 'payload.signature' token. The payload is camelCase JSON
 * in base64url, and the signature is a base64url HMAC-SHA256 over that encoded text.
 * TryValidateState reverses this: it recomputes the signature, compares it in constant time, then
 * decodes the payload and rejects expired or malformed ones, reporting every failure as false
 * instead of throwing. The key is resolved from configuration on each signature and falls back to
 * a per-process random key, so a token validates only while the same key still resolves.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Core.Authentication.Sso;

/// <summary>
/// Signs and validates opaque OIDC state payloads.
/// </summary>
public sealed class AuthFlowStateCodec
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Created once per process; when neither configuration key is set, tokens issued before a
    /// restart or by another process fail validation.
    /// </summary>
    private static readonly string ProcessSigningKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private readonly IConfiguration _configuration;

    public AuthFlowStateCodec(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Creates a signed state token.
    /// </summary>
    /// <param name="state">Flow state.</param>
    /// <returns>Opaque signed state token.</returns>
    public string CreateState(AuthFlowState state)
    {
        var payloadJson = JsonSerializer.Serialize(state, SerializerOptions);
        var payloadBase64 = Base64UrlEncode(Encoding.UTF8.GetBytes(payloadJson));
        // The signature covers the encoded text rather than the JSON, so validation can check it
        // before decoding anything.
        var signatureBase64 = ComputeSignature(payloadBase64);
        return $"{payloadBase64}.{signatureBase64}";
    }

    /// <summary>
    /// Validates and decodes a signed state token.
    /// </summary>
    /// <param name="state">Signed state token.</param>
    /// <param name="decoded">Decoded flow state when valid.</param>
    /// <returns><c>true</c> when valid; otherwise <c>false</c>.</returns>
    public bool TryValidateState(string state, [NotNullWhen(true)] out AuthFlowState? decoded)
    {
        decoded = null;
        if (string.IsNullOrWhiteSpace(state))
        {
            return false;
        }

        // With a count of 2, everything after the first dot lands in the signature part. Base64url
        // never contains a dot, so a token with extra dots fails the signature comparison.
        var parts = state.Split('.', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2)
        {
            return false;
        }

        var expectedSignature = ComputeSignature(parts[0]);
        // Returns false for different lengths, and its timing does not depend on where the bytes
        // differ.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(expectedSignature),
                Encoding.UTF8.GetBytes(parts[1])))
        {
            return false;
        }

        try
        {
            var payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[0]));
            var payload = JsonSerializer.Deserialize<AuthFlowState>(payloadJson, SerializerOptions);
            // Expiry is checked against DateTimeOffset.UtcNow, and a token whose ExpiresAtUtc
            // equals the current instant already counts as expired.
            if (payload is null || payload.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            {
                return false;
            }

            decoded = payload;
            return true;
        }
        catch
        {
            // Invalid base64 or JSON in a correctly signed payload ends here as false.
            return false;
        }
    }

    private string ComputeSignature(string payload)
    {
        var key = ResolveSigningKey();
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        var signature = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        return Base64UrlEncode(signature);
    }

    private string ResolveSigningKey()
    {
        // The first key takes precedence; the second is consulted only when the first is blank.
        var key = _configuration["Authentication:JwtBearer:SecretKey"];
        if (string.IsNullOrWhiteSpace(key))
        {
            key = _configuration["Jwt:Key"];
        }

        return string.IsNullOrWhiteSpace(key) ? ProcessSigningKey : key;
    }

    /// <summary>
    /// Makes the text URL-safe and drops the padding, e.g. 'ab+/cw==' becomes 'ab-_cw'.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Restores the padding that Base64UrlEncode removed, e.g. a 3-character value gains one '='. A
    /// length leaving remainder 1 cannot be valid base64 and makes FromBase64String throw.
    /// </summary>
    private static byte[] Base64UrlDecode(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        switch (normalized.Length % 4)
        {
            case 2:
                normalized += "==";
                break;
            case 3:
                normalized += "=";
                break;
        }

        return Convert.FromBase64String(normalized);
    }
}
