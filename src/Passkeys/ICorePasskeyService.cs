/*
 * Defines passkey sign-in and registration as two-step exchanges. Each Begin call returns a
 * challenge. The matching Complete call takes its transaction token with the credential JSON sent
 * back by the browser. Assertion starts with no user, while registration needs the signed-in user.
 * Listing and removal are keyed by user uid.
 */
using Core.Persistence.Entities;
using Microsoft.AspNetCore.Http;

namespace Core.Authentication.Passkeys;

public interface ICorePasskeyService
{
    bool IsEnabled { get; }

    /// <summary>
    /// Begins a usernameless passkey sign-in (no user yet).
    /// </summary>
    Task<CorePasskeyChallenge> BeginAssertionAsync(
        HttpContext httpContext,
        CancellationToken cancellationToken = default);

    Task<CorePasskeyAssertionResult> CompleteAssertionAsync(
        HttpContext httpContext,
        string transactionToken,
        string credentialJson,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Begins passkey registration for an authenticated user.
    /// </summary>
    Task<CorePasskeyChallenge> BeginRegistrationAsync(
        HttpContext httpContext,
        IdentityUserEntity user,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// name is optional, so a passkey may be registered without a label.
    /// </summary>
    Task<CorePasskeyRegistrationResult> CompleteRegistrationAsync(
        HttpContext httpContext,
        IdentityUserEntity user,
        string transactionToken,
        string credentialJson,
        string? name,
        CancellationToken cancellationToken = default);

    /// <summary>Lists the user's own passkeys (management).</summary>
    Task<IReadOnlyList<IdentityPasskeyEntity>> ListAsync(
        Guid userUid,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the user uid and the raw credential id bytes. The bool reports whether a passkey was
    /// removed.
    /// </summary>
    Task<bool> RemoveAsync(
        Guid userUid,
        byte[] credentialId,
        CancellationToken cancellationToken = default);
}
