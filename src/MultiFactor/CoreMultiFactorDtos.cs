/*
 * Status values for issuing and checking second-factor challenges, plus the policy hook a host
 * implements to decide whether a sign-in needs a second factor.
 */
using Core.Persistence.Entities;

namespace Core.Authentication.MultiFactor;

public enum CoreMultiFactorChallengeIssueStatus
{
    Issued,
    Throttled,
    Locked,
    Unavailable,
    Expired,
}

public enum CoreMultiFactorChallengeValidationStatus
{
    Valid,
    Invalid,
    InvalidFormat,
    Expired,
    Locked,
    Replayed,
    NotFound,
}

/// <summary>
/// Policy seam: the host decides whether MFA gates a given product/application.
/// </summary>
public interface ICoreMultiFactorPolicy
{
    /// <summary>
    /// The user, sign-in method, product and application are all passed, so the answer can differ
    /// for each combination.
    /// </summary>
    ValueTask<bool> RequiresSecondFactorAsync(
        IdentityUserEntity user,
        string authenticationMethod,
        string productCode,
        string applicationId,
        CancellationToken cancellationToken = default);
}
