namespace Core.Authentication.PasswordReset;

/// <summary>
/// Policy that a password-reset code request may carry.
/// </summary>
public sealed class PasswordResetCodeChallengePolicy
{
}
