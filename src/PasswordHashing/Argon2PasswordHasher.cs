using Isopoh.Cryptography.Argon2;

namespace Core.Authentication.PasswordHashing;

/// <summary>
/// Argon2id password hasher following OWASP recommendations.
/// Implements memory-hard hashing with fixed parameters:
/// - Memory: 64 MB (65536 KB)
/// - Iterations: 3
/// - Parallelism: 1
/// - Hash Length: 32 bytes
/// </summary>
public class Argon2PasswordHasher : IPasswordHasher
{
    public string HashPassword(string password)
    {
        if (string.IsNullOrWhiteSpace(password))
        {
            throw new ArgumentException("Password cannot be null or empty", nameof(password));
        }

        // Parameters aligned with OWASP recommendations:
        // - Type: Argon2id (hybrid of Argon2i and Argon2d)
        // - TimeCost (iterations): 3
        // - MemoryCost: 65536 KB (64 MB)
        // - Parallelism: 1
        // - HashLength: 32 bytes
        return Argon2.Hash(
            password: password,
            timeCost: 3,
            memoryCost: 65536,
            parallelism: 1,
            type: Argon2Type.HybridAddressing,
            hashLength: 32
        );
    }

    public bool VerifyPassword(string password, string passwordHash)
    {
        if (string.IsNullOrWhiteSpace(password))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(passwordHash))
        {
            return false;
        }

        try
        {
            return Argon2.Verify(passwordHash, password);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public bool NeedsRehash(string passwordHash)
    {
        if (string.IsNullOrWhiteSpace(passwordHash))
        {
            return true;
        }

        // Argon2 hashes format: $argon2id$v=19$m=65536,t=3,p=1$...
        // Check if hash is in Argon2 format (starts with $argon2)
        if (!passwordHash.StartsWith("$argon2", StringComparison.Ordinal))
        {
            return true; // Not Argon2, needs rehash
        }

        return false;
    }
}
