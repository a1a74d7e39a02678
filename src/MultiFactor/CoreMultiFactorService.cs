/*
 * Runs the second-factor step of password sign-in and the management of the factors behind it,
 * keeping all state in CoreDbContext. IssuePasswordChallengeAsync gathers the usable factors for a
 * user in a tenant, picks one, supersedes older open challenges and stores a new one keyed by the
 * SHA-256 of a random transaction token. ValidateChallengeAsync and ResendChallengeAsync can find
 * that row again only through the same hash. Codes are stored as HMAC-SHA256 values bound to
 * tenant, user, purpose and method, and authenticator secrets are stored through a data protector.
 * Failures count against the user rather than a single challenge, so a lockout spans challenges.
 * Each outcome queues a CoreEvents audit row, which is committed in the same SaveChangesAsync call
 * as the state change.
 */
using Core.Persistence;
using Core.Persistence.Entities;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using OtpNet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Authentication.MultiFactor;

/// <summary>
/// Core-owned second-factor orchestration and Core.Persistence-backed storage.
/// Secrets travel in process memory and are stored only as HMACs/protected data.
/// </summary>
public sealed class CoreMultiFactorService : ICoreMultiFactorService
{
    /// <summary>
    /// Every public method queues its entity changes and audit rows on this context and commits
    /// them with one SaveChangesAsync, so state and events are written together.
    /// </summary>
    private readonly CoreDbContext _db;
    private readonly IConfiguration _configuration;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Stamped on each challenge issued here and mixed into the code HMAC, so a hash made for
    /// another purpose never matches a password sign-in challenge.
    /// </summary>
    private const string PasswordSignInPurpose = "password_sign_in";
    /// <summary>
    /// The same purpose string must be used to unprotect stored secrets, so changing it makes every
    /// saved authenticator secret unreadable.
    /// </summary>
    private readonly IDataProtector _totpSecretProtector;

    /// <summary>
    /// Initializes second-factor orchestration over Core persistence.
    /// </summary>
    public CoreMultiFactorService(
        CoreDbContext db,
        IConfiguration configuration,
        IDataProtectionProvider dataProtectionProvider,
        TimeProvider timeProvider)
    {
        _db = db;
        _configuration = configuration;
        _timeProvider = timeProvider;
        _totpSecretProtector = dataProtectionProvider.CreateProtector("Core.Authentication.MultiFactor.TotpSecret.v1");
    }

    /// <summary>
    /// Reads only the Enabled flag. GetValidatedOptions enforces RequireForPassword and the HMAC
    /// key length when a challenge is issued or checked.
    /// </summary>
    public bool IsEnabled => _configuration.GetValue<bool>("Authentication:MultiFactor:Enabled");

    public async Task<CoreMultiFactorChallengeIssueResult> IssuePasswordChallengeAsync(
        IdentityUserEntity user,
        Guid tenantUid,
        string productCode,
        string? applicationId,
        string? preferredMethod,
        CancellationToken cancellationToken = default)
    {
        if (user == null) throw new ArgumentNullException(nameof(user));
        // An empty user or tenant id, or an inactive user, gets the plain Unavailable result, and
        // nothing is written.
        if (user.UserUid == Guid.Empty || tenantUid == Guid.Empty || !user.IsActive)
        {
            return CoreMultiFactorChallengeIssueResult.Unavailable();
        }

        // Throws when password challenges are off or the HMAC key is shorter than 32 characters,
        // before any database work.
        var options = GetValidatedOptions();
        var now = _timeProvider.GetUtcNow();
        // A lockout set by ValidateChallengeAsync also blocks issuing, so a locked user cannot
        // obtain fresh codes. The block is audited and the lock end is returned.
        if (user.SecondFactorLockedUntilUtc.HasValue && AsUtcOffset(user.SecondFactorLockedUntilUtc.Value) > now)
        {
            AddAudit(user, tenantUid, productCode, "auth.mfa.challenge_blocked", new { Reason = "account_locked", Until = user.SecondFactorLockedUntilUtc.Value }, now);
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new(
                CoreMultiFactorChallengeIssueStatus.Locked,
                null,
                null,
                null,
                null,
                null,
                null,
                AsUtcOffset(user.SecondFactorLockedUntilUtc.Value),
                Array.Empty<string>());
        }

        // Only enabled, verified and not disabled methods in this tenant count. Pending
        // authenticator rows left by BeginTotpEnrollmentAsync are excluded.
        var methods = await _db.IdentityMultiFactorMethods
            .Where(method => method.UserUid == user.UserUid && method.TenantUid == tenantUid && method.IsEnabled && method.IsVerified && method.DisabledAtUtc == null)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // The order of these checks is the fallback order. When neither the preferred nor the
        // default method is available, SelectMethod takes the first entry, so email code wins
        // whenever it is allowed and the user has an address.
        var available = new List<string>();
        if (options.EmailCodeEnabled && !string.IsNullOrWhiteSpace(user.EmailAddress))
        {
            available.Add("email_code");
        }
        if (options.TotpEnabled && methods.Any(method => method.MethodKind == "totp"))
        {
            available.Add("totp");
        }
        if (options.SmsRcsEnabled && methods.Any(method => method.MethodKind == "sms_otp"))
        {
            available.Add("sms_otp");
        }
        // Recovery codes are offered only while at least one unused, unrevoked code exists for
        // this user and tenant.
        if (options.RecoveryCodesEnabled && await _db.IdentityRecoveryCodes.AnyAsync(
            code => code.UserUid == user.UserUid && code.TenantUid == tenantUid && code.UsedAtUtc == null && code.RevokedAtUtc == null,
            cancellationToken).ConfigureAwait(false))
        {
            available.Add("recovery_code");
        }

        // Example: with preferred "totp", default "sms_otp" and available [email_code,
        // recovery_code], both checks miss and email_code is selected.
        var selected = SelectMethod(preferredMethod, options.DefaultMethod, available);
        if (selected == null)
        {
            AddAudit(user, tenantUid, productCode, "auth.mfa.challenge_blocked", new { Reason = "no_factor_available" }, now);
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return CoreMultiFactorChallengeIssueResult.Unavailable();
        }

        // Email and recovery challenges have no matching method row, so MethodUid stays null for
        // them.
        var selectedMethod = methods.FirstOrDefault(method => method.MethodKind == selected);
        var deliveryAddress = selected switch
        {
            "email_code" => user.EmailAddress?.Trim(),
            "sms_otp" => selectedMethod?.DeliveryAddress,
            _ => null
        };
        // The hint is what callers may display. deliveryAddress is the real target and is returned
        // only so a sender can use it. For sms_otp, a stored hint takes precedence over masking
        // the number.
        var hint = selected switch
        {
            "email_code" => MaskEmail(deliveryAddress!),
            "sms_otp" => selectedMethod?.DeliveryAddressHint ?? MaskPhone(deliveryAddress!),
            "totp" => selectedMethod?.DisplayName ?? "Authenticator app",
            "recovery_code" => "Saved recovery code",
            _ => null
        };

        // Only email and text challenges get a server-made code. Authenticator and recovery
        // challenges are checked against a value the user already holds.
        string? code = selected is "email_code" or "sms_otp" ? GenerateNumericCode() : null;
        // 48 random bytes become a 64-character base64url token. Only its hash is stored, so the
        // raw token exists only in the returned result.
        var transactionToken = WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(48));
        // The configured lifetime is forced into 5 to 10 minutes: a setting of 30 gives 10, and 0
        // gives 5.
        var expiresAt = now.AddMinutes(Clamp(options.CodeLifetimeMinutes, 5, 10));

        // Every open password challenge for this user and tenant is marked superseded, so only the
        // newest token can succeed. Older tokens then read as Replayed in ValidateChallengeAsync
        // and Unavailable on resend.
        var priorChallenges = await _db.IdentityMultiFactorChallenges
            .Where(candidate => candidate.UserUid == user.UserUid
                && candidate.TenantUid == tenantUid
                && candidate.Purpose == PasswordSignInPurpose
                && candidate.UsedAtUtc == null
                && candidate.SupersededAtUtc == null)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var priorChallenge in priorChallenges)
        {
            priorChallenge.SupersededAtUtc = now.UtcDateTime;
            // Every write in this class gives the row a fresh ConcurrencyToken.
            // ValidateChallengeAsync reports a DbUpdateConcurrencyException on save as Replayed.
            priorChallenge.ConcurrencyToken = Guid.NewGuid();
        }

        var challenge = new IdentityMultiFactorChallengeEntity
        {
            ChallengeUid = Guid.CreateVersion7(),
            UserUid = user.UserUid,
            TenantUid = tenantUid,
            MethodUid = selectedMethod?.MethodUid,
            ProductCode = NormalizeProductCode(productCode),
            ApplicationId = NormalizeOptional(applicationId),
            MethodKind = selected,
            Purpose = PasswordSignInPurpose,
            TransactionTokenHash = HashTransactionToken(transactionToken),
            CodeHash = code == null ? null : HashLowEntropySecret(user.UserUid, tenantUid, PasswordSignInPurpose, selected, code),
            DeliveryAddressHint = hint,
            FailedAttemptCount = 0,
            SendCount = code == null ? 0 : 1,
            CreatedAtUtc = now.UtcDateTime,
            LastSentAtUtc = code == null ? null : now.UtcDateTime,
            ExpiresAtUtc = expiresAt.UtcDateTime,
            ConcurrencyToken = Guid.NewGuid()
        };
        _db.IdentityMultiFactorChallenges.Add(challenge);

        AddAudit(user, tenantUid, productCode, "auth.mfa.challenge_issued", new
        {
            Method = selected,
            ApplicationId = NormalizeOptional(applicationId),
            ExpiresAt = expiresAt
        }, now);

        // One save commits the superseded rows, the new challenge and the audit event together.
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // The plain code is not stored anywhere, so this result holds the only copy to send.
        return new(
            CoreMultiFactorChallengeIssueStatus.Issued,
            transactionToken,
            selected,
            code,
            deliveryAddress,
            hint,
            expiresAt,
            null,
            available,
            user.UserUid,
            tenantUid,
            challenge.ProductCode,
            challenge.ApplicationId);
    }

    /// <summary>
    /// Finds the challenge by the hash of the token and rejects used, superseded or expired ones,
    /// then checks the code according to the challenge's method kind. A failure raises both
    /// counters and may lock the user. A success marks the challenge used, resets the user's
    /// counters, and either consumes a recovery code or records the authenticator step.
    /// </summary>
    public async Task<CoreMultiFactorChallengeValidationResult> ValidateChallengeAsync(
        string transactionToken,
        string? code,
        CancellationToken cancellationToken = default)
    {
        // Blank tokens return NotFound without a database read and are not counted as a failure.
        if (string.IsNullOrWhiteSpace(transactionToken)) return Invalid(CoreMultiFactorChallengeValidationStatus.NotFound);
        var now = _timeProvider.GetUtcNow();
        var tokenHash = HashTransactionToken(transactionToken);

        var challenge = await _db.IdentityMultiFactorChallenges
            .FirstOrDefaultAsync(candidate => candidate.TransactionTokenHash == tokenHash, cancellationToken)
            .ConfigureAwait(false);
        if (challenge == null) return Invalid(CoreMultiFactorChallengeValidationStatus.NotFound);
        // This is checked before expiry, so a reused token reports Replayed even after it has
        // expired.
        if (challenge.UsedAtUtc.HasValue || challenge.SupersededAtUtc.HasValue) return Invalid(CoreMultiFactorChallengeValidationStatus.Replayed);
        if (AsUtcOffset(challenge.ExpiresAtUtc) <= now) return Invalid(CoreMultiFactorChallengeValidationStatus.Expired);

        var user = await _db.IdentityUsers
            .FirstOrDefaultAsync(candidate => candidate.UserUid == challenge.UserUid && candidate.IsActive, cancellationToken)
            .ConfigureAwait(false);
        // A user deactivated since the challenge was issued makes the challenge read as NotFound.
        if (user == null) return Invalid(CoreMultiFactorChallengeValidationStatus.NotFound);
        if (user.SecondFactorLockedUntilUtc.HasValue && AsUtcOffset(user.SecondFactorLockedUntilUtc.Value) > now)
        {
            // While locked, the method returns before counting another failure, so the lock end
            // does not move.
            return Invalid(CoreMultiFactorChallengeValidationStatus.Locked);
        }

        var options = GetValidatedOptions();
        // Keeps only letters and digits, so "123 456" and "123-456" both become "123456". For
        // non-recovery methods, letters are then dropped too.
        var normalizedCode = NormalizeCode(code, challenge.MethodKind);
        var succeeded = false;
        IdentityMultiFactorMethodEntity? method = null;
        IdentityRecoveryCodeEntity? recoveryCode = null;

        if (challenge.MethodKind is "email_code" or "sms_otp")
        {
            // The code must be exactly six digits after normalising. The hash is recomputed with
            // the challenge's own purpose and method and compared in fixed time.
            succeeded = normalizedCode.Length == 6
                && FixedTimeEquals(challenge.CodeHash, HashLowEntropySecret(user.UserUid, challenge.TenantUid, challenge.Purpose, challenge.MethodKind, normalizedCode));
        }
        else if (challenge.MethodKind == "totp" && challenge.MethodUid.HasValue)
        {
            // Reloads the method recorded at issue, which must still be enabled and verified, so
            // disabling it after issue makes the challenge fail.
            method = await _db.IdentityMultiFactorMethods.FirstOrDefaultAsync(
                candidate => candidate.MethodUid == challenge.MethodUid
                    && candidate.UserUid == user.UserUid
                    && candidate.IsEnabled
                    && candidate.IsVerified
                    && candidate.DisabledAtUtc == null,
                cancellationToken).ConfigureAwait(false);
            if (method?.ProtectedSecret != null && normalizedCode.Length == 6)
            {
                var secret = Base32Encoding.ToBytes(_totpSecretProtector.Unprotect(method.ProtectedSecret));
                var totp = new Totp(secret, step: 30, mode: OtpHashMode.Sha1, totpSize: 6);
                // Accepts the current 30-second step or one step on either side, so a code stays
                // valid for up to about 90 seconds. matchedStep receives the step that matched.
                succeeded = totp.VerifyTotp(now.UtcDateTime, normalizedCode, out long matchedStep, new VerificationWindow(1, 1));
                // A step at or before the last accepted one is refused, so one authenticator code
                // cannot pass twice, even across challenges. Example: with 1000 last accepted, a
                // match at step 1000 fails and a match at 1001 passes.
                if (succeeded && method.LastAcceptedTimeStep.HasValue && matchedStep <= method.LastAcceptedTimeStep.Value)
                {
                    succeeded = false;
                }
                // The step is recorded only on success, so failed guesses never advance it.
                if (succeeded) method.LastAcceptedTimeStep = matchedStep;
            }
        }
        else if (challenge.MethodKind == "recovery_code")
        {
            // Uses the fixed purpose and method "recovery_code" instead of the challenge's
            // purpose, matching how RegenerateRecoveryCodesAsync hashed them. Normalising makes
            // entry case-insensitive and ignores the dash.
            var recoveryHash = HashLowEntropySecret(user.UserUid, challenge.TenantUid, "recovery_code", "recovery_code", normalizedCode);
            recoveryCode = await _db.IdentityRecoveryCodes.FirstOrDefaultAsync(
                candidate => candidate.UserUid == user.UserUid
                    && candidate.TenantUid == challenge.TenantUid
                    && candidate.CodeHash == recoveryHash
                    && candidate.UsedAtUtc == null
                    && candidate.RevokedAtUtc == null,
                cancellationToken).ConfigureAwait(false);
            succeeded = recoveryCode != null;
        }

        // An unknown method kind, or a totp challenge without a MethodUid, leaves succeeded false
        // and counts as a failure.
        if (!succeeded)
        {
            challenge.FailedAttemptCount++;
            challenge.LastFailedAttemptAtUtc = now.UtcDateTime;
            challenge.ConcurrencyToken = Guid.NewGuid();
            // This user-level counter drives the lockout. It carries across challenges, and only a
            // success resets it.
            user.SecondFactorFailedAttemptCount++;
            user.SecondFactorLastFailedAttemptAtUtc = now.UtcDateTime;
            // The limit is clamped to 1..20. With a setting of 5, the fifth failure locks the user
            // for the lockout time, which is clamped to 1..1440 minutes.
            var locked = user.SecondFactorFailedAttemptCount >= Clamp(options.MaxFailedAttempts, 1, 20);
            if (locked)
            {
                var lockUntil = now.AddMinutes(Clamp(options.LockoutMinutes, 1, 1440));
                user.SecondFactorLockedUntilUtc = lockUntil.UtcDateTime;
                challenge.LockedUntilUtc = lockUntil.UtcDateTime;
            }
            AddAudit(user, challenge.TenantUid, challenge.ProductCode, "auth.mfa.challenge_failed", new
            {
                Method = challenge.MethodKind,
                Reason = locked ? "locked" : "invalid",
                FailedAttempts = user.SecondFactorFailedAttemptCount
            }, now);
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // Locked takes precedence over the other statuses. An empty code reports InvalidFormat
            // but has still been counted as a failure above.
            return Invalid(locked ? CoreMultiFactorChallengeValidationStatus.Locked : normalizedCode.Length == 0 ? CoreMultiFactorChallengeValidationStatus.InvalidFormat : CoreMultiFactorChallengeValidationStatus.Invalid);
        }

        // Marking the challenge used makes the token single-use; any later validation returns
        // Replayed.
        challenge.UsedAtUtc = now.UtcDateTime;
        challenge.ConcurrencyToken = Guid.NewGuid();
        user.SecondFactorFailedAttemptCount = 0;
        user.SecondFactorLastFailedAttemptAtUtc = null;
        user.SecondFactorLockedUntilUtc = null;
        if (method != null)
        {
            method.LastUsedAtUtc = now.UtcDateTime;
            method.UpdatedAtUtc = now.UtcDateTime;
            method.ConcurrencyToken = Guid.NewGuid();
        }
        if (recoveryCode != null)
        {
            recoveryCode.UsedAtUtc = now.UtcDateTime;
            recoveryCode.ConcurrencyToken = Guid.NewGuid();
        }
        AddAudit(user, challenge.TenantUid, challenge.ProductCode, "auth.mfa.challenge_succeeded", new
        {
            Method = challenge.MethodKind,
            ApplicationId = challenge.ApplicationId
        }, now);

        // A concurrency exception means a competing write touched one of these rows. The attempt
        // is reported as Replayed and its changes are not committed.
        try
        {
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            return Invalid(CoreMultiFactorChallengeValidationStatus.Replayed);
        }

        return new(
            CoreMultiFactorChallengeValidationStatus.Valid,
            user,
            challenge.TenantUid,
            challenge.ProductCode,
            challenge.ApplicationId,
            challenge.MethodKind);
    }

    /// <summary>
    /// Makes a fresh code for an open email or text challenge under the same token once the
    /// cooldown has passed. The expiry is not extended.
    /// </summary>
    public async Task<CoreMultiFactorChallengeIssueResult> ResendChallengeAsync(string transactionToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(transactionToken)) return CoreMultiFactorChallengeIssueResult.Unavailable();
        var now = _timeProvider.GetUtcNow();
        var challenge = await _db.IdentityMultiFactorChallenges.FirstOrDefaultAsync(
            candidate => candidate.TransactionTokenHash == HashTransactionToken(transactionToken),
            cancellationToken).ConfigureAwait(false);
        if (challenge == null || challenge.UsedAtUtc.HasValue || challenge.SupersededAtUtc.HasValue) return CoreMultiFactorChallengeIssueResult.Unavailable();
        // Unlike the other rejections, an expired challenge returns the Expired status, so callers
        // can tell it apart.
        if (AsUtcOffset(challenge.ExpiresAtUtc) <= now) return new(CoreMultiFactorChallengeIssueStatus.Expired, null, null, null, null, null, null, null, Array.Empty<string>());
        // Authenticator and recovery challenges have nothing to send.
        if (challenge.MethodKind is not ("email_code" or "sms_otp")) return CoreMultiFactorChallengeIssueResult.Unavailable();
        var options = GetValidatedOptions();

        // The cooldown is clamped to 30..600 seconds after the last send. Example: sent at
        // 12:00:00 with 60 configured, a resend at 12:00:45 returns Throttled with 12:01:00 as the
        // next send time.
        var nextSendAt = AsUtcOffset(challenge.LastSentAtUtc ?? challenge.CreatedAtUtc).AddSeconds(Clamp(options.ResendIntervalSeconds, 30, 600));
        if (nextSendAt > now)
        {
            // A Throttled result keeps the token and hint but carries no code or address, so the
            // caller has nothing to send.
            return new(CoreMultiFactorChallengeIssueStatus.Throttled, transactionToken, challenge.MethodKind, null, null, challenge.DeliveryAddressHint, AsUtcOffset(challenge.ExpiresAtUtc), nextSendAt, new[] { challenge.MethodKind });
        }

        var user = await _db.IdentityUsers.FirstOrDefaultAsync(
            candidate => candidate.UserUid == challenge.UserUid && candidate.IsActive,
            cancellationToken).ConfigureAwait(false);
        if (user == null) return CoreMultiFactorChallengeIssueResult.Unavailable();
        if (user.SecondFactorLockedUntilUtc.HasValue && AsUtcOffset(user.SecondFactorLockedUntilUtc.Value) > now)
        {
            return new(CoreMultiFactorChallengeIssueStatus.Locked, null, null, null, null, null, null, AsUtcOffset(user.SecondFactorLockedUntilUtc.Value), Array.Empty<string>());
        }

        IdentityMultiFactorMethodEntity? method = null;
        if (challenge.MethodUid.HasValue)
        {
            method = await _db.IdentityMultiFactorMethods.FirstOrDefaultAsync(candidate => candidate.MethodUid == challenge.MethodUid && candidate.DisabledAtUtc == null, cancellationToken).ConfigureAwait(false);
        }
        // The address is read fresh from the user or method row, so a changed email or number is
        // used for the resend, and a method disabled since the issue leaves nothing to send.
        var deliveryAddress = challenge.MethodKind == "email_code" ? user.EmailAddress : method?.DeliveryAddress;
        if (string.IsNullOrWhiteSpace(deliveryAddress)) return CoreMultiFactorChallengeIssueResult.Unavailable();
        var replacementCode = GenerateNumericCode();
        // Overwriting CodeHash invalidates the previous code. Failed-attempt counters are left
        // unchanged.
        challenge.CodeHash = HashLowEntropySecret(user.UserUid, challenge.TenantUid, challenge.Purpose, challenge.MethodKind, replacementCode);
        challenge.SendCount++;
        challenge.LastSentAtUtc = now.UtcDateTime;
        challenge.ConcurrencyToken = Guid.NewGuid();
        AddAudit(user, challenge.TenantUid, challenge.ProductCode, "auth.mfa.challenge_resent", new { Method = challenge.MethodKind, SendCount = challenge.SendCount }, now);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return new(CoreMultiFactorChallengeIssueStatus.Issued, transactionToken, challenge.MethodKind, replacementCode, deliveryAddress, challenge.DeliveryAddressHint, AsUtcOffset(challenge.ExpiresAtUtc), null, new[] { challenge.MethodKind }, user.UserUid, challenge.TenantUid, challenge.ProductCode, challenge.ApplicationId);
    }

    /// <summary>
    /// Returns every not-disabled method for the user, oldest first, including pending enrollment
    /// rows. Because of AsNoTracking, edits to the returned entities are not saved by this context.
    /// </summary>
    public async Task<IReadOnlyList<IdentityMultiFactorMethodEntity>> ListMethodsAsync(Guid userUid, CancellationToken cancellationToken = default)
    {
        return await _db.IdentityMultiFactorMethods
            .AsNoTracking()
            .Where(method => method.UserUid == userUid && method.DisabledAtUtc == null)
            .OrderBy(method => method.CreatedAtUtc)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a disabled, unverified authenticator method with a new protected secret, and returns
    /// the secret and otpauth URI to show to the user. CompleteTotpEnrollmentAsync must verify a
    /// code before the method counts for sign-in.
    /// </summary>
    public async Task<CoreTotpEnrollment> BeginTotpEnrollmentAsync(IdentityUserEntity user, string? displayName, CancellationToken cancellationToken = default)
    {
        if (user == null) throw new ArgumentNullException(nameof(user));
        // Passing false skips the password-challenge check. The HMAC key length is still enforced
        // whenever Enabled is set.
        var options = GetValidatedOptions(requirePasswordChallenge: false);
        if (!options.TotpEnabled || user.TenantUid is not { } tenantUid || tenantUid == Guid.Empty)
        {
            throw new InvalidOperationException("Authenticator enrollment is not available.");
        }

        var now = _timeProvider.GetUtcNow();
        // Earlier unfinished enrollments are deleted, so after this save at most one pending
        // authenticator row remains for the user.
        var oldUnverified = await _db.IdentityMultiFactorMethods.Where(
            method => method.UserUid == user.UserUid && method.MethodKind == "totp" && method.IsVerified == false)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        _db.IdentityMultiFactorMethods.RemoveRange(oldUnverified);

        // 20 random bytes give a 160-bit secret, shown as 32 Base32 characters.
        var secret = RandomNumberGenerator.GetBytes(20);
        var secretText = Base32Encoding.ToString(secret);
        var method = new IdentityMultiFactorMethodEntity
        {
            MethodUid = Guid.CreateVersion7(),
            UserUid = user.UserUid,
            TenantUid = tenantUid,
            MethodKind = "totp",
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? "Authenticator app" : displayName.Trim(),
            ProtectedSecret = _totpSecretProtector.Protect(secretText),
            IsEnabled = false,
            IsVerified = false,
            CreatedAtUtc = now.UtcDateTime,
            UpdatedAtUtc = now.UtcDateTime,
            ConcurrencyToken = Guid.NewGuid()
        };
        _db.IdentityMultiFactorMethods.Add(method);
        AddAudit(user, tenantUid, "Core", "auth.mfa.totp_enrollment_started", new { MethodUid = method.MethodUid }, now);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The issuer falls back to "Core", and the account falls back to the user id when there is
        // no email. The label is escaped as a whole, colon included.
        var issuer = string.IsNullOrWhiteSpace(options.Issuer) ? "Core" : options.Issuer.Trim();
        var account = user.EmailAddress ?? user.UserUid.ToString("D");
        var label = Uri.EscapeDataString($"{issuer}:{account}");
        // These parameters must match the Totp settings used for verification (SHA1, six digits,
        // 30 seconds), or codes from the app will never verify.
        var uri = $"otpauth://totp/{label}?secret={Uri.EscapeDataString(secretText)}&issuer={Uri.EscapeDataString(issuer)}&algorithm=SHA1&digits=6&period=30";
        return new CoreTotpEnrollment(method.MethodUid, secretText, uri);
    }

    public async Task<bool> CompleteTotpEnrollmentAsync(IdentityUserEntity user, Guid methodUid, string code, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        var method = await _db.IdentityMultiFactorMethods.FirstOrDefaultAsync(
            candidate => candidate.MethodUid == methodUid && candidate.UserUid == user.UserUid && candidate.MethodKind == "totp" && candidate.DisabledAtUtc == null,
            cancellationToken).ConfigureAwait(false);
        if (method?.ProtectedSecret == null) return false;
        var normalized = NormalizeCode(code, "totp");
        var secret = Base32Encoding.ToBytes(_totpSecretProtector.Unprotect(method.ProtectedSecret));
        var totp = new Totp(secret, step: 30, mode: OtpHashMode.Sha1, totpSize: 6);
        var now = _timeProvider.GetUtcNow();
        // Uses the same one-step window as sign-in. timeStep receives the step that matched.
        if (!totp.VerifyTotp(now.UtcDateTime, normalized, out long timeStep, new VerificationWindow(1, 1))) return false;

        method.IsVerified = true;
        method.IsEnabled = true;
        method.VerifiedAtUtc = now.UtcDateTime;
        method.UpdatedAtUtc = now.UtcDateTime;
        // Storing the matched step means the enrollment code cannot then be reused for sign-in.
        method.LastAcceptedTimeStep = timeStep;
        method.ConcurrencyToken = Guid.NewGuid();
        AddAudit(user, method.TenantUid, "Core", "auth.mfa.totp_enrollment_completed", new { MethodUid = methodUid }, now);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Revokes the user's unused codes and returns a new set in plain text. Only hashes are stored,
    /// so the returned list is the only copy.
    /// </summary>
    public async Task<IReadOnlyList<string>> RegenerateRecoveryCodesAsync(IdentityUserEntity user, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        var options = GetValidatedOptions(requirePasswordChallenge: false);
        if (!options.RecoveryCodesEnabled || user.TenantUid is not { } tenantUid || tenantUid == Guid.Empty)
        {
            throw new InvalidOperationException("Recovery codes are not available.");
        }

        var now = _timeProvider.GetUtcNow();
        // The query filters on user only, so unused codes in every tenant of this user are
        // revoked, not just those in tenantUid.
        var existing = await _db.IdentityRecoveryCodes.Where(
            code => code.UserUid == user.UserUid && code.UsedAtUtc == null && code.RevokedAtUtc == null)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var code in existing)
        {
            code.RevokedAtUtc = now.UtcDateTime;
            code.ConcurrencyToken = Guid.NewGuid();
        }

        // The count is clamped to 6..20.
        var count = Clamp(options.RecoveryCodeCount, 6, 20);
        var plainCodes = new List<string>(count);
        for (var index = 0; index < count; index++)
        {
            // 10 random bytes encode to 16 Base32 characters. The dash after the eighth character
            // gives a 17-character code.
            var bytes = RandomNumberGenerator.GetBytes(10);
            var base32 = Base32Encoding.ToString(bytes);
            var plain = base32.Insert(8, "-");
            plainCodes.Add(plain);
            _db.IdentityRecoveryCodes.Add(new IdentityRecoveryCodeEntity
            {
                RecoveryCodeUid = Guid.CreateVersion7(),
                UserUid = user.UserUid,
                TenantUid = tenantUid,
                CodeHash = HashLowEntropySecret(user.UserUid, tenantUid, "recovery_code", "recovery_code", NormalizeCode(plain, "recovery_code")),
                CreatedAtUtc = now.UtcDateTime,
                ConcurrencyToken = Guid.NewGuid()
            });
        }
        AddAudit(user, tenantUid, "Core", "auth.mfa.recovery_codes_regenerated", new { Count = count }, now);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return plainCodes;
    }

    /// <summary>
    /// Soft-disables a method by setting DisabledAtUtc. Returns false when the method is absent,
    /// belongs to another user, or is already disabled.
    /// </summary>
    public async Task<bool> DisableMethodAsync(IdentityUserEntity user, Guid methodUid, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        var method = await _db.IdentityMultiFactorMethods.FirstOrDefaultAsync(
            candidate => candidate.MethodUid == methodUid && candidate.UserUid == user.UserUid,
            cancellationToken).ConfigureAwait(false);
        if (method == null || method.DisabledAtUtc.HasValue) return false;
        var now = _timeProvider.GetUtcNow();
        method.IsEnabled = false;
        method.DisabledAtUtc = now.UtcDateTime;
        method.UpdatedAtUtc = now.UtcDateTime;
        method.ConcurrencyToken = Guid.NewGuid();
        AddAudit(user, method.TenantUid, "Core", "auth.mfa.method_disabled", new { MethodUid = methodUid, method.MethodKind }, now);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    private CoreMultiFactorOptions GetValidatedOptions(bool requirePasswordChallenge = true)
    {
        // The section is read again on every call. A missing section yields default options.
        var options = _configuration.GetSection(CoreMultiFactorOptions.SectionName).Get<CoreMultiFactorOptions>() ?? new();
        if (requirePasswordChallenge && (!options.Enabled || !options.RequireForPassword))
        {
            throw new InvalidOperationException("Password second-factor challenges are not enabled.");
        }
        // The 32-character minimum applies to whichever key ResolveHmacKey picks, and is counted
        // in characters, not bytes.
        if (options.Enabled && ResolveHmacKey(options).Length < 32)
        {
            throw new InvalidOperationException("Authentication:MultiFactor:CodeHmacKey (or the JWT signing key fallback) must contain at least 32 characters.");
        }
        return options;
    }

    /// <summary>
    /// Produces uppercase hex HMAC-SHA256 over tenant, user, purpose, method and code joined by
    /// colons, with ids in 32-digit form. Any change to this layout or the key invalidates every
    /// stored code and recovery hash.
    /// </summary>
    private string HashLowEntropySecret(Guid userUid, Guid tenantUid, string purpose, string method, string code)
    {
        var options = _configuration.GetSection(CoreMultiFactorOptions.SectionName).Get<CoreMultiFactorOptions>() ?? new();
        var payload = Encoding.UTF8.GetBytes($"{tenantUid:N}:{userUid:N}:{purpose}:{method}:{code}");
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(ResolveHmacKey(options)));
        return Convert.ToHexString(hmac.ComputeHash(payload));
    }

    private string ResolveHmacKey(CoreMultiFactorOptions options)
    {
        // The first non-null value wins, in the order shown. Switching which key applies
        // invalidates existing hashes, just as changing its value does.
        return options.CodeHmacKey ?? _configuration["Authentication:JwtBearer:SecretKey"] ?? _configuration["Jwt:Key"] ?? string.Empty;
    }

    /// <summary>
    /// The token is trimmed first, so surrounding whitespace does not change the lookup hash. The
    /// stored form is base64url of SHA-256.
    /// </summary>
    private static string HashTransactionToken(string token) => WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.UTF8.GetBytes(token.Trim())));

    /// <summary>
    /// Returns false for a missing or non-hex stored hash instead of throwing. Both sides are
    /// decoded from hex before the fixed-time comparison, which also returns false when the lengths
    /// differ.
    /// </summary>
    private static bool FixedTimeEquals(string? leftHex, string rightHex)
    {
        if (string.IsNullOrWhiteSpace(leftHex)) return false;
        try
        {
            return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(leftHex), Convert.FromHexString(rightHex));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Uniform over 0..999999 and zero-padded, so 42 becomes "000042".
    /// </summary>
    private static string GenerateNumericCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);

    private static string NormalizeCode(string? code, string method)
    {
        var raw = new string((code ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        return method == "recovery_code" ? raw.ToUpperInvariant() : new string(raw.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Tries the preferred method, then the configured default, then the first available.
    /// Comparisons are ordinal after trimming, so "TOTP" does not match "totp". Returns null when
    /// nothing is available.
    /// </summary>
    private static string? SelectMethod(string? preferred, string? configuredDefault, IReadOnlyList<string> available)
    {
        if (!string.IsNullOrWhiteSpace(preferred) && available.Contains(preferred.Trim(), StringComparer.Ordinal)) return preferred.Trim();
        if (!string.IsNullOrWhiteSpace(configuredDefault) && available.Contains(configuredDefault.Trim(), StringComparer.Ordinal)) return configuredDefault.Trim();
        return available.FirstOrDefault();
    }

    /// <summary>
    /// Only queues the event; it is written by the caller's next SaveChangesAsync. The payload is
    /// serialised to JSON as given, so callers must keep codes and secrets out of it.
    /// </summary>
    private void AddAudit(IdentityUserEntity user, Guid tenantUid, string? productCode, string eventType, object payload, DateTimeOffset now)
    {
        _db.CoreEvents.Add(new CoreEventEntity
        {
            EventUid = Guid.CreateVersion7(),
            TenantUid = tenantUid,
            UserUid = user.UserUid,
            ProductCode = NormalizeProductCode(productCode),
            EventType = eventType,
            EventPayloadJson = JsonSerializer.Serialize(payload),
            CreatedAtUtc = now.UtcDateTime
        });
    }

    private static CoreMultiFactorChallengeValidationResult Invalid(CoreMultiFactorChallengeValidationStatus status)
        => new(status, null, null, null, null, null);

    private static string NormalizeProductCode(string? value) => string.IsNullOrWhiteSpace(value) ? "Core" : value.Trim();

    private static string? NormalizeOptional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Keeps two characters of the local part, or one if it is two characters or shorter, and
    /// replaces the rest with at least two stars. A five-character local part becomes two
    /// characters plus three stars; a two-character one becomes one character plus two stars.
    /// </summary>
    private static string? MaskEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@', StringComparison.Ordinal)) return null;
        var parts = email.Trim().Split('@', 2);
        var local = parts[0];
        var visible = local.Length <= 2 ? local[..1] : local[..2];
        return visible + new string('*', Math.Max(2, local.Length - visible.Length)) + "@" + parts[1];
    }

    /// <summary>
    /// Keeps only the last four digits behind a fixed mask. Fewer than four digits gives null.
    /// </summary>
    private static string? MaskPhone(string phone)
    {
        var digits = new string(phone?.Where(char.IsDigit).ToArray() ?? Array.Empty<char>());
        return digits.Length < 4 ? null : "***-***-" + digits[^4..];
    }

    /// <summary>
    /// Stored DateTime values are treated as UTC whatever their Kind, so comparisons with the clock
    /// are not shifted by a local offset.
    /// </summary>
    private static DateTimeOffset AsUtcOffset(DateTime value) => new(DateTime.SpecifyKind(value, DateTimeKind.Utc));

    /// <summary>
    /// Every configured limit passes through here, so out-of-range settings are moved to the
    /// nearest bound rather than rejected.
    /// </summary>
    private static int Clamp(int value, int minimum, int maximum) => Math.Clamp(value, minimum, maximum);
}
