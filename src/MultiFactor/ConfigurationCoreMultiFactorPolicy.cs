/*
 * Decides whether a sign-in must pass a second factor by reading the multi-factor options section
 * from configuration on every call, so configuration changes apply without rebuilding the policy.
 * If the section is absent, a default options instance is used. The answer is computed
 * synchronously and wrapped in a completed ValueTask.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Persistence.Entities;
using Microsoft.Extensions.Configuration;

namespace Core.Authentication.MultiFactor;

internal sealed class ConfigurationCoreMultiFactorPolicy : ICoreMultiFactorPolicy
{
    private readonly IConfiguration _configuration;

    public ConfigurationCoreMultiFactorPolicy(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public ValueTask<bool> RequiresSecondFactorAsync(
        IdentityUserEntity user,
        string authenticationMethod,
        string? productCode,
        string? applicationId,
        CancellationToken cancellationToken = default)
    {
        CoreMultiFactorOptions options = _configuration
            .GetSection(CoreMultiFactorOptions.SectionName)
            .Get<CoreMultiFactorOptions>()
            ?? new CoreMultiFactorOptions();

        // Because && binds tighter than ||, leaving both lists empty puts every product and
        // application in scope; otherwise either a product code or an application id match is
        // enough, e.g. codes ["crm"] with productCode " CRM " matches.
        bool scopeMatched = options.RequiredProductCodes.Count == 0
            && options.RequiredApplicationIds.Count == 0
            || ContainsNormalized(options.RequiredProductCodes, productCode)
            || ContainsNormalized(options.RequiredApplicationIds, applicationId);

        // The method check is exact and case-sensitive, so "Password" never triggers a second
        // factor.
        bool requiresSecondFactor = options.Enabled
            && options.RequireForPassword
            && scopeMatched
            && string.Equals(authenticationMethod, "password", StringComparison.Ordinal);

        return ValueTask.FromResult(requiresSecondFactor);
    }

    /// <summary>
    /// Compares trimmed values ignoring case; a null or blank candidate never matches, and blank
    /// configured entries are skipped.
    /// </summary>
    private static bool ContainsNormalized(IEnumerable<string> configuredValues, string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
            return false;

        string normalizedCandidate = candidate.Trim();

        return configuredValues.Any(value =>
            !string.IsNullOrWhiteSpace(value)
            && string.Equals(value.Trim(), normalizedCandidate, StringComparison.OrdinalIgnoreCase));
    }
}
