namespace Core.Persistence.Entities;

/// <summary>
/// A user who can sign in.
/// </summary>
public class IdentityUserEntity
{
    /// <summary>Primary key.</summary>
    public Guid UserUid { get; set; }

    /// <summary>Tenant of the user, when the user belongs to one.</summary>
    public Guid? TenantUid { get; set; }

    /// <summary>Email address.</summary>
    public string? EmailAddress { get; set; }

    /// <summary>Sign-in name.</summary>
    public string? Username { get; set; }

    /// <summary>Name shown to people.</summary>
    public string? DisplayName { get; set; }

    /// <summary>Given name.</summary>
    public string FirstName { get; set; } = string.Empty;

    /// <summary>Family name.</summary>
    public string LastName { get; set; } = string.Empty;

    /// <summary>Kind of user, such as platform_admin.</summary>
    public string UserType { get; set; } = string.Empty;

    /// <summary>Whether the user may sign in.</summary>
    public bool IsActive { get; set; }

    /// <summary>Argon2id password hash, or null for users without a password.</summary>
    public string? PasswordHash { get; set; }

    /// <summary>Creation time (UTC).</summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>Last update time (UTC).</summary>
    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>Second-factor failures since the last success.</summary>
    public int SecondFactorFailedAttemptCount { get; set; }

    /// <summary>Time of the last second-factor failure (UTC).</summary>
    public DateTime? SecondFactorLastFailedAttemptAtUtc { get; set; }

    /// <summary>End of the second-factor lockout (UTC).</summary>
    public DateTime? SecondFactorLockedUntilUtc { get; set; }
}
