namespace Core.Persistence.Entities;

/// <summary>
/// A second-factor challenge issued after a password sign-in.
/// </summary>
public class IdentityMultiFactorChallengeEntity
{
    /// <summary>Primary key.</summary>
    public Guid ChallengeUid { get; set; }

    /// <summary>Challenged user.</summary>
    public Guid UserUid { get; set; }

    /// <summary>Tenant of the sign-in.</summary>
    public Guid TenantUid { get; set; }

    /// <summary>Method row used, when the method has one.</summary>
    public Guid? MethodUid { get; set; }

    /// <summary>Product of the sign-in.</summary>
    public string ProductCode { get; set; } = string.Empty;

    /// <summary>Application of the sign-in.</summary>
    public string? ApplicationId { get; set; }

    /// <summary>Method kind of the challenge.</summary>
    public string MethodKind { get; set; } = string.Empty;

    /// <summary>Purpose of the challenge.</summary>
    public string Purpose { get; set; } = string.Empty;

    /// <summary>Hash of the transaction token.</summary>
    public string TransactionTokenHash { get; set; } = string.Empty;

    /// <summary>HMAC of the sent code.</summary>
    public string? CodeHash { get; set; }

    /// <summary>Masked delivery address or method name to display.</summary>
    public string? DeliveryAddressHint { get; set; }

    /// <summary>Failed attempts on this challenge.</summary>
    public int FailedAttemptCount { get; set; }

    /// <summary>Number of codes sent.</summary>
    public int SendCount { get; set; }

    /// <summary>Creation time (UTC).</summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>Time of the last send (UTC).</summary>
    public DateTime? LastSentAtUtc { get; set; }

    /// <summary>Expiry (UTC).</summary>
    public DateTime ExpiresAtUtc { get; set; }

    /// <summary>Time of successful use (UTC).</summary>
    public DateTime? UsedAtUtc { get; set; }

    /// <summary>Time a newer challenge replaced this one (UTC).</summary>
    public DateTime? SupersededAtUtc { get; set; }

    /// <summary>Time of the last failure (UTC).</summary>
    public DateTime? LastFailedAttemptAtUtc { get; set; }

    /// <summary>End of the lockout this challenge caused (UTC).</summary>
    public DateTime? LockedUntilUtc { get; set; }

    /// <summary>Optimistic concurrency token, renewed on each write.</summary>
    public Guid ConcurrencyToken { get; set; }
}
