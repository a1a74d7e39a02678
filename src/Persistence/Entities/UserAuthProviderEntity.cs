namespace Core.Persistence.Entities;

/// <summary>
/// Links a user to an external sign-in provider account.
/// </summary>
public class UserAuthProviderEntity
{
    /// <summary>Primary key.</summary>
    public Guid UserAuthProviderUid { get; set; }

    /// <summary>Linked user.</summary>
    public Guid UserUid { get; set; }

    /// <summary>Provider name, such as sso:azuread.</summary>
    public string ProviderName { get; set; } = string.Empty;

    /// <summary>User ID at the provider.</summary>
    public string ProviderUserId { get; set; } = string.Empty;

    /// <summary>Email at the provider.</summary>
    public string? ProviderEmail { get; set; }

    /// <summary>Creation time (UTC).</summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>Last update time (UTC).</summary>
    public DateTime UpdatedAtUtc { get; set; }
}
