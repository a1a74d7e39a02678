namespace Core.Authentication.Sso;

/// <summary>
/// An SSO provider offered for a sign-in.
/// </summary>
public sealed class SsoProviderInfo
{
    /// <summary>Provider code, such as AzureAD.</summary>
    public string Provider { get; set; } = string.Empty;

    /// <summary>Name to show on the sign-in button.</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Whether the provider is enabled.</summary>
    public bool IsEnabled { get; set; }
}

/// <summary>
/// The identity that a provider returned.
/// </summary>
public sealed class SsoUserInfo
{
    /// <summary>Email address.</summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>Display name.</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Given name.</summary>
    public string? FirstName { get; set; }

    /// <summary>Family name.</summary>
    public string? LastName { get; set; }

    /// <summary>User ID at the provider.</summary>
    public string ProviderUserId { get; set; } = string.Empty;

    /// <summary>Groups claimed by the provider.</summary>
    public List<string> ExternalGroups { get; set; } = new();

    /// <summary>Roles claimed by the provider.</summary>
    public List<string> ExternalRoles { get; set; } = new();
}

/// <summary>
/// Outcome of an SSO callback.
/// </summary>
public sealed class SsoAuthenticationResult
{
    /// <summary>Whether the user is signed in.</summary>
    public bool Success { get; set; }

    /// <summary>Why the sign-in failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>True when the user is unknown and auto-provisioning is off.</summary>
    public bool RequiresUserCreation { get; set; }

    /// <summary>Signed-in user.</summary>
    public string? UserUid { get; set; }

    /// <summary>Tenant of the sign-in.</summary>
    public string? TenantUid { get; set; }

    /// <summary>Identity returned by the provider.</summary>
    public SsoUserInfo? UserInfo { get; set; }
}

/// <summary>
/// Provider settings that a tenant stores.
/// </summary>
public sealed class SsoConfiguration
{
    /// <summary>Whether the provider is enabled.</summary>
    public bool IsEnabled { get; set; }

    /// <summary>User types that may use the provider; empty allows all.</summary>
    public List<string>? AllowedUserTypes { get; set; }

    /// <summary>Provider values such as clientId, tenantId, clientSecret and scopes.</summary>
    public Dictionary<string, object>? ProviderConfig { get; set; }

    /// <summary>Whether unknown users are created at sign-in.</summary>
    public bool AutoProvision { get; set; }

    /// <summary>Email domains allowed to sign in; empty allows all.</summary>
    public List<string>? AllowedDomains { get; set; }
}

/// <summary>
/// A tenant's stored provider settings.
/// </summary>
public sealed class TenantSsoConfiguration
{
    /// <summary>Tenant.</summary>
    public string TenantUid { get; set; } = string.Empty;

    /// <summary>Provider code.</summary>
    public string Provider { get; set; } = string.Empty;

    /// <summary>Whether the provider is enabled.</summary>
    public bool IsEnabled { get; set; }

    /// <summary>User types that may use the provider.</summary>
    public List<string> AllowedUserTypes { get; set; } = new();

    /// <summary>Provider values.</summary>
    public Dictionary<string, object> Configuration { get; set; } = new();

    /// <summary>Whether unknown users are created at sign-in.</summary>
    public bool AutoProvision { get; set; }

    /// <summary>Email domains allowed to sign in.</summary>
    public List<string> AllowedDomains { get; set; } = new();

    /// <summary>Creation time, round-trip ("O") format.</summary>
    public string CreatedAtUtc { get; set; } = string.Empty;

    /// <summary>Last update time, round-trip ("O") format.</summary>
    public string UpdatedAtUtc { get; set; } = string.Empty;
}
