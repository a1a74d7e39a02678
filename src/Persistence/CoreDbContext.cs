using Core.Persistence.Entities;
using Core.Persistence.Entities.Config;
using Microsoft.EntityFrameworkCore;

namespace Core.Persistence;

/// <summary>
/// Core's database: users, second factors, passkeys, audit events and configuration entries.
/// </summary>
public class CoreDbContext : DbContext
{
    /// <summary>
    /// Initializes the context with the host's provider options.
    /// </summary>
    public CoreDbContext(DbContextOptions<CoreDbContext> options)
        : base(options)
    {
    }

    /// <summary>Users.</summary>
    public DbSet<IdentityUserEntity> IdentityUsers => Set<IdentityUserEntity>();

    /// <summary>Second-factor methods.</summary>
    public DbSet<IdentityMultiFactorMethodEntity> IdentityMultiFactorMethods => Set<IdentityMultiFactorMethodEntity>();

    /// <summary>Second-factor challenges.</summary>
    public DbSet<IdentityMultiFactorChallengeEntity> IdentityMultiFactorChallenges => Set<IdentityMultiFactorChallengeEntity>();

    /// <summary>Recovery codes.</summary>
    public DbSet<IdentityRecoveryCodeEntity> IdentityRecoveryCodes => Set<IdentityRecoveryCodeEntity>();

    /// <summary>Audit events.</summary>
    public DbSet<CoreEventEntity> CoreEvents => Set<CoreEventEntity>();

    /// <summary>Passkey credentials.</summary>
    public DbSet<IdentityPasskeyEntity> IdentityPasskeys => Set<IdentityPasskeyEntity>();

    /// <summary>Passkey ceremonies.</summary>
    public DbSet<IdentityPasskeyCeremonyEntity> IdentityPasskeyCeremonies => Set<IdentityPasskeyCeremonyEntity>();

    /// <summary>Configuration entries.</summary>
    public DbSet<CoreConfigurationEntryEntity> CoreConfigurationEntries => Set<CoreConfigurationEntryEntity>();

    /// <summary>External sign-in provider links.</summary>
    public DbSet<UserAuthProviderEntity> UserAuthProviders => Set<UserAuthProviderEntity>();

    /// <inheritdoc />
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<IdentityUserEntity>().HasKey(user => user.UserUid);
        modelBuilder.Entity<IdentityMultiFactorMethodEntity>(method =>
        {
            method.HasKey(entity => entity.MethodUid);
            method.Property(entity => entity.ConcurrencyToken).IsConcurrencyToken();
        });
        modelBuilder.Entity<IdentityMultiFactorChallengeEntity>(challenge =>
        {
            challenge.HasKey(entity => entity.ChallengeUid);
            challenge.Property(entity => entity.ConcurrencyToken).IsConcurrencyToken();
        });
        modelBuilder.Entity<IdentityRecoveryCodeEntity>(code =>
        {
            code.HasKey(entity => entity.RecoveryCodeUid);
            code.Property(entity => entity.ConcurrencyToken).IsConcurrencyToken();
        });
        modelBuilder.Entity<CoreEventEntity>().HasKey(entity => entity.EventUid);
        modelBuilder.Entity<IdentityPasskeyEntity>().HasKey(entity => entity.PasskeyUid);
        modelBuilder.Entity<IdentityPasskeyCeremonyEntity>().HasKey(entity => entity.CeremonyUid);
        modelBuilder.Entity<CoreConfigurationEntryEntity>().HasKey(entity => entity.ConfigUid);
        modelBuilder.Entity<UserAuthProviderEntity>().HasKey(entity => entity.UserAuthProviderUid);
    }
}
