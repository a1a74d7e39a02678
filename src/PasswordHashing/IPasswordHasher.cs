/*
 * Hashes and verifies passwords, and flags stored hashes that need recomputing.
 */
namespace Core.Authentication.PasswordHashing;

public interface IPasswordHasher
{
    string HashPassword(string password);
    bool VerifyPassword(string password, string passwordHash);
    bool NeedsRehash(string passwordHash);
}
