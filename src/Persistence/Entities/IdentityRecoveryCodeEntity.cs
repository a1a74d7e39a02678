namespace Core.Persistence.Entities;

/// <summary>
/// A one-time recovery code, stored as an HMAC.
/// </summary>
public class IdentityRecoveryCodeEntity
{
    /// <summary>Primary key.</summary>
    public Guid RecoveryCodeUid { get; set; }

    /// <summary>Owning user.</summary>
    public Guid UserUid { get; set; }

    /// <summary>Tenant of the code.</summary>
    public Guid TenantUid { get; set; }

    /// <summary>HMAC of the normalised code.</summary>
    public string CodeHash { get; set; } = string.Empty;

    /// <summary>Creation time (UTC).</summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>Time of use (UTC).</summary>
    public DateTime? UsedAtUtc { get; set; }

    /// <summary>Time of revocation (UTC).</summary>
    public DateTime? RevokedAtUtc { get; set; }

    /// <summary>Optimistic concurrency token, renewed on each write.</summary>
    public Guid ConcurrencyToken { get; set; }
}
