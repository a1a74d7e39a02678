using Core.Primitives;

namespace Core.Authentication.Sso;

/// <summary>
/// Abstraction for SSO authentication flows.
/// </summary>
public interface ISsoService
{
    /// <summary>
    /// Indicates whether a tenant user type has at least one enabled SSO provider.
    /// </summary>
    /// <param name="tenantId">Tenant identifier.</param>
    /// <param name="userType">Identity type.</param>
    /// <returns>Whether SSO is enabled for the login context.</returns>
    Task<bool> IsSsoEnabledForUserTypeAsync(Uuid7 tenantId, string userType);

    /// <summary>
    /// Returns enabled providers for tenant user type.
    /// </summary>
    /// <param name="tenantId">Tenant identifier.</param>
    /// <param name="userType">Identity type.</param>
    /// <returns>Enabled providers.</returns>
    Task<List<SsoProviderInfo>> GetEnabledProvidersAsync(Uuid7 tenantId, string userType);

    /// <summary>
    /// Builds provider authorization URL.
    /// </summary>
    /// <param name="tenantId">Tenant identifier.</param>
    /// <param name="provider">Provider code.</param>
    /// <param name="userType">Identity type.</param>
    /// <param name="redirectUri">Callback redirect URI.</param>
    /// <param name="loginHint">Optional login hint.</param>
    /// <param name="codeChallenge">Optional PKCE challenge.</param>
    /// <param name="codeChallengeMethod">Optional PKCE method.</param>
    /// <returns>Absolute authorization URL.</returns>
    Task<string> GetAuthorizationUrlAsync(
        Uuid7 tenantId,
        string provider,
        string userType,
        string redirectUri,
        string? loginHint = null,
        string? codeChallenge = null,
        string? codeChallengeMethod = null);

    /// <summary>
    /// Builds provider authorization URL with optional product and application scope.
    /// </summary>
    /// <param name="tenantId">Tenant identifier.</param>
    /// <param name="provider">Provider code.</param>
    /// <param name="userType">Identity type.</param>
    /// <param name="redirectUri">Callback redirect URI.</param>
    /// <param name="loginHint">Optional login hint.</param>
    /// <param name="codeChallenge">Optional PKCE challenge.</param>
    /// <param name="codeChallengeMethod">Optional PKCE method.</param>
    /// <param name="productCode">Optional Core product code.</param>
    /// <param name="appId">Optional Core application identifier.</param>
    /// <returns>Absolute authorization URL.</returns>
    Task<string> GetAuthorizationUrlAsync(
        Uuid7 tenantId,
        string provider,
        string userType,
        string redirectUri,
        string? loginHint,
        string? codeChallenge,
        string? codeChallengeMethod,
        string? productCode,
        string? appId)
    {
        if (!string.IsNullOrWhiteSpace(productCode) || !string.IsNullOrWhiteSpace(appId))
        {
            throw new NotSupportedException("The configured SSO service does not support product/application-scoped authorization flows.");
        }

        return GetAuthorizationUrlAsync(tenantId, provider, userType, redirectUri, loginHint, codeChallenge, codeChallengeMethod);
    }

    /// <summary>
    /// Authenticates callback authorization code.
    /// </summary>
    /// <param name="tenantId">Tenant identifier.</param>
    /// <param name="provider">Provider code.</param>
    /// <param name="code">Authorization code.</param>
    /// <param name="redirectUri">Callback redirect URI.</param>
    /// <param name="state">Opaque callback state token.</param>
    /// <param name="codeVerifier">Optional PKCE verifier.</param>
    /// <returns>SSO authentication result.</returns>
    Task<SsoAuthenticationResult> AuthenticateAsync(Uuid7 tenantId, string provider, string code, string redirectUri, string? state = null, string? codeVerifier = null);

    /// <summary>
    /// Configures provider settings.
    /// </summary>
    /// <param name="tenantId">Tenant identifier.</param>
    /// <param name="provider">Provider code.</param>
    /// <param name="config">Provider configuration.</param>
    /// <returns>Task.</returns>
    Task ConfigureSsoAsync(Uuid7 tenantId, string provider, SsoConfiguration config);

    /// <summary>
    /// Disables provider.
    /// </summary>
    /// <param name="tenantId">Tenant identifier.</param>
    /// <param name="provider">Provider code.</param>
    /// <returns>Task.</returns>
    Task DisableSsoAsync(Uuid7 tenantId, string provider);

    /// <summary>
    /// Gets persisted configuration for provider.
    /// </summary>
    /// <param name="tenantId">Tenant identifier.</param>
    /// <param name="provider">Provider code.</param>
    /// <returns>Configuration or <c>null</c> when absent.</returns>
    Task<TenantSsoConfiguration?> GetConfigurationAsync(Uuid7 tenantId, string provider);
}
