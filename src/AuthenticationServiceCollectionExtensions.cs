/*
 * Registers the authentication services with dependency injection in two independent entry points.
 * AddCentralizedAuthentication adds password hashing, the signed SSO state codec, the Entra client
 * with its named HTTP client, and the multi-factor services. It uses TryAdd for the time provider
 * and the multi-factor types, so earlier registrations are kept. AddCorePasskeys binds passkey
 * options from configuration, normalizes the relying-party ID and origins, and always publishes
 * the normalized options. It validates them and adds the Identity, passkey and origin-check
 * registrations only when passkeys are enabled. Configured origins and browser-reported origins
 * both pass through NormalizeOrigin, so they are compared in the same canonical form.
 */
using System.Net;
using Core.Authentication.PasswordHashing;
using Core.Authentication.MultiFactor;
using Core.Authentication.Passkeys;
using Core.Authentication.Sso;
using Core.Persistence.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Core.Authentication;

/// <summary>
/// Service registration extensions for Core.Authentication.
/// </summary>
public static class AuthenticationServiceCollectionExtensions
{
    /// <summary>
    /// Registers password hashing and SSO abstractions/services.
    /// </summary>
    /// <param name="services">Service collection.</param>
    /// <returns>Updated service collection.</returns>
    public static IServiceCollection AddCentralizedAuthentication(this IServiceCollection services)
    {
        services.AddSingleton<IPasswordHasher, Argon2PasswordHasher>();
        services.AddSingleton<IPasswordValidationService, PasswordValidationService>();
        services.AddSingleton<AuthFlowStateCodec>();
        services.AddSingleton<EntraOidcClient>();
        // The name must match the one EntraOidcClient passes to CreateClient; any other name would
        // give it a client without this registration's configuration.
        services.AddHttpClient("EntraOidcClient");
        services.AddScoped<ISsoService, SsoService>();
        services.AddDataProtection();
        // TryAdd keeps any TimeProvider registered earlier; AddCorePasskeys does the same, so
        // calling both methods registers only one.
        services.TryAddSingleton(TimeProvider.System);
        // TryAddScoped lets a host register its own policy or service before this call without it
        // being replaced.
        services.TryAddScoped<ICoreMultiFactorPolicy, ConfigurationCoreMultiFactorPolicy>();
        services.TryAddScoped<ICoreMultiFactorService, CoreMultiFactorService>();
        
        return services;
    }

    /// <summary>
    /// Registers passkey options and, when enabled, the passkey services.
    /// </summary>
    /// <param name="services">Service collection.</param>
    /// <param name="configuration">Application configuration.</param>
    /// <returns>Updated service collection.</returns>
    public static IServiceCollection AddCorePasskeys(this IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // Without the section, a fresh options instance stands in, so the normalization below
        // never sees a null object.
        var configured = configuration.GetSection(CorePasskeyOptions.SectionName).Get<CorePasskeyOptions>()
            ?? new CorePasskeyOptions();
        configured.RelyingPartyId = NormalizeRelyingPartyId(configured.RelyingPartyId);
        configured.AllowedOrigins = configured.AllowedOrigins
            .Select(NormalizeOrigin)
            .Where(origin => origin is not null)
            .Select(origin => origin!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A disabled configuration may be incomplete, because validation runs only when passkeys
        // are enabled.
        if (configured.Enabled)
        {
            ValidatePasskeyConfiguration(configured);
        }

        // Registered even when disabled, so consumers can read Enabled and the normalized values;
        // the instance is fixed here and does not follow later configuration changes.
        services.AddSingleton<IOptions<CorePasskeyOptions>>(Options.Create(configured));
        if (!configured.Enabled)
        {
            return services;
        }

        services.AddDataProtection();
        services.TryAddSingleton(TimeProvider.System);
        services.AddIdentityCore<IdentityUserEntity>().AddSignInManager();
        // One class backs both store interfaces, and TryAdd leaves any store the host registered
        // earlier in place.
        services.TryAddScoped<IUserStore<IdentityUserEntity>, CoreIdentityPasskeyStore>();
        services.TryAddScoped<IUserPasskeyStore<IdentityUserEntity>, CoreIdentityPasskeyStore>();
        services.TryAddScoped<IPasskeyHandler<IdentityUserEntity>, PasskeyHandler<IdentityUserEntity>>();
        services.TryAddScoped<ICorePasskeyService, CorePasskeyService>();

        // Built once outside the callback, so each origin check is a case-insensitive set lookup
        // against the normalized origins.
        var allowedOrigins = configured.AllowedOrigins.ToHashSet(StringComparer.OrdinalIgnoreCase);
        services.Configure<IdentityPasskeyOptions>(passkeyOptions =>
        {
            passkeyOptions.ServerDomain = configured.RelyingPartyId;
            // Under the WebAuthn model, both settings demand that the authenticator verify the
            // user and keep a discoverable credential.
            passkeyOptions.UserVerificationRequirement = "required";
            passkeyOptions.ResidentKeyRequirement = "required";
            // Any cross-origin ceremony is rejected outright. Otherwise the browser-reported
            // origin is normalized like the configured ones, so an origin carrying a path, query
            // or non-HTTP scheme is refused.
            passkeyOptions.ValidateOrigin = context =>
            {
                var isAllowed = false;
                if (!context.CrossOrigin)
                {
                    var normalized = NormalizeOrigin(context.Origin);
                    if (normalized is not null)
                    {
                        isAllowed = allowedOrigins.Contains(normalized);
                    }
                }

                return ValueTask.FromResult(isAllowed);
            };
        });

        return services;
    }

    /// <summary>
    /// Returns null for blank input; otherwise the value is trimmed, stripped of trailing dots and
    /// lowercased, e.g. ' Example.COM. ' becomes 'example.com'.
    /// </summary>
    private static string? NormalizeRelyingPartyId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim().TrimEnd('.').ToLowerInvariant();
    }

    private static string? NormalizeOrigin(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || uri.AbsolutePath != "/"
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            return null;
        }

        return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }

    /// <summary>
    /// Throws during service registration, so a bad enabled configuration surfaces before any
    /// passkey request is handled.
    /// </summary>
    private static void ValidatePasskeyConfiguration(CorePasskeyOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.RelyingPartyId))
        {
            throw new InvalidOperationException("Enabled passkeys require Authentication:Passkeys:RelyingPartyId.");
        }

        if (options.AllowedOrigins.Count == 0)
        {
            throw new InvalidOperationException("Enabled passkeys require at least one exact Authentication:Passkeys:AllowedOrigins value.");
        }

        foreach (var origin in options.AllowedOrigins)
        {
            // Every entry already passed NormalizeOrigin, so constructing the Uri cannot fail
            // here.
            var uri = new Uri(origin, UriKind.Absolute);
            // Only 'localhost' or a loopback IP address may use plain http.
            var isLocal = string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
                || (IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address));
            if (!isLocal && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException("Passkey origins must use HTTPS outside local development.");
            }

            // The host must equal the relying-party ID or be a subdomain of it, and the leading
            // dot matters. With 'example.com', 'app.example.com' passes but 'notexample.com'
            // fails.
            if (!string.Equals(uri.Host, options.RelyingPartyId, StringComparison.OrdinalIgnoreCase)
                && !uri.Host.EndsWith("." + options.RelyingPartyId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Passkey origin '{origin}' is outside relying-party ID '{options.RelyingPartyId}'.");
            }
        }
    }
}
