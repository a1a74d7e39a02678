/*
 * Outcome of a passkey registration: a success flag, plus the registered passkey or an error
 * message.
 */
using Microsoft.AspNetCore.Identity;

namespace Core.Authentication.Passkeys;

public sealed record CorePasskeyRegistrationResult(
    bool Succeeded,
    UserPasskeyInfo? Passkey = null,
    string? Error = null);
