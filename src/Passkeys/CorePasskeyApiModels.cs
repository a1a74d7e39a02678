/*
 * Configuration for passkeys plus the records returned when issuing a challenge and when checking
 * an assertion.
 */
using Core.Persistence.Entities;

namespace Core.Authentication.Passkeys;

public sealed class CorePasskeyOptions
{
    public const string SectionName = "Authentication:Passkeys";

    public bool Enabled { get; set; }

    public string? RelyingPartyId { get; set; }

    public List<string> AllowedOrigins { get; set; } = [];

    /// <summary>
    /// Defaults to 5 minutes.
    /// </summary>
    public int TransactionLifetimeMinutes { get; set; } = 5;

    /// <summary>
    /// Defaults to 10 passkeys.
    /// </summary>
    public int MaxPasskeysPerUser { get; set; } = 10;
}

public sealed record CorePasskeyChallenge(
    string PublicKeyOptionsJson,
    string TransactionToken,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// User and Error default to null, so a success can omit Error and a failure can omit User.
/// </summary>
public sealed record CorePasskeyAssertionResult(
    bool Succeeded,
    IdentityUserEntity? User = null,
    string? Error = null);
