namespace Core.Persistence.Entities;

/// <summary>
/// A registered passkey credential.
/// </summary>
public class IdentityPasskeyEntity
{
    /// <summary>Primary key.</summary>
    public Guid PasskeyUid { get; set; }

    /// <summary>Owning user.</summary>
    public Guid UserUid { get; set; }

    /// <summary>Relying-party ID the credential is bound to.</summary>
    public string RelyingPartyId { get; set; } = string.Empty;

    /// <summary>Credential ID.</summary>
    public byte[] CredentialId { get; set; } = [];

    /// <summary>COSE public key.</summary>
    public byte[] PublicKey { get; set; } = [];

    /// <summary>Name given by the user.</summary>
    public string? Name { get; set; }

    /// <summary>Last signature counter.</summary>
    public long SignCount { get; set; }

    /// <summary>Authenticator transports.</summary>
    public string[]? Transports { get; set; }

    /// <summary>Whether the user was verified.</summary>
    public bool IsUserVerified { get; set; }

    /// <summary>Whether the credential may be backed up.</summary>
    public bool IsBackupEligible { get; set; }

    /// <summary>Whether the credential is backed up.</summary>
    public bool IsBackedUp { get; set; }

    /// <summary>Attestation object from registration.</summary>
    public byte[] AttestationObject { get; set; } = [];

    /// <summary>Client data JSON from registration.</summary>
    public byte[] ClientDataJson { get; set; } = [];

    /// <summary>Registration time (UTC).</summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>Time of the last sign-in (UTC).</summary>
    public DateTime? LastUsedAtUtc { get; set; }
}
