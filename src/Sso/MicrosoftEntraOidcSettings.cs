namespace Core.Authentication.Sso;

/// <summary>
/// Microsoft Entra OpenID Connect provider settings.
/// </summary>
public sealed class MicrosoftEntraOidcSettings
{
    /// <summary>
    /// Application client identifier.
    /// </summary>
    public string ClientId { get; init; } = string.Empty;

    /// <summary>
    /// Application client secret.
    /// </summary>
    public string? ClientSecret { get; init; }

    /// <summary>
    /// Tenant identifier, supports <c>common</c> and <c>organizations</c> for multi-tenant scenarios.
    /// </summary>
    public string TenantId { get; init; } = "common";

    /// <summary>
    /// Requested OpenID Connect scopes.
    /// </summary>
    public IReadOnlyList<string> Scopes { get; init; } = new[] { "openid", "profile", "email", "offline_access" };

    /// <summary>
    /// Allowed email domains for user access. Leave empty to disable domain restriction.
    /// </summary>
    public IReadOnlyList<string> AllowedDomains { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Enables just-in-time user provisioning from external claims.
    /// </summary>
    public bool AutoProvision { get; init; }

    /// <summary>
    /// Authority URL used by this tenant type.
    /// </summary>
    public string Authority => string.IsNullOrWhiteSpace(TenantId)
        ? "https://login.microsoftonline.com/common/oauth2/v2.0"
        : $"https://login.microsoftonline.com/{TenantId.Trim()}/oauth2/v2.0";

    /// <summary>
    /// Authorization endpoint.
    /// </summary>
    public string AuthorizationEndpoint => Authority + "/authorize";

    /// <summary>
    /// Token endpoint.
    /// </summary>
    public string TokenEndpoint => Authority + "/token";
}
