/*
 * Talks to the Microsoft Entra v2 endpoints for the authorization-code flow. BuildAuthorizationUrl
 * produces the redirect URL carrying the signed state and an optional PKCE challenge, and
 * ExchangeAuthorizationCodeAsync later posts the returned code to the token endpoint. Identity is
 * read from the id_token payload when one is returned; otherwise the access token is sent to the
 * Microsoft Graph userinfo endpoint. Both paths produce an SsoUserInfo, and failures surface as
 * InvalidOperationException. The instance holds only the HTTP client factory and uses the named
 * client registered as EntraOidcClient.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Core.Authentication.Sso;

/// <summary>
/// Microsoft Entra OpenID Connect token and profile exchange client.
/// </summary>
public sealed class EntraOidcClient
{
    /// <summary>
    /// Case-insensitive matching lets userinfo fields such as 'sub' and 'email' bind to Sub and
    /// Email without attributes.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly IHttpClientFactory _httpClientFactory;

    public EntraOidcClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Builds Entra authorization URL.
    /// </summary>
    /// <param name="settings">Entra settings.</param>
    /// <param name="redirectUri">Callback redirect URI.</param>
    /// <param name="state">Signed state token.</param>
    /// <param name="loginHint">Optional login hint.</param>
    /// <param name="codeChallenge">Optional PKCE challenge.</param>
    /// <param name="codeChallengeMethod">Optional PKCE method.</param>
    /// <returns>Absolute authorization URL.</returns>
    public string BuildAuthorizationUrl(
        MicrosoftEntraOidcSettings settings,
        string redirectUri,
        string state,
        string? loginHint = null,
        string? codeChallenge = null,
        string? codeChallengeMethod = null)
    {
        // Every value is escaped, and scopes are joined by spaces, so ['openid', 'profile']
        // becomes 'scope=openid%20profile'.
        var queryParameters = new List<string>
        {
            "client_id=" + Uri.EscapeDataString(settings.ClientId),
            "response_type=code",
            "redirect_uri=" + Uri.EscapeDataString(redirectUri),
            "response_mode=query",
            "scope=" + Uri.EscapeDataString(string.Join(' ', settings.Scopes)),
            "state=" + Uri.EscapeDataString(state),
        };

        if (!string.IsNullOrWhiteSpace(loginHint))
        {
            // A blank hint is omitted entirely; otherwise surrounding whitespace is removed before
            // escaping.
            queryParameters.Add("login_hint=" + Uri.EscapeDataString(loginHint.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(codeChallenge))
        {
            queryParameters.Add("code_challenge=" + Uri.EscapeDataString(codeChallenge));
            // The method is sent only with a challenge and defaults to S256; a method passed
            // without a challenge is ignored.
            queryParameters.Add("code_challenge_method=" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(codeChallengeMethod) ? "S256" : codeChallengeMethod));
        }

        var queryString = string.Join('&', queryParameters);

        // The query is appended after a '?', giving '.../authorize?client_id=...'.
        return settings.AuthorizationEndpoint + "?" + queryString;
    }

    /// <summary>
    /// Exchanges authorization code for user identity claims.
    /// </summary>
    /// <param name="settings">Entra settings.</param>
    /// <param name="code">Authorization code.</param>
    /// <param name="redirectUri">Callback redirect URI.</param>
    /// <param name="codeVerifier">Optional PKCE verifier.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>SSO user info.</returns>
    public async Task<SsoUserInfo> ExchangeAuthorizationCodeAsync(
        MicrosoftEntraOidcSettings settings,
        string code,
        string redirectUri,
        string? codeVerifier = null,
        CancellationToken cancellationToken = default)
    {
        var client = _httpClientFactory.CreateClient("EntraOidcClient");
        using var request = new HttpRequestMessage(HttpMethod.Post, settings.TokenEndpoint)
        {
            Content = new FormUrlEncodedContent(BuildTokenForm(settings, code, redirectUri, codeVerifier))
        };

        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check, so the error message can include whatever the
        // token endpoint returned.
        var contents = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Entra token exchange failed with status {(int)response.StatusCode}: {contents}");
        }

        var payload = JsonSerializer.Deserialize<EntraTokenResponse>(contents, SerializerOptions)
            ?? throw new InvalidOperationException("Entra token exchange returned an empty payload.");

        // The id_token is preferred; the userinfo request is made only when it is missing.
        if (!string.IsNullOrWhiteSpace(payload.IdToken))
        {
            return ParseIdTokenClaims(payload.IdToken);
        }

        if (string.IsNullOrWhiteSpace(payload.AccessToken))
        {
            throw new InvalidOperationException("Entra token exchange returned no id_token or access_token.");
        }

        // The access token is sent as a bearer token to the Microsoft Graph OIDC userinfo
        // endpoint.
        using var userInfoRequest = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/oidc/userinfo");
        userInfoRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", payload.AccessToken);
        using var userInfoResponse = await client.SendAsync(userInfoRequest, cancellationToken).ConfigureAwait(false);
        var userInfoContents = await userInfoResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!userInfoResponse.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Entra userinfo request failed with status {(int)userInfoResponse.StatusCode}: {userInfoContents}");
        }

        var userInfo = JsonSerializer.Deserialize<EntraUserInfoResponse>(userInfoContents, SerializerOptions)
            ?? throw new InvalidOperationException("Entra userinfo returned an empty payload.");

        // Email falls back from email to preferred_username, and the display name from name to
        // email to preferred_username. Missing values become empty strings. Groups and roles are
        // not set on this path.
        return new SsoUserInfo
        {
            Email = userInfo.Email ?? userInfo.PreferredUsername ?? string.Empty,
            DisplayName = userInfo.Name ?? userInfo.Email ?? userInfo.PreferredUsername ?? string.Empty,
            FirstName = userInfo.GivenName,
            LastName = userInfo.FamilyName,
            ProviderUserId = userInfo.Sub ?? string.Empty
        };
    }

    /// <summary>
    /// Yields the form fields lazily. A PKCE verifier replaces the client secret, so with a
    /// verifier and a secret configured, only code_verifier is sent; with neither, the form carries
    /// no client credential.
    /// </summary>
    internal static IEnumerable<KeyValuePair<string, string>> BuildTokenForm(
        MicrosoftEntraOidcSettings settings,
        string code,
        string redirectUri,
        string? codeVerifier)
    {
        yield return new KeyValuePair<string, string>("grant_type", "authorization_code");
        yield return new KeyValuePair<string, string>("client_id", settings.ClientId);
        yield return new KeyValuePair<string, string>("code", code);
        yield return new KeyValuePair<string, string>("redirect_uri", redirectUri);
        if (!string.IsNullOrWhiteSpace(codeVerifier))
        {
            yield return new KeyValuePair<string, string>("code_verifier", codeVerifier);
        }
        else if (!string.IsNullOrWhiteSpace(settings.ClientSecret))
        {
            yield return new KeyValuePair<string, string>("client_secret", settings.ClientSecret);
        }
    }

    private static SsoUserInfo ParseIdTokenClaims(string idToken)
    {
        // Only the second dot-separated segment, the claims payload, is read.
        var tokenParts = idToken.Split('.');
        if (tokenParts.Length < 2)
        {
            throw new InvalidOperationException("Entra id_token was not a valid JWT.");
        }

        var payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(tokenParts[1]));
        using var document = JsonDocument.Parse(payloadJson);
        var root = document.RootElement;

        // The email falls back through email, preferred_username and upn, ending in an empty
        // string.
        var email = GetString(root, "email")
            ?? GetString(root, "preferred_username")
            ?? GetString(root, "upn")
            ?? string.Empty;

        // The user ID prefers the oid claim over sub, and the display name falls back to the
        // resolved email.
        return new SsoUserInfo
        {
            Email = email,
            DisplayName = GetString(root, "name") ?? email,
            FirstName = GetString(root, "given_name"),
            LastName = GetString(root, "family_name"),
            ProviderUserId = GetString(root, "oid") ?? GetString(root, "sub") ?? string.Empty,
            ExternalGroups = GetStringArray(root, "groups"),
            ExternalRoles = GetStringArray(root, "roles")
        };
    }

    /// <summary>
    /// Returns null when the property is absent or not a string, so a numeric claim yields null
    /// instead of throwing.
    /// </summary>
    private static string? GetString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    /// <summary>
    /// Keeps non-blank string items, trimmed and deduplicated case-insensitively, with the first
    /// spelling kept. For example, [' A ', 'a', 5, ''] becomes ['A'], and a missing or non-array
    /// claim yields an empty list.
    /// </summary>
    private static List<string> GetStringArray(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return new List<string>();
        }

        return value.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Restores base64url padding the same way as the state codec; a length leaving remainder 1
    /// makes FromBase64String throw.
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

    /// <summary>
    /// Only the two tokens that the exchange reads are bound; other fields in the response are
    /// ignored.
    /// </summary>
    private sealed class EntraTokenResponse
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("id_token")]
        public string? IdToken { get; set; }
    }

    private sealed class EntraUserInfoResponse
    {
        public string? Sub { get; set; }

        public string? Email { get; set; }

        /// <summary>
        /// Explicit names are needed for underscored fields, because case-insensitive matching does
        /// not map 'preferred_username' to PreferredUsername.
        /// </summary>
        [JsonPropertyName("preferred_username")]
        public string? PreferredUsername { get; set; }

        public string? Name { get; set; }

        [JsonPropertyName("given_name")]
        public string? GivenName { get; set; }

        [JsonPropertyName("family_name")]
        public string? FamilyName { get; set; }
    }
}
