namespace Core.Authentication.Sso;

/// <summary>
/// Signed OIDC state payload.
/// </summary>
public sealed class AuthFlowState
{
    /// <summary>
    /// Tenant context captured during authorization URL generation.
    /// </summary>
    public Guid TenantUid { get; init; }

    /// <summary>
    /// Login actor type captured during authorization URL generation.
    /// </summary>
    public string UserType { get; init; } = string.Empty;

    /// <summary>
    /// SSO provider code.
    /// </summary>
    public string Provider { get; init; } = string.Empty;

    /// <summary>
    /// Callback redirect URI echoed by authorization server.
    /// </summary>
    public string RedirectUri { get; init; } = string.Empty;

    /// <summary>
    /// Optional Core product code for product-scoped provider resolution.
    /// </summary>
    public string? ProductCode { get; init; }

    /// <summary>
    /// Optional Core application identifier for app-scoped provider resolution.
    /// </summary>
    public string? AppId { get; init; }

    /// <summary>
    /// Optional OIDC login hint used when constructing upstream authorization URLs.
    /// </summary>
    public string? LoginHint { get; init; }

    /// <summary>
    /// PKCE challenge captured for the authorization-code exchange.
    /// </summary>
    public string? CodeChallenge { get; init; }

    /// <summary>
    /// PKCE challenge method.
    /// </summary>
    public string? CodeChallengeMethod { get; init; }

    /// <summary>
    /// Absolute expiration time for state token.
    /// </summary>
    public DateTimeOffset ExpiresAtUtc { get; init; }
}
