/*
 * Persists ASP.NET Core Identity users and their passkey credentials through CoreDbContext,
 * implementing Identity's user and passkey store contract. Every passkey query is scoped to the
 * relying party ID from CorePasskeyOptions, so passkeys saved under another ID are invisible here.
 * User lookups map the UserUid GUID to and from the string ID Identity uses, and names fall back
 * to the email address when Username is null. Each write method saves at once through the injected
 * context, and read-only passkey queries run without change tracking.
 */
using Core.Persistence;
using Core.Persistence.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Core.Authentication.Passkeys;

internal sealed class CoreIdentityPasskeyStore : IUserPasskeyStore<IdentityUserEntity>
{
    private readonly CoreDbContext _db;
    private readonly IOptions<CorePasskeyOptions> _options;

    public CoreIdentityPasskeyStore(CoreDbContext db, IOptions<CorePasskeyOptions> options)
    {
        _db = db;
        _options = options;
    }

    /// <summary>
    /// Evaluated on every access, so a missing setting surfaces as an exception on the first
    /// passkey call rather than when the store is constructed.
    /// </summary>
    private string RelyingPartyId =>
        _options.Value.RelyingPartyId ?? throw new InvalidOperationException("Authentication:Passkeys:RelyingPartyId is required.");

    /// <summary>
    /// Does nothing; the injected context is not disposed by this store.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Format "D" gives the 36-character hyphenated GUID, which FindByIdAsync parses back.
    /// </summary>
    public Task<string> GetUserIdAsync(IdentityUserEntity user, CancellationToken cancellationToken) =>
        Task.FromResult(user.UserUid.ToString("D"));

    public Task<string?> GetUserNameAsync(IdentityUserEntity user, CancellationToken cancellationToken) =>
        Task.FromResult(user.Username ?? user.EmailAddress);

    public Task SetUserNameAsync(IdentityUserEntity user, string? userName, CancellationToken cancellationToken)
    {
        user.Username = userName;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The normalized name is computed on each read from Username or, failing that, EmailAddress,
    /// so the setter below has nothing to store.
    /// </summary>
    public Task<string?> GetNormalizedUserNameAsync(IdentityUserEntity user, CancellationToken cancellationToken) =>
        Task.FromResult((user.Username ?? user.EmailAddress)?.ToUpperInvariant());

    public Task SetNormalizedUserNameAsync(IdentityUserEntity user, string? normalizedName, CancellationToken cancellationToken) =>
        Task.CompletedTask;

    /// <summary>
    /// Returns Success whenever the save completes; a failed save surfaces as an exception, not as
    /// a failed result.
    /// </summary>
    public async Task<IdentityResult> CreateAsync(IdentityUserEntity user, CancellationToken cancellationToken)
    {
        _db.IdentityUsers.Add(user);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return IdentityResult.Success;
    }

    public async Task<IdentityResult> UpdateAsync(IdentityUserEntity user, CancellationToken cancellationToken)
    {
        _db.IdentityUsers.Update(user);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return IdentityResult.Success;
    }

    public async Task<IdentityResult> DeleteAsync(IdentityUserEntity user, CancellationToken cancellationToken)
    {
        _db.IdentityUsers.Remove(user);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return IdentityResult.Success;
    }

    public Task<IdentityUserEntity?> FindByIdAsync(string userId, CancellationToken cancellationToken)
    {
        // A non-GUID ID returns null without touching the database.
        if (!Guid.TryParse(userId, out var parsed))
        {
            return Task.FromResult<IdentityUserEntity?>(null);
        }

        return _db.IdentityUsers.FirstOrDefaultAsync(user => user.UserUid == parsed, cancellationToken);
    }

    public Task<IdentityUserEntity?> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken)
    {
        // Identity passes an uppercased normalized name; lowering it here and lowering both
        // columns in the query lets a username or an email address match regardless of case, e.g.
        // "ALICE" finds "Alice".
        var normalized = normalizedUserName.Trim().ToLowerInvariant();
        return _db.IdentityUsers.FirstOrDefaultAsync(
            user => (user.Username != null && user.Username.ToLower() == normalized)
                    || (user.EmailAddress != null && user.EmailAddress.ToLower() == normalized),
            cancellationToken);
    }

    public async Task AddOrUpdatePasskeyAsync(
        IdentityUserEntity user,
        UserPasskeyInfo passkey,
        CancellationToken cancellationToken)
    {
        // Searches across all users so a credential ID already registered to someone else is
        // caught below; the query is tracked so a found row can be updated in place.
        var existing = await _db.IdentityPasskeys.FirstOrDefaultAsync(
                entity => entity.RelyingPartyId == RelyingPartyId && entity.CredentialId == passkey.CredentialId,
                cancellationToken)
            .ConfigureAwait(false);

        if (existing is not null && existing.UserUid != user.UserUid)
        {
            throw new InvalidOperationException("The passkey credential is already owned by another identity.");
        }

        var isNew = existing is null;
        // Creation fields are set only for a new row; an existing row keeps its UID, owner and
        // creation time. Version 7 GUIDs are time-ordered.
        existing ??= new IdentityPasskeyEntity
        {
            PasskeyUid = Guid.CreateVersion7(),
            UserUid = user.UserUid,
            RelyingPartyId = RelyingPartyId,
            CredentialId = passkey.CredentialId,
            CreatedAtUtc = passkey.CreatedAt.UtcDateTime
        };

        existing.PublicKey = passkey.PublicKey;
        existing.Name = NormalizeName(passkey.Name);
        existing.SignCount = passkey.SignCount;
        existing.Transports = passkey.Transports;
        existing.IsUserVerified = passkey.IsUserVerified;
        existing.IsBackupEligible = passkey.IsBackupEligible;
        existing.IsBackedUp = passkey.IsBackedUp;
        existing.AttestationObject = passkey.AttestationObject;
        existing.ClientDataJson = passkey.ClientDataJson;
        // A fresh registration has no recorded use yet; rewriting an existing credential records
        // the current time.
        existing.LastUsedAtUtc = isNew ? null : DateTime.UtcNow;

        // A row found by the query is already tracked and its changes are picked up by the save;
        // only a newly built entity is detached and needs adding.
        if (_db.Entry(existing).State == EntityState.Detached)
        {
            _db.IdentityPasskeys.Add(existing);
        }

        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IList<UserPasskeyInfo>> GetPasskeysAsync(IdentityUserEntity user, CancellationToken cancellationToken)
    {
        // Returns the user's credentials for the configured relying party, oldest first.
        var entities = await _db.IdentityPasskeys
            .AsNoTracking()
            .Where(entity => entity.UserUid == user.UserUid && entity.RelyingPartyId == RelyingPartyId)
            .OrderBy(entity => entity.CreatedAtUtc)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return entities.Select(ToPasskeyInfo).ToList();
    }

    public async Task<IdentityUserEntity?> FindByPasskeyIdAsync(byte[] credentialId, CancellationToken cancellationToken)
    {
        // Projecting to a nullable GUID makes a missing credential yield null rather than
        // Guid.Empty, which the check below relies on.
        var userUid = await _db.IdentityPasskeys
            .AsNoTracking()
            .Where(entity => entity.RelyingPartyId == RelyingPartyId && entity.CredentialId == credentialId)
            .Select(entity => (Guid?)entity.UserUid)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        return userUid is null
            ? null
            : await _db.IdentityUsers.FirstOrDefaultAsync(user => user.UserUid == userUid.Value, cancellationToken)
                .ConfigureAwait(false);
    }

    public async Task<UserPasskeyInfo?> FindPasskeyAsync(
        IdentityUserEntity user,
        byte[] credentialId,
        CancellationToken cancellationToken)
    {
        var entity = await _db.IdentityPasskeys
            .AsNoTracking()
            .FirstOrDefaultAsync(
                candidate => candidate.UserUid == user.UserUid
                             && candidate.RelyingPartyId == RelyingPartyId
                             && candidate.CredentialId == credentialId,
                cancellationToken)
            .ConfigureAwait(false);

        return entity is null ? null : ToPasskeyInfo(entity);
    }

    public async Task RemovePasskeyAsync(IdentityUserEntity user, byte[] credentialId, CancellationToken cancellationToken)
    {
        // Matching on the user as well means a credential belonging to another user is left alone
        // and the call returns without saving.
        var entity = await _db.IdentityPasskeys.FirstOrDefaultAsync(
                candidate => candidate.UserUid == user.UserUid
                             && candidate.RelyingPartyId == RelyingPartyId
                             && candidate.CredentialId == credentialId,
                cancellationToken)
            .ConfigureAwait(false);

        if (entity is null)
        {
            return;
        }

        _db.IdentityPasskeys.Remove(entity);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private static UserPasskeyInfo ToPasskeyInfo(IdentityPasskeyEntity entity)
    {
        // A stored count outside the unsigned 32-bit range is reported as 0 instead of overflowing
        // the cast, e.g. -1 or 4294967296 both become 0.
        var signCount = entity.SignCount < 0 || entity.SignCount > uint.MaxValue ? 0u : (uint)entity.SignCount;
        // Marking the stored time as UTC gives the DateTimeOffset a zero offset; an Unspecified
        // kind would otherwise take the local offset.
        return new UserPasskeyInfo(
            entity.CredentialId,
            entity.PublicKey,
            new DateTimeOffset(DateTime.SpecifyKind(entity.CreatedAtUtc, DateTimeKind.Utc)),
            signCount,
            entity.Transports,
            entity.IsUserVerified,
            entity.IsBackupEligible,
            entity.IsBackedUp,
            entity.AttestationObject,
            entity.ClientDataJson)
        {
            Name = entity.Name
        };
    }

    /// <summary>
    /// Blank or whitespace-only names become null; others are trimmed and cut to 100 characters,
    /// e.g. "  Laptop  " becomes "Laptop".
    /// </summary>
    private static string? NormalizeName(string? name)
    {
        var normalized = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        return normalized is null || normalized.Length <= 100 ? normalized : normalized[..100];
    }
}
