/*
 * Holds tunable memory, iteration and parallelism settings for password hashing, with defaults.
 */
namespace Core.Authentication.PasswordHashing;
public class PasswordHashingOptions
{
    public int MemorySize { get; set; } = 65536; // 64 MB
    public int Iterations { get; set; } = 3;
    public int Parallelism { get; set; } = 4;
}
