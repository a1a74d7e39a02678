/*
 * Checks a password against strength rules, returning either a result or an error list.
 */
namespace Core.Authentication.PasswordHashing;

public interface IPasswordValidationService
{
    PasswordValidationResult ValidatePassword(string password);
    bool IsPasswordValid(string password, out List<string> errors);
}
