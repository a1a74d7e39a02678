/*
 * Defines immutable request and result records for issuing, validating and consuming a password
 * reset code challenge scoped by tenant, user and purpose.
 */
namespace Core.Authentication.PasswordReset;

public sealed record PasswordResetCodeChallengeIssueRequest(Guid TenantUid, Guid UserUid, string ProductCode, string Purpose, string DeliveryAddress, TimeSpan Lifetime, string HmacKey = null, PasswordResetCodeChallengePolicy Policy = null, string CorrelationId = null);

public sealed record PasswordResetCodeChallengeIssueResult(string ResetCode, DateTime ExpiresAtUtc, PasswordResetCodeChallengeIssueStatus Status, DateTime? RetryAfterUtc = null)
{
    public static PasswordResetCodeChallengeIssueResult Issued(string resetCode, DateTime expiresAtUtc) => new(resetCode, expiresAtUtc, PasswordResetCodeChallengeIssueStatus.Issued);
    /// <summary>
    /// A throttled result has no code and repeats the retry time as ExpiresAtUtc, so callers must
    /// check Status before reading ResetCode.
    /// </summary>
    public static PasswordResetCodeChallengeIssueResult Throttled(DateTime retryAfterUtc) => new(null, retryAfterUtc, PasswordResetCodeChallengeIssueStatus.Throttled, retryAfterUtc);
}

/// <summary>
/// Unlike the issue request, ProductCode is optional here and defaults to "Core"; HmacKey and
/// Policy may be null.
/// </summary>
public sealed record PasswordResetCodeChallengeValidationRequest(Guid TenantUid, Guid UserUid, string Purpose, string ResetCode, string HmacKey = null, PasswordResetCodeChallengePolicy Policy = null, string ProductCode = "Core", string DeliveryAddress = null, string CorrelationId = null);

public sealed record PasswordResetCodeChallengeUseRequest(Guid TenantUid, Guid UserUid, string Purpose, string ProductCode = "Core", string DeliveryAddress = null, string CorrelationId = null);
