/*
 * Runs WebAuthn passkey sign-in (assertion) and registration (attestation) through ASP.NET Core
 * Identity's passkey handler and store. Each Begin method asks the handler for browser options and
 * ceremony state. It stores a one-use ceremony row and returns that state inside a time-limited,
 * data-protected token. The matching Complete method unprotects the token and atomically marks the
 * ceremony row consumed. Only then does it pass the state and the client's credential JSON back to
 * the handler. Every public operation first checks that passkeys are enabled and configured, and
 * queries are scoped to the configured relying party.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Core.Persistence;
using Core.Persistence.Entities;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Core.Authentication.Passkeys;

internal sealed class CorePasskeyService(
    CoreDbContext db,
    IPasskeyHandler<IdentityUserEntity> passkeyHandler,
    IUserPasskeyStore<IdentityUserEntity> passkeyStore,
    IDataProtectionProvider dataProtectionProvider,
    IOptions<CorePasskeyOptions> options,
    TimeProvider timeProvider)
    : ICorePasskeyService
{
    private const string AssertionPurpose = "assertion";
    private const string RegistrationPurpose = "registration";

    /// <summary>
    /// The purpose string isolates these tokens from other protectors. The time-limited wrapper
    /// embeds an expiry, so Unprotect throws once the lifetime given at Protect has passed.
    /// </summary>
    private readonly ITimeLimitedDataProtector _transactionProtector = dataProtectionProvider
        .CreateProtector("Core.Authentication.Passkeys.Transaction.v1").ToTimeLimitedDataProtector();

    public bool IsEnabled => options.Value.Enabled;

    public async Task<CorePasskeyChallenge> BeginAssertionAsync(HttpContext httpContext,
        CancellationToken cancellationToken = default)
    {
        EnsureEnabled();
        // No user is passed, so the request options are not narrowed to one account; the account
        // is learned from the assertion result.
        var request = await passkeyHandler.MakeRequestOptionsAsync(null, httpContext).ConfigureAwait(false);
        return await CreateChallengeAsync(AssertionPurpose, null, request.RequestOptionsJson, request.AssertionState,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<CorePasskeyAssertionResult> CompleteAssertionAsync(HttpContext httpContext,
        string transactionToken, string credentialJson, CancellationToken cancellationToken = default)
    {
        EnsureEnabled();
        // Assertion tokens are issued with a null user, and ConsumeTransactionAsync requires an
        // exact match on purpose and user. A registration token therefore cannot complete a
        // sign-in.
        var transaction = await ConsumeTransactionAsync(transactionToken, AssertionPurpose, null, cancellationToken)
            .ConfigureAwait(false);
        if (transaction is null)
        {
            return new CorePasskeyAssertionResult(false, Error: "The passkey challenge is invalid, expired, or already used.");
        }

        var assertion = await passkeyHandler.PerformAssertionAsync(new PasskeyAssertionContext
        {
            HttpContext = httpContext,
            CredentialJson = credentialJson,
            AssertionState = transaction.State
        }).ConfigureAwait(false);

        // A valid signature is still refused when the resolved identity is inactive.
        if (!assertion.Succeeded || assertion.User is null || assertion.Passkey is null || !assertion.User.IsActive)
        {
            return new CorePasskeyAssertionResult(false, Error: "Passkey verification failed.");
        }

        // Writes back the passkey returned by the handler, so data it refreshed during the
        // assertion is persisted before success is reported.
        await passkeyStore.AddOrUpdatePasskeyAsync(assertion.User, assertion.Passkey, cancellationToken)
            .ConfigureAwait(false);
        return new CorePasskeyAssertionResult(true, assertion.User);
    }

    public async Task<CorePasskeyChallenge> BeginRegistrationAsync(HttpContext httpContext,
        IdentityUserEntity user, CancellationToken cancellationToken = default)
    {
        EnsureEnabled();
        EnsureActiveUser(user);
        var existingCount = await db.IdentityPasskeys
            .CountAsync(passkey => passkey.UserUid == user.UserUid && passkey.RelyingPartyId == RelyingPartyId,
                cancellationToken).ConfigureAwait(false);
        // The configured limit is clamped to 1–20: for example, 0 becomes 1 and 50 becomes 20.
        // Only passkeys for the current relying party are counted.
        if (existingCount >= Math.Clamp(options.Value.MaxPasskeysPerUser, 1, 20))
        {
            throw new InvalidOperationException("The account has reached its passkey limit.");
        }

        // The account name falls back from email to username, then to the user GUID in "D" form.
        // The display name falls back to this account name when blank.
        var account = user.EmailAddress ?? user.Username ?? user.UserUid.ToString("D");
        var request = await passkeyHandler.MakeCreationOptionsAsync(new PasskeyUserEntity
        {
            Id = user.UserUid.ToString("D"),
            Name = account,
            DisplayName = string.IsNullOrWhiteSpace(user.DisplayName) ? account : user.DisplayName
        }, httpContext).ConfigureAwait(false);

        // Unlike assertion, the ceremony is bound to this user's UserUid, so only the same user
        // can complete it.
        return await CreateChallengeAsync(RegistrationPurpose, user.UserUid, request.CreationOptionsJson,
            request.AttestationState, cancellationToken).ConfigureAwait(false);
    }

    public async Task<CorePasskeyRegistrationResult> CompleteRegistrationAsync(HttpContext httpContext,
        IdentityUserEntity user, string transactionToken, string credentialJson, string? name,
        CancellationToken cancellationToken = default)
    {
        EnsureEnabled();
        EnsureActiveUser(user);
        var transaction = await ConsumeTransactionAsync(transactionToken, RegistrationPurpose, user.UserUid,
            cancellationToken).ConfigureAwait(false);
        if (transaction is null)
        {
            return new CorePasskeyRegistrationResult(false, Error: "The passkey challenge is invalid, expired, or already used.");
        }

        var attestation = await passkeyHandler.PerformAttestationAsync(new PasskeyAttestationContext
        {
            HttpContext = httpContext,
            CredentialJson = credentialJson,
            AttestationState = transaction.State
        }).ConfigureAwait(false);

        // The user handle echoed back must equal this user's GUID in "D" form, compared
        // case-insensitively. A response made from another user's creation options is rejected.
        if (!attestation.Succeeded || attestation.Passkey is null || attestation.UserEntity is null ||
            !string.Equals(attestation.UserEntity.Id, user.UserUid.ToString("D"), StringComparison.OrdinalIgnoreCase))
        {
            return new CorePasskeyRegistrationResult(false, Error: "Passkey registration failed.");
        }

        // A blank or missing name becomes "Passkey " followed by the current UTC date as
        // yyyy-MM-dd.
        attestation.Passkey.Name = NormalizeName(name) ?? $"Passkey {timeProvider.GetUtcNow():yyyy-MM-dd}";
        await passkeyStore.AddOrUpdatePasskeyAsync(user, attestation.Passkey, cancellationToken).ConfigureAwait(false);
        return new CorePasskeyRegistrationResult(true, attestation.Passkey);
    }

    public async Task<IReadOnlyList<IdentityPasskeyEntity>> ListAsync(Guid userUid, CancellationToken cancellationToken = default)
    {
        EnsureEnabled();
        // This is a read-only, untracked query. Most recently used passkeys come first, and a
        // never-used passkey sorts by its creation time.
        return await db.IdentityPasskeys.AsNoTracking()
            .Where(passkey => passkey.UserUid == userUid && passkey.RelyingPartyId == RelyingPartyId)
            .OrderByDescending(passkey => passkey.LastUsedAtUtc ?? passkey.CreatedAtUtc)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> RemoveAsync(Guid userUid, byte[] credentialId, CancellationToken cancellationToken = default)
    {
        EnsureEnabled();
        var user = await db.IdentityUsers.FirstOrDefaultAsync(candidate => candidate.UserUid == userUid,
            cancellationToken).ConfigureAwait(false);
        if (user is null)
        {
            return false;
        }

        // Returns false rather than removing anything when the credential does not belong to this
        // user under the current relying party.
        var exists = await db.IdentityPasskeys.AnyAsync(passkey =>
            passkey.UserUid == userUid && passkey.RelyingPartyId == RelyingPartyId &&
            passkey.CredentialId == credentialId, cancellationToken).ConfigureAwait(false);
        if (!exists)
        {
            return false;
        }

        await passkeyStore.RemovePasskeyAsync(user, credentialId, cancellationToken).ConfigureAwait(false);
        return true;
    }

    private async Task<CorePasskeyChallenge> CreateChallengeAsync(string purpose, Guid? userUid,
        string publicKeyOptionsJson, string? state, CancellationToken cancellationToken)
    {
        // Without state, the later Complete call would have nothing to verify against, so issuing
        // a challenge fails instead.
        if (string.IsNullOrWhiteSpace(state))
        {
            throw new InvalidOperationException("The passkey handler did not produce challenge state.");
        }

        var now = timeProvider.GetUtcNow();
        // The lifetime is clamped to 1–10 minutes: for example, 30 becomes 10. The same value sets
        // both the database row's expiry and the token's protection lifetime.
        var lifetime = TimeSpan.FromMinutes(Math.Clamp(options.Value.TransactionLifetimeMinutes, 1, 10));
        var expiresAt = now.Add(lifetime);
        var ceremonyUid = Guid.CreateVersion7();
        // Housekeeping runs on every new challenge. It deletes rows that are already expired, and
        // rows consumed more than a day ago.
        var stale = await db.IdentityPasskeyCeremonies.Where(ceremony =>
            ceremony.ExpiresAtUtc <= now.UtcDateTime ||
            (ceremony.ConsumedAtUtc != null && ceremony.ConsumedAtUtc < now.UtcDateTime.AddDays(-1)))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        db.IdentityPasskeyCeremonies.RemoveRange(stale);
        db.IdentityPasskeyCeremonies.Add(new IdentityPasskeyCeremonyEntity
        {
            CeremonyUid = ceremonyUid,
            UserUid = userUid,
            Purpose = purpose,
            RelyingPartyId = RelyingPartyId,
            CreatedAtUtc = now.UtcDateTime,
            ExpiresAtUtc = expiresAt.UtcDateTime
        });
        // The row is saved before the token is returned, so it exists when the token comes back to
        // ConsumeTransactionAsync.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The handler state travels only inside the protected token; the database row holds just
        // the identifiers and timestamps used for one-time consumption.
        var payload = JsonSerializer.Serialize(new PasskeyTransaction(ceremonyUid, purpose, RelyingPartyId, userUid, state));
        var token = _transactionProtector.Protect(payload, lifetime);
        return new CorePasskeyChallenge(publicKeyOptionsJson, token, expiresAt);
    }

    private async Task<PasskeyTransaction?> ConsumeTransactionAsync(string token, string expectedPurpose,
        Guid? expectedUserUid, CancellationToken cancellationToken)
    {
        PasskeyTransaction? transaction;
        try
        {
            var payload = _transactionProtector.Unprotect(token, out _);
            transaction = JsonSerializer.Deserialize<PasskeyTransaction>(payload);
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or FormatException)
        {
            return null;
        }

        // The token's purpose, relying party and user must match what the caller expects. A token
        // issued for one ceremony type or user cannot be replayed in another.
        if (transaction is null || !string.Equals(transaction.Purpose, expectedPurpose, StringComparison.Ordinal) ||
            !string.Equals(transaction.RelyingPartyId, RelyingPartyId, StringComparison.Ordinal) ||
            transaction.UserUid != expectedUserUid)
        {
            return null;
        }

        var now = timeProvider.GetUtcNow().UtcDateTime;
        // This conditional update works as a compare-and-set. Only a row that is unconsumed,
        // unexpired and matches every field is stamped, so concurrent or repeated submissions of
        // one token see at most one success. A result of 0 covers reuse, expiry, cleanup deletion
        // or a mismatch.
        var consumed = await db.IdentityPasskeyCeremonies.Where(ceremony =>
            ceremony.CeremonyUid == transaction.CeremonyUid && ceremony.Purpose == expectedPurpose &&
            ceremony.RelyingPartyId == RelyingPartyId && ceremony.UserUid == expectedUserUid &&
            ceremony.ConsumedAtUtc == null && ceremony.ExpiresAtUtc > now)
            .ExecuteUpdateAsync(setters => setters.SetProperty(ceremony => ceremony.ConsumedAtUtc, now),
                cancellationToken).ConfigureAwait(false);
        return consumed == 1 ? transaction : null;
    }

    /// <summary>
    /// Throws if the relying party is null. The public methods call EnsureEnabled first, which
    /// already rejects a blank value.
    /// </summary>
    private string RelyingPartyId => options.Value.RelyingPartyId ??
        throw new InvalidOperationException("Authentication:Passkeys:RelyingPartyId is required.");

    private void EnsureEnabled()
    {
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Core passkey authentication is disabled.");
        }

        // Enabling passkeys without a relying party ID or at least one allowed origin is treated
        // as a configuration error, not as disabled.
        if (string.IsNullOrWhiteSpace(options.Value.RelyingPartyId) || options.Value.AllowedOrigins.Count == 0)
        {
            throw new InvalidOperationException("Enabled passkeys require Authentication:Passkeys:RelyingPartyId and at least one exact AllowedOrigins value.");
        }
    }

    private static void EnsureActiveUser(IdentityUserEntity user)
    {
        // An empty GUID is rejected along with inactive users, because the GUID becomes the
        // WebAuthn user handle and scopes every query.
        if (!user.IsActive || user.UserUid == Guid.Empty)
        {
            throw new InvalidOperationException("Passkeys can only be managed for an active identity.");
        }
    }

    private static string? NormalizeName(string? name)
    {
        // Whitespace-only input yields null, which triggers the default name. Otherwise the name
        // is trimmed, and anything over 100 characters keeps only its first 100.
        var normalized = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        return normalized?.Length > 100 ? normalized[..100] : normalized;
    }

    /// <summary>
    /// This record is serialized to JSON and carried inside the protected token between the Begin
    /// and Complete calls.
    /// </summary>
    private sealed record PasskeyTransaction(
        Guid CeremonyUid,
        string Purpose,
        string RelyingPartyId,
        Guid? UserUid,
        string State);
}
