/*
 * Defines the contract for second factors at sign-in and for managing the user's own methods.
 * Validation and resend take only a transaction token, so that token is how a challenge issued
 * after a password sign-in is found again. TOTP enrollment has two steps: a begin call and a
 * completion that takes a code.
 */
using Core.Persistence.Entities;

namespace Core.Authentication.MultiFactor;

public interface ICoreMultiFactorService
{
    bool IsEnabled { get; }

    /// <summary>
    /// preferredMethod is nullable, so callers may leave the choice of method to the service.
    /// </summary>
    Task<CoreMultiFactorChallengeIssueResult> IssuePasswordChallengeAsync(
        IdentityUserEntity user,
        Guid tenantUid,
        string productCode,
        string applicationId,
        string? preferredMethod,
        CancellationToken cancellationToken = default);

    Task<CoreMultiFactorChallengeValidationResult> ValidateChallengeAsync(
        string transactionToken,
        string code,
        CancellationToken cancellationToken = default);

    Task<CoreMultiFactorChallengeIssueResult> ResendChallengeAsync(
        string transactionToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the user's own methods.
    /// </summary>
    Task<IReadOnlyList<IdentityMultiFactorMethodEntity>> ListMethodsAsync(
        Guid userUid,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Begins enrollment of a TOTP authenticator for the user.
    /// </summary>
    Task<CoreTotpEnrollment> BeginTotpEnrollmentAsync(
        IdentityUserEntity user,
        string? displayName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the uid of the method being enrolled and a code from the authenticator app. The bool
    /// reports whether enrollment completed.
    /// </summary>
    Task<bool> CompleteTotpEnrollmentAsync(
        IdentityUserEntity user,
        Guid methodUid,
        string code,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Regenerates recovery codes for the user.
    /// </summary>
    Task<IReadOnlyList<string>> RegenerateRecoveryCodesAsync(
        IdentityUserEntity user,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The bool reports whether that method was disabled for the user.
    /// </summary>
    Task<bool> DisableMethodAsync(
        IdentityUserEntity user,
        Guid methodUid,
        CancellationToken cancellationToken = default);
}
