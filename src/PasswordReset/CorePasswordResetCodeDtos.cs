/*
 * Status values for checking a password-reset code and for issuing one, which may be throttled.
 */
namespace Core.Authentication.PasswordReset;

public enum PasswordResetCodeChallengeValidationResult
{
    Valid,
    InvalidFormat,
    NotFoundOrExpired,
    Expired,
    Invalid,
    Locked,
}

public enum PasswordResetCodeChallengeIssueStatus
{
    Issued,
    Throttled,
}
