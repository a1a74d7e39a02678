/*
 * Immutable result records returned by the multi-factor flow: the outcome of issuing a challenge,
 * the outcome of validating one, and the data for a TOTP enrollment.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Core.Persistence.Entities;

namespace Core.Authentication.MultiFactor;

public sealed record CoreMultiFactorChallengeIssueResult(
    CoreMultiFactorChallengeIssueStatus Status,
    string? TransactionToken,
    string? Method,
    string? Code,
    string? DeliveryAddress,
    string? DeliveryAddressHint,
    DateTimeOffset? ExpiresAtUtc,
    DateTimeOffset? RetryAfterUtc,
    IReadOnlyList<string> AvailableMethods,
    Guid? UserUid = null,
    Guid? TenantUid = null,
    string? ProductCode = null,
    string? ApplicationId = null)
{
    /// <summary>
    /// Every optional field is null, but AvailableMethods is an empty array rather than null, so
    /// callers can enumerate it without a null check.
    /// </summary>
    public static CoreMultiFactorChallengeIssueResult Unavailable()
        => new(CoreMultiFactorChallengeIssueStatus.Unavailable, null, null, null, null, null, null, null, Array.Empty<string>());
}

public sealed record CoreMultiFactorChallengeValidationResult(
    CoreMultiFactorChallengeValidationStatus Status,
    IdentityUserEntity? User,
    Guid? TenantUid,
    string? ProductCode,
    string? ApplicationId,
    string? SecondFactorMethod)
{
    /// <summary>
    /// True only for the Valid status; every other status counts as failure.
    /// </summary>
    public bool Succeeded => Status == CoreMultiFactorChallengeValidationStatus.Valid;
}

public sealed record CoreTotpEnrollment(
    Guid MethodUid,
    string SharedKey,
    string AuthenticatorUri);
