// Stand-in for Microsoft Entra ID's OAuth 2.0 / OpenID Connect endpoints, which cannot be reached
// here. A host plugs it in as the primary handler of the "EntraOidcClient" named HttpClient. It
// plays the user's sign-in at the authorize URL, the token endpoint (authorization code with PKCE
// or client secret) and the userinfo endpoint, from the requests and accounts it is given.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace Core.Authentication.Stubs;

/// <summary>
/// An Entra ID tenant with one registered application.
/// </summary>
public sealed class EntraIdStandIn(string clientId, string? clientSecret, params string[] redirectUris) : HttpMessageHandler
{
    private readonly Dictionary<string, Grant> _codes = [];
    private readonly Dictionary<string, Grant> _accessTokens = [];
    private readonly Dictionary<string, string> _objectIds = [];
    private readonly RSA _signingKey = RSA.Create(2048);

    /// <summary>
    /// Plays the user's sign-in at an authorize URL and returns the code and state that Entra
    /// sends back to the redirect URI.
    /// </summary>
    public (string Code, string State) SignIn(string authorizeUrl, string email, string name)
    {
        var uri = new Uri(authorizeUrl);
        var query = HttpUtility.ParseQueryString(uri.Query);
        if (uri.Host != "login.microsoftonline.com" || !uri.AbsolutePath.EndsWith("/oauth2/v2.0/authorize", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Not an Entra authorize URL.");
        }

        if (query["client_id"] != clientId || query["response_type"] != "code"
            || !redirectUris.Contains(query["redirect_uri"]) || string.IsNullOrEmpty(query["state"]))
        {
            throw new InvalidOperationException("The authorize request was refused.");
        }

        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _codes[code] = new Grant(
            uri.Segments[1].TrimEnd('/'),
            query["redirect_uri"]!,
            (query["scope"] ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries),
            query["code_challenge"],
            query["code_challenge_method"] ?? "plain",
            email,
            name);
        return (code, query["state"]!);
    }

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var uri = request.RequestUri!;
        if (request.Method == HttpMethod.Post && uri.Host == "login.microsoftonline.com" && uri.AbsolutePath.EndsWith("/oauth2/v2.0/token", StringComparison.Ordinal))
        {
            var form = HttpUtility.ParseQueryString(await request.Content!.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            return Token(uri.Segments[1].TrimEnd('/'), form);
        }

        if (request.Method == HttpMethod.Get && uri.Host == "graph.microsoft.com" && uri.AbsolutePath == "/oidc/userinfo")
        {
            var token = request.Headers.Authorization?.Scheme == "Bearer" ? request.Headers.Authorization.Parameter : null;
            return token is not null && _accessTokens.TryGetValue(token, out var grant)
                ? Json(HttpStatusCode.OK, Claims(grant))
                : new HttpResponseMessage(HttpStatusCode.Unauthorized);
        }

        return new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    private HttpResponseMessage Token(string tenant, System.Collections.Specialized.NameValueCollection form)
    {
        if (form["grant_type"] != "authorization_code")
        {
            return Error("unsupported_grant_type");
        }

        if (form["code"] is not { } code || !_codes.Remove(code, out var grant)
            || grant.Tenant != tenant || form["client_id"] != clientId || form["redirect_uri"] != grant.RedirectUri)
        {
            return Error("invalid_grant");
        }

        var verifier = form["code_verifier"];
        var proven = grant.CodeChallenge is null
            ? clientSecret is not null && form["client_secret"] == clientSecret
            : verifier is not null && grant.CodeChallenge == (grant.CodeChallengeMethod == "S256"
                ? Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
                : verifier);
        if (!proven)
        {
            return Error(grant.CodeChallenge is null ? "invalid_client" : "invalid_grant");
        }

        var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _accessTokens[accessToken] = grant;
        var response = new JsonObject
        {
            ["token_type"] = "Bearer",
            ["scope"] = string.Join(' ', grant.Scopes),
            ["expires_in"] = 3600,
            ["access_token"] = accessToken,
        };
        if (grant.Scopes.Contains("openid"))
        {
            response["id_token"] = IdToken(grant);
        }

        return Json(HttpStatusCode.OK, response);
    }

    private string IdToken(Grant grant)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = Claims(grant);
        payload["iss"] = $"https://login.microsoftonline.com/{grant.Tenant}/v2.0";
        payload["aud"] = clientId;
        payload["iat"] = now;
        payload["nbf"] = now;
        payload["exp"] = now + 3600;
        var signingInput = Base64UrlEncode(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"))
            + "." + Base64UrlEncode(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        var signature = _signingKey.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return signingInput + "." + Base64UrlEncode(signature);
    }

    private JsonObject Claims(Grant grant)
    {
        if (!_objectIds.TryGetValue(grant.Email, out var objectId))
        {
            objectId = Guid.NewGuid().ToString("D");
            _objectIds[grant.Email] = objectId;
        }

        var names = grant.Name.Split(' ', 2);
        return new JsonObject
        {
            ["oid"] = objectId,
            ["sub"] = objectId,
            ["email"] = grant.Email,
            ["preferred_username"] = grant.Email,
            ["name"] = grant.Name,
            ["given_name"] = names[0],
            ["family_name"] = names.Length > 1 ? names[1] : null,
        };
    }

    private static HttpResponseMessage Error(string error) =>
        Json(HttpStatusCode.BadRequest, new JsonObject { ["error"] = error, ["error_description"] = $"The request was refused: {error}." });

    private static HttpResponseMessage Json(HttpStatusCode status, JsonObject body) =>
        new(status) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };

    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private sealed record Grant(
        string Tenant,
        string RedirectUri,
        string[] Scopes,
        string? CodeChallenge,
        string CodeChallengeMethod,
        string Email,
        string Name);
}
