/*
 * Builds Microsoft Entra OIDC client settings from two sources: host configuration, read under two
 * alternative key sections, and a tenant's provider dictionary that overrides host values field by
 * field. Each setting comes from the first source with a non-blank value, and fixed defaults such
 * as the "common" tenant fill the rest. Text values are trimmed, domain lists are lowercased and
 * deduplicated, and scope lists are split and deduplicated, so callers get normalized values.
 */
using Microsoft.Extensions.Configuration;

namespace Core.Authentication.Sso;

public static class MicrosoftEntraOidcSettingsResolver
{
    /// <summary>
    /// Resolves Microsoft Entra client settings from host configuration only.
    /// </summary>
    public static MicrosoftEntraOidcSettings? ResolveHostSettings(IConfiguration configuration)
    {
        // The "AzureAd" section is checked before the provider section, and whitespace-only values
        // count as missing: "  " followed by " abc " yields "abc".
        var clientId = FirstNonEmpty(
            configuration["AzureAd:ClientId"],
            configuration["Authentication:Providers:Microsoft:ClientId"]);

        // A blank client id means no usable host setup; IsHostConfigured relies on this null to
        // report the host as not configured.
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return null;
        }

        // Because "common" is the last candidate, tenantId is never null, which the null-forgiving
        // operator below depends on.
        var tenantId = FirstNonEmpty(
            configuration["AzureAd:TenantId"],
            configuration["Authentication:Providers:Microsoft:TenantId"],
            "common");

        // Here the provider section is checked first and the fallback uses ??, so a key that is
        // present but empty gives an empty list instead of falling through. Only when both keys
        // are absent is the fixed default domain used.
        var allowedDomains = ParseDomains(
            configuration["Authentication:Providers:Microsoft:AllowedDomains"]
            ?? configuration["AzureAd:AllowedDomains"]
            ?? "elveto.com");

        // Only a value that bool.TryParse reads as true turns provisioning on: "true" or "True"
        // give true, while "yes", "1" or a missing key give false.
        var autoProvision = bool.TryParse(
            configuration["Authentication:Providers:Microsoft:AutoProvision"],
            out var parsed) && parsed;

        return new MicrosoftEntraOidcSettings
        {
            ClientId = clientId.Trim(),
            ClientSecret = FirstNonEmpty(
                configuration["AzureAd:ClientSecret"],
                configuration["Authentication:Providers:Microsoft:ClientSecret"]),
            TenantId = tenantId!.Trim(),
            AutoProvision = autoProvision,
            AllowedDomains = allowedDomains
        };
    }

    /// <summary>
    /// Tenant <c>providerConfig</c> wins; values missing or blank clientId fall back to host settings.
    /// </summary>
    public static MicrosoftEntraOidcSettings? ResolveFromProviderConfig(
        IConfiguration hostConfiguration,
        IReadOnlyDictionary<string, object>? providerConfig,
        bool autoProvision,
        IReadOnlyList<string> allowedDomains)
    {
        // Host settings are resolved first because they are both the whole result for an empty
        // dictionary and the per-field fallback below.
        var host = ResolveHostSettings(hostConfiguration);
        // With no tenant values the host settings are returned as they are, so the autoProvision
        // and allowedDomains arguments are not applied on this path.
        if (providerConfig is null || providerConfig.Count == 0)
        {
            return host;
        }

        var clientId = GetConfigString(providerConfig, "clientId", "client_id") ?? host?.ClientId;
        // A non-null host always has a non-blank client id, so reaching this return means host is
        // null.
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return host;
        }

        var tenantId = GetConfigString(providerConfig, "tenantId", "tenant_id", "authorityTenantId")
                       ?? host?.TenantId ?? "common";
        // A tenant value "openid email,openid" becomes ["openid", "email"]. A blank value parses
        // to null, so the host scopes or the built-in default list apply instead.
        var scopes = ParseScopes(GetConfigString(providerConfig, "scopes", "scope"))
                     ?? host?.Scopes
                     ?? new[] { "openid", "profile", "email", "offline_access" };
        // Precedence is the caller's list if it is non-empty (used as given, without lowercasing),
        // then the tenant's "allowedDomains" or "allowed_domains", then the host list, then an
        // empty array.
        var resolvedDomains = allowedDomains.Count > 0
            ? allowedDomains
            : ParseDomains(GetConfigString(providerConfig, "allowedDomains", "allowed_domains"))
               is { Count: > 0 } fromConfig
                ? fromConfig
                : host?.AllowedDomains ?? Array.Empty<string>();

        return new MicrosoftEntraOidcSettings
        {
            ClientId = clientId.Trim(),
            ClientSecret = GetConfigString(providerConfig, "clientSecret", "client_secret") ?? host?.ClientSecret,
            TenantId = tenantId.Trim(),
            Scopes = scopes,
            AutoProvision = autoProvision || (host?.AutoProvision ?? false),
            AllowedDomains = resolvedDomains
        };
    }

    public static bool IsHostConfigured(IConfiguration configuration)
    {
        // Same as asking whether ResolveHostSettings returns non-null, since it returns null
        // exactly when the client id is blank.
        return !string.IsNullOrWhiteSpace(ResolveHostSettings(configuration)?.ClientId);
    }

    /// <summary>
    /// Tries each key in order and returns the first trimmed, non-blank value. Missing keys and
    /// null values are skipped, and values that are not strings are read through ToString.
    /// </summary>
    private static string? GetConfigString(IReadOnlyDictionary<string, object> config, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!config.TryGetValue(key, out var value) || value is null)
            {
                continue;
            }

            var raw = value as string ?? value.ToString();
            if (!string.IsNullOrWhiteSpace(raw))
            {
                return raw.Trim();
            }
        }

        return null;
    }

    private static IReadOnlyList<string> ParseDomains(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<string>();
        }

        // Commas and semicolons both separate entries, and duplicates are removed after
        // lowercasing: "A.com; a.com, b.org" gives ["a.com", "b.org"].
        return raw
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(domain => !string.IsNullOrWhiteSpace(domain))
            .Select(domain => domain.Trim().ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Blank input returns null rather than an empty list, so callers can fall back with ??.
    /// </summary>
    private static IReadOnlyList<string>? ParseScopes(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Spaces also separate entries. Case is kept, so "openid OpenID" keeps both entries.
        return raw
            .Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed, or null if there is
    /// none.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }
}
