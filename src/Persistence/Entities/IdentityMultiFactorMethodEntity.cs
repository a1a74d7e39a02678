namespace Core.Persistence.Entities;

/// <summary>
/// A second-factor method of a user, such as an authenticator app.
/// </summary>
public class IdentityMultiFactorMethodEntity
{
    /// <summary>Primary key.</summary>
    public Guid MethodUid { get; set; }

    /// <summary>Owning user.</summary>
    public Guid UserUid { get; set; }

    /// <summary>Tenant of the method.</summary>
    public Guid TenantUid { get; set; }

    /// <summary>Method kind: totp or sms_otp.</summary>
    public string MethodKind { get; set; } = string.Empty;

    /// <summary>Name shown to the user.</summary>
    public string? DisplayName { get; set; }

    /// <summary>Secret protected by data protection.</summary>
    public string? ProtectedSecret { get; set; }

    /// <summary>Where codes are sent.</summary>
    public string? DeliveryAddress { get; set; }

    /// <summary>Masked delivery address to display.</summary>
    public string? DeliveryAddressHint { get; set; }

    /// <summary>Whether the method may be used.</summary>
    public bool IsEnabled { get; set; }

    /// <summary>Whether enrollment was confirmed.</summary>
    public bool IsVerified { get; set; }

    /// <summary>Time the method was disabled (UTC).</summary>
    public DateTime? DisabledAtUtc { get; set; }

    /// <summary>Time enrollment was confirmed (UTC).</summary>
    public DateTime? VerifiedAtUtc { get; set; }

    /// <summary>Time of the last successful use (UTC).</summary>
    public DateTime? LastUsedAtUtc { get; set; }

    /// <summary>Last accepted authenticator time step.</summary>
    public long? LastAcceptedTimeStep { get; set; }

    /// <summary>Creation time (UTC).</summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>Last update time (UTC).</summary>
    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>Optimistic concurrency token, renewed on each write.</summary>
    public Guid ConcurrencyToken { get; set; }
}
