namespace Core.Persistence.Entities.Config;

/// <summary>
/// A scoped configuration value stored as JSON.
/// </summary>
public class CoreConfigurationEntryEntity
{
    /// <summary>Primary key.</summary>
    public Guid ConfigUid { get; set; }

    /// <summary>Kind of entry, such as tenant_sso_configuration.</summary>
    public string ScopeType { get; set; } = string.Empty;

    /// <summary>Tenant of the entry, when tenant-scoped.</summary>
    public Guid? TenantUid { get; set; }

    /// <summary>Key within the scope.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Value as JSON.</summary>
    public string ValueJson { get; set; } = "{}";

    /// <summary>Creation time (UTC).</summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>Last update time (UTC).</summary>
    public DateTime UpdatedAtUtc { get; set; }
}
