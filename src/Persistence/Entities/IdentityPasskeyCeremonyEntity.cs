namespace Core.Persistence.Entities;

/// <summary>
/// A one-time passkey registration or assertion ceremony.
/// </summary>
public class IdentityPasskeyCeremonyEntity
{
    /// <summary>Primary key.</summary>
    public Guid CeremonyUid { get; set; }

    /// <summary>User being registered; null for sign-in.</summary>
    public Guid? UserUid { get; set; }

    /// <summary>registration or assertion.</summary>
    public string Purpose { get; set; } = string.Empty;

    /// <summary>Relying-party ID.</summary>
    public string RelyingPartyId { get; set; } = string.Empty;

    /// <summary>Creation time (UTC).</summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>Expiry (UTC).</summary>
    public DateTime ExpiresAtUtc { get; set; }

    /// <summary>Time of use (UTC).</summary>
    public DateTime? ConsumedAtUtc { get; set; }
}
