namespace Core.Persistence.Entities;

/// <summary>
/// An audit event.
/// </summary>
public class CoreEventEntity
{
    /// <summary>Primary key.</summary>
    public Guid EventUid { get; set; }

    /// <summary>Tenant of the event.</summary>
    public Guid? TenantUid { get; set; }

    /// <summary>User of the event.</summary>
    public Guid? UserUid { get; set; }

    /// <summary>Product of the event.</summary>
    public string ProductCode { get; set; } = string.Empty;

    /// <summary>Event type, such as auth.mfa.challenge_issued.</summary>
    public string EventType { get; set; } = string.Empty;

    /// <summary>Event details as JSON.</summary>
    public string EventPayloadJson { get; set; } = "{}";

    /// <summary>Time of the event (UTC).</summary>
    public DateTime CreatedAtUtc { get; set; }
}
