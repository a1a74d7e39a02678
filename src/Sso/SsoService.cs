/*
 * Handles per-tenant single sign-on. Provider settings are stored as JSON in configuration rows
 * keyed by scope type, tenant and provider name, and are read back to decide which providers each
 * user type may use. GetAuthorizationUrlAsync starts a login by packing tenant, user type,
 * redirect URI and PKCE data into a state token and returning the Entra authorization URL.
 * AuthenticateAsync then needs that state: it checks the state against the callback, exchanges the
 * code, checks the email domain, and finds or auto-creates the user. When a tenant has no row for
 * an Entra provider, host configuration stands in.
 */
using System.Linq;
using System.Text.Json;
using Core.Logging;
using Core.Persistence;
using Core.Persistence.Entities;
using Core.Persistence.Entities.Config;
using Core.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Core.Authentication.Sso;

/// <summary>
/// SSO service implementation using tenant-scoped <c>CoreConfigurationEntry</c> rows.
/// Microsoft Entra uses OIDC authorization-code + PKCE against the configured tenant/client.
/// </summary>
public class SsoService : ISsoService
{
    private readonly CoreDbContext _db;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Creates the state token at login start and validates it at the callback; the token carries
    /// the flow data between the two calls.
    /// </summary>
    private readonly AuthFlowStateCodec _authFlowStateCodec;
    private readonly EntraOidcClient _entraOidcClient;
    private readonly ICoreLogger _logger;
    /// <summary>
    /// ScopeType value that marks configuration rows as SSO settings. Within it each row is keyed
    /// by tenant and provider name, giving one row per tenant and provider.
    /// </summary>
    private const string SsoScopeType = "tenant_sso_configuration";

    public SsoService(
        CoreDbContext db,
        ICoreLoggerFactory loggerFactory,
        IConfiguration configuration,
        AuthFlowStateCodec authFlowStateCodec,
        EntraOidcClient entraOidcClient)
    {
        _db = db;
        _configuration = configuration;
        _authFlowStateCodec = authFlowStateCodec;
        _entraOidcClient = entraOidcClient;
        _logger = loggerFactory.CreateLogger<SsoService>();
    }

    public async Task<bool> IsSsoEnabledForUserTypeAsync(Uuid7 tenantId, string userType)
    {
        // Only enabled rows with readable JSON are returned here, so disabled providers never make
        // SSO count as enabled.
        var providers = await GetTenantConfigurationsAsync(tenantId.ToGuid());
        foreach (var config in providers)
        {
            if (IsUserTypeAllowed(config, userType))
            {
                return true;
            }
        }

        // Host Entra is considered only when no tenant row admits the user type, and only for the
        // platform user types.
        return MicrosoftEntraOidcSettingsResolver.IsHostConfigured(_configuration) && IsUserTypeAllowedForPlatformEntra(userType);
    }

    public async Task<List<SsoProviderInfo>> GetEnabledProvidersAsync(Uuid7 tenantId, string userType)
    {
        var configs = await GetTenantConfigurationsAsync(tenantId.ToGuid());
        var eligible = new List<SsoProviderInfo>();
        foreach (var config in configs)
        {
            if (IsUserTypeAllowed(config, userType))
            {
                eligible.Add(new SsoProviderInfo
                {
                    Provider = config.Provider,
                    DisplayName = GetProviderDisplayName(config.Provider),
                    IsEnabled = true
                });
            }
        }

        // The host Entra entry is added only when no tenant provider qualifies, so any eligible
        // tenant provider hides it from the list.
        if (eligible.Count == 0 && MicrosoftEntraOidcSettingsResolver.IsHostConfigured(_configuration) &&
            IsUserTypeAllowedForPlatformEntra(userType))
        {
            eligible.Add(new SsoProviderInfo
            {
                Provider = "AzureAD",
                DisplayName = "Microsoft Entra ID",
                IsEnabled = true
            });
        }

        return eligible;
    }

    public async Task<string> GetAuthorizationUrlAsync(
        Uuid7 tenantId,
        string provider,
        string userType,
        string redirectUri,
        string? loginHint = null,
        string? codeChallenge = null,
        string? codeChallengeMethod = null)
    {
        // Delegates with no product code or app id, which leaves those fields null in the state.
        return await GetAuthorizationUrlAsync(
            tenantId,
            provider,
            userType,
            redirectUri,
            loginHint,
            codeChallenge,
            codeChallengeMethod,
            null,
            null);
    }

    public async Task<string> GetAuthorizationUrlAsync(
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
        var config = await ResolveProviderConfigurationAsync(tenantId.ToGuid(), provider);
        // A stored row is returned even when disabled, so IsEnabled is checked here as well.
        if (config == null || !config.IsEnabled)
        {
            throw new InvalidOperationException($"SSO provider '{provider}' is not configured or enabled for tenant {tenantId}");
        }

        if (!IsUserTypeAllowed(config, userType))
        {
            throw new UnauthorizedAccessException($"SSO provider '{provider}' is not allowed for user type '{userType}'");
        }

        var entraSettings = ResolveEntraSettings(config);
        if (entraSettings is null)
        {
            throw new InvalidOperationException($"SSO provider '{provider}' is not configured for Entra OIDC.");
        }

        // The state records the redirect URI and code challenge so the callback can require the
        // same values. It also records the normalized provider name and expires ten minutes from
        // now.
        var state = _authFlowStateCodec.CreateState(new AuthFlowState
        {
            TenantUid = tenantId.ToGuid(),
            UserType = userType,
            Provider = NormalizeProviderName(provider),
            RedirectUri = redirectUri,
            ProductCode = string.IsNullOrWhiteSpace(productCode) ? null : productCode.Trim(),
            AppId = string.IsNullOrWhiteSpace(appId) ? null : appId.Trim(),
            CodeChallenge = codeChallenge,
            CodeChallengeMethod = codeChallengeMethod,
            LoginHint = loginHint,
            ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(10)
        });

        return _entraOidcClient.BuildAuthorizationUrl(
            entraSettings,
            redirectUri,
            state,
            loginHint,
            codeChallenge,
            codeChallengeMethod);
    }

    public async Task<SsoAuthenticationResult> AuthenticateAsync(
        Uuid7 tenantId,
        string provider,
        string code,
        string redirectUri,
        string? state = null,
        string? codeVerifier = null)
    {
        var config = await ResolveProviderConfigurationAsync(tenantId.ToGuid(), provider);
        if (config == null || !config.IsEnabled)
        {
            return new SsoAuthenticationResult
            {
                Success = false,
                ErrorMessage = $"SSO provider '{provider}' is not configured or enabled"
            };
        }

        AuthFlowState? flowState = null;
        if (string.IsNullOrWhiteSpace(state))
        {
            return new SsoAuthenticationResult { Success = false, ErrorMessage = "Invalid state token" };
        }

        // The state must decode, pass the codec's checks and belong to the tenant named in the
        // callback; otherwise the same generic error is returned.
        if (!_authFlowStateCodec.TryValidateState(state, out flowState) || flowState.TenantUid != tenantId.ToGuid())
        {
            return new SsoAuthenticationResult { Success = false, ErrorMessage = "Invalid state token" };
        }

        // Compared ordinally, so a difference in case or a trailing slash fails the match.
        if (!string.Equals(flowState.RedirectUri, redirectUri, StringComparison.Ordinal))
        {
            return new SsoAuthenticationResult { Success = false, ErrorMessage = "Redirect URI does not match the auth start request." };
        }

        // If the start request sent a code challenge, a verifier must accompany the callback. If
        // no challenge was sent, a missing verifier is accepted here.
        if (string.IsNullOrWhiteSpace(codeVerifier) && !string.IsNullOrWhiteSpace(flowState.CodeChallenge))
        {
            return new SsoAuthenticationResult { Success = false, ErrorMessage = "PKCE code verifier is required for this auth flow." };
        }

        // The user type comes from the state, not from the caller, so it is the one checked when
        // the flow started.
        if (!IsUserTypeAllowed(config, flowState.UserType))
        {
            return new SsoAuthenticationResult
            {
                Success = false,
                ErrorMessage = $"SSO provider '{provider}' is not allowed for user type '{flowState.UserType}'"
            };
        }

        // Failures from the code exchange or the database are logged, and their message is
        // returned instead of being thrown.
        try
        {
            var entraSettings = ResolveEntraSettings(config);
            if (entraSettings is null)
            {
                return new SsoAuthenticationResult
                {
                    Success = false,
                    ErrorMessage = $"SSO provider '{provider}' is not configured for Entra OIDC."
                };
            }

            var userInfo = await _entraOidcClient.ExchangeAuthorizationCodeAsync(
                entraSettings,
                code,
                redirectUri,
                codeVerifier).ConfigureAwait(false);

            if (!ValidateEmailDomain(userInfo.Email, config.AllowedDomains))
            {
                return new SsoAuthenticationResult { Success = false, ErrorMessage = "Email domain not allowed for SSO" };
            }

            var user = await FindOrCreateUserAsync(tenantId.ToGuid(), userInfo, config, flowState?.UserType);
            if (user == null)
            {
                return new SsoAuthenticationResult
                {
                    Success = false,
                    RequiresUserCreation = true,
                    ErrorMessage = "User not found and auto-provisioning is disabled"
                };
            }

            return new SsoAuthenticationResult
            {
                Success = true,
                UserUid = Uuid7.From(user.UserUid).ToString(),
                TenantUid = tenantId.ToString(),
                UserInfo = userInfo
            };
        }
        catch (Exception ex)
        {
            _logger.Error("Error authenticating via SSO", ex);
            return new SsoAuthenticationResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Creates or replaces the tenant's row for the provider. The key is the trimmed name with its
    /// case kept, which is why lookups also try the normalized form.
    /// </summary>
    public async Task ConfigureSsoAsync(Uuid7 tenantId, string provider, SsoConfiguration config)
    {
        var tenantGuid = tenantId.ToGuid();
        var normalizedProvider = provider.Trim();
        var now = DateTime.UtcNow;

        var payload = new SsoConfigPayload
        {
            Provider = normalizedProvider,
            IsEnabled = config.IsEnabled,
            AllowedUserTypes = config.AllowedUserTypes?.ToList() ?? new List<string>(),
            ProviderConfig = config.ProviderConfig ?? new Dictionary<string, object>(),
            AutoProvision = config.AutoProvision,
            AllowedDomains = config.AllowedDomains?.ToList() ?? new List<string>(),
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };

        var existing = await _db.CoreConfigurationEntries
            .FirstOrDefaultAsync(e =>
                e.ScopeType == SsoScopeType &&
                e.TenantUid == tenantGuid &&
                e.Key == normalizedProvider);

        if (existing is null)
        {
            _db.CoreConfigurationEntries.Add(new CoreConfigurationEntryEntity
            {
                ConfigUid = Uuid7.New().ToGuid(),
                ScopeType = SsoScopeType,
                TenantUid = tenantGuid,
                Key = normalizedProvider,
                ValueJson = JsonSerializer.Serialize(payload),
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            });
        }
        else
        {
            // Keeps the original creation time, taken from the stored JSON or, if that cannot be
            // read, from the row's own column.
            payload.CreatedAtUtc = TryDeserializePayload(existing.ValueJson)?.CreatedAtUtc ?? existing.CreatedAtUtc;
            payload.UpdatedAtUtc = now;
            existing.ValueJson = JsonSerializer.Serialize(payload);
            existing.UpdatedAtUtc = now;
        }

        // A single save covers both the insert and the update path.
        await _db.SaveChangesAsync();
    }

    public async Task DisableSsoAsync(Uuid7 tenantId, string provider)
    {
        var normalizedProvider = provider.Trim();
        var existing = await _db.CoreConfigurationEntries
            .FirstOrDefaultAsync(e =>
                e.ScopeType == SsoScopeType &&
                e.TenantUid == tenantId.ToGuid() &&
                e.Key == normalizedProvider);

        // Does nothing when no row exists for this tenant and provider.
        if (existing is not null)
        {
            // Unreadable JSON is replaced by a payload holding only the provider name and default
            // values, now marked disabled.
            var payload = TryDeserializePayload(existing.ValueJson) ?? new SsoConfigPayload { Provider = normalizedProvider };
            payload.IsEnabled = false;
            payload.UpdatedAtUtc = DateTime.UtcNow;
            existing.ValueJson = JsonSerializer.Serialize(payload);
            existing.UpdatedAtUtc = DateTime.UtcNow;
            await _db.SaveChangesAsync();
        }
    }

    public async Task<TenantSsoConfiguration?> GetConfigurationAsync(Uuid7 tenantId, string provider)
    {
        // Reads only stored rows, with no host fallback, and returns them whether enabled or not.
        var config = await GetConfigurationAsyncInternal(tenantId.ToGuid(), provider);
        if (config == null)
        {
            return null;
        }

        return new TenantSsoConfiguration
        {
            TenantUid = tenantId.ToString(),
            Provider = config.Provider,
            IsEnabled = config.IsEnabled,
            AllowedUserTypes = config.AllowedUserTypes,
            Configuration = config.ProviderConfig,
            AutoProvision = config.AutoProvision,
            AllowedDomains = config.AllowedDomains,
            CreatedAtUtc = config.CreatedAtUtc.ToUniversalTime().ToString("O"),
            UpdatedAtUtc = config.UpdatedAtUtc.ToUniversalTime().ToString("O")
        };
    }

    /// <summary>
    /// Resolves provider config from DB; falls back to host-configured Entra settings for Entra providers.
    /// </summary>
    private async Task<SsoConfigPayload?> ResolveProviderConfigurationAsync(Guid tenantId, string provider)
    {
        var normalizedProvider = NormalizeProviderName(provider);
        // Tries the trimmed name as given first, then the normalized form, so rows saved as
        // "AzureAD" or as "azuread" are both found.
        var stored = await GetConfigurationAsyncInternal(tenantId, provider) ??
                     await GetConfigurationAsyncInternal(tenantId, normalizedProvider);
        if (stored is not null)
        {
            return stored;
        }

        if (!IsEntraProvider(normalizedProvider) || !MicrosoftEntraOidcSettingsResolver.IsHostConfigured(_configuration))
        {
            return null;
        }

        var hostSettings = MicrosoftEntraOidcSettingsResolver.ResolveHostSettings(_configuration);
        if (hostSettings is null)
        {
            return null;
        }

        // Synthetic host-backed payload. Its user types match IsUserTypeAllowedForPlatformEntra,
        // and its clientId and tenantId entries let ResolveFromProviderConfig rebuild the full
        // settings, including the secret, from host configuration.
        return new SsoConfigPayload
        {
            Provider = "AzureAD",
            IsEnabled = true,
            AllowedUserTypes = new List<string> { "platform_admin", "internal", "Admin" },
            AutoProvision = hostSettings.AutoProvision,
            AllowedDomains = hostSettings.AllowedDomains.ToList(),
            ProviderConfig = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["clientId"] = hostSettings.ClientId,
                ["tenantId"] = hostSettings.TenantId
            }
        };
    }

    /// <summary>
    /// Returns null for providers outside the Entra set, and callers treat that as not configured.
    /// </summary>
    private MicrosoftEntraOidcSettings? ResolveEntraSettings(SsoConfigPayload config)
    {
        if (!IsEntraProvider(config.Provider))
        {
            return null;
        }

        return MicrosoftEntraOidcSettingsResolver.ResolveFromProviderConfig(
            _configuration,
            config.ProviderConfig,
            config.AutoProvision,
            config.AllowedDomains);
    }

    private static bool IsEntraProvider(string provider)
    {
        var normalized = NormalizeProviderName(provider);
        // Compared after normalizing: "Microsoft_Entra" and "microsoft entra" both become
        // "microsoft-entra" and match.
        return normalized is "azuread" or "microsoft-entra" or "oidc" or "microsoft";
    }

    private static bool IsUserTypeAllowedForPlatformEntra(string userType)
    {
        // Case-insensitive check against the same three user types that the host fallback payload
        // allows.
        return string.Equals(userType, "platform_admin", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(userType, "internal", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(userType, "Admin", StringComparison.OrdinalIgnoreCase);
    }

    private async Task<SsoConfigPayload?> GetConfigurationAsyncInternal(Guid tenantId, string provider)
    {
        var normalizedProvider = provider.Trim();
        // AsNoTracking because the result is only read. The key must equal the trimmed provider
        // name exactly as the database compares it.
        var entity = await _db.CoreConfigurationEntries
            .AsNoTracking()
            .FirstOrDefaultAsync(c =>
                c.ScopeType == SsoScopeType &&
                c.TenantUid == tenantId &&
                c.Key == normalizedProvider);

        // Returns null both when no row exists and when its JSON cannot be read.
        return TryDeserializePayload(entity?.ValueJson);
    }

    private async Task<List<SsoConfigPayload>> GetTenantConfigurationsAsync(Guid tenantId)
    {
        var entities = await _db.CoreConfigurationEntries
            .AsNoTracking()
            .Where(c => c.ScopeType == SsoScopeType && c.TenantUid == tenantId)
            .ToListAsync();

        // Rows with unreadable JSON or with IsEnabled false are dropped.
        return entities
            .Select(e => TryDeserializePayload(e.ValueJson))
            .Where(p => p is not null && p!.IsEnabled)
            .Cast<SsoConfigPayload>()
            .ToList();
    }

    private bool IsUserTypeAllowed(SsoConfigPayload config, string userType)
    {
        // An empty or missing list admits every user type.
        if (config.AllowedUserTypes == null || config.AllowedUserTypes.Count == 0)
        {
            return true;
        }

        return config.AllowedUserTypes.Contains(userType, StringComparer.OrdinalIgnoreCase);
    }

    private string GetProviderDisplayName(string provider)
    {
        return NormalizeProviderName(provider) switch
        {
            "azuread" or "microsoft-entra" or "microsoft" => "Microsoft Entra ID",
            "googleworkspace" => "Google Workspace",
            "okta" => "Okta",
            "saml" => "SAML 2.0",
            "oidc" => "OpenID Connect",
            _ => provider
        };
    }

    private static string NormalizeProviderName(string provider)
    {
        // For example, " Google_Workspace " becomes "google-workspace".
        return provider.Trim().ToLowerInvariant().Replace(' ', '-').Replace('_', '-');
    }

    private bool ValidateEmailDomain(string email, List<string>? allowedDomains)
    {
        if (allowedDomains == null || allowedDomains.Count == 0)
        {
            return true;
        }

        var normalizedAllowed = allowedDomains
            .Select(d => d.Trim().ToLowerInvariant())
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .ToList();

        // Takes the text after the last '@', or the whole string when there is none. An empty
        // result, as from an empty email, is rejected.
        var emailDomain = email.Split('@').LastOrDefault()?.ToLowerInvariant();
        if (string.IsNullOrEmpty(emailDomain))
        {
            return false;
        }

        // Matches the domain exactly or any subdomain of it, after both sides are lowercased.
        return normalizedAllowed.Any(d => emailDomain == d || emailDomain.EndsWith("." + d));
    }

    private async Task<IdentityUserEntity?> FindOrCreateUserAsync(Guid tenantId, SsoUserInfo userInfo, SsoConfigPayload config, string? preferredUserType)
    {
        var normalizedEmail = userInfo.Email.Trim().ToLowerInvariant();
        // Matches within the tenant on email, case-insensitively. An existing user is returned
        // whether or not auto-provisioning is on.
        var existingUser = await _db.IdentityUsers
            .FirstOrDefaultAsync(u => u.TenantUid == tenantId && u.EmailAddress != null && u.EmailAddress.ToLower() == normalizedEmail);
        if (existingUser != null)
        {
            return existingUser;
        }

        if (!config.AutoProvision)
        {
            return null;
        }

        // With no allowed types configured, new users default to "platform_admin".
        var allowedTypes = config.AllowedUserTypes is { Count: > 0 }
            ? config.AllowedUserTypes.Select(t => t.Trim()).ToArray()
            : new[] { "platform_admin" };

        // The preferred type is kept if it is allowed; otherwise the first allowed type is used.
        // With ["internal", "Admin"] and "customer", the new user becomes "internal".
        var newUserType = string.IsNullOrWhiteSpace(preferredUserType) || !allowedTypes.Contains(preferredUserType, StringComparer.OrdinalIgnoreCase)
            ? allowedTypes.FirstOrDefault() ?? "platform_admin"
            : preferredUserType;

        var newUser = new IdentityUserEntity
        {
            UserUid = Uuid7.New().ToGuid(),
            TenantUid = tenantId,
            EmailAddress = userInfo.Email,
            Username = userInfo.Email,
            DisplayName = userInfo.DisplayName,
            FirstName = userInfo.FirstName ?? string.Empty,
            LastName = userInfo.LastName ?? string.Empty,
            UserType = newUserType,
            IsActive = true,
            PasswordHash = null,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow
        };

        _db.IdentityUsers.Add(newUser);

        // Links the new user to the SSO identity under a lowercased name such as "sso:azuread".
        _db.UserAuthProviders.Add(new UserAuthProviderEntity
        {
            UserAuthProviderUid = Uuid7.New().ToGuid(),
            UserUid = newUser.UserUid,
            ProviderName = $"sso:{config.Provider}".ToLowerInvariant(),
            ProviderUserId = userInfo.ProviderUserId,
            ProviderEmail = userInfo.Email,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow
        });

        // The user and the provider link are saved together in one call.
        await _db.SaveChangesAsync();

        return newUser;
    }

    /// <summary>
    /// Any parse failure yields null, so a corrupt row behaves as if it were absent.
    /// </summary>
    private static SsoConfigPayload? TryDeserializePayload(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<SsoConfigPayload>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// JSON shape stored in each row's ValueJson. When deserialized, ProviderConfig values arrive
    /// as JsonElement objects, which the resolver reads through ToString.
    /// </summary>
    private sealed class SsoConfigPayload
    {
        public string Provider { get; set; } = string.Empty;
        public bool IsEnabled { get; set; }
        public List<string> AllowedUserTypes { get; set; } = new();
        public Dictionary<string, object> ProviderConfig { get; set; } = new();
        public bool AutoProvision { get; set; }
        public List<string> AllowedDomains { get; set; } = new();
        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }
}
