/*
 * Checks a password against configurable rules and returns every failed rule as a message instead
 * of stopping at the first, so callers can show them together. A null, empty or whitespace-only
 * password is the one case that returns at once with a single error. IsPasswordValid wraps the
 * same check in a boolean-plus-out-parameter form. Defaults in PasswordValidationOptions require
 * 15 to 128 characters, leave the character-class rules off and turn on the short common-password
 * list.
 */
using Microsoft.Extensions.Options;

namespace Core.Authentication.PasswordHashing;

/// <summary>
/// Implementation of password validation service
/// </summary>
public class PasswordValidationService : IPasswordValidationService
{
    private readonly IOptions<PasswordValidationOptions> _options;

    public PasswordValidationService(IOptions<PasswordValidationOptions> options)
    {
        _options = options;
    }

    public PasswordValidationResult ValidatePassword(string password)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(password))
        {
            errors.Add("Password is required");
            return new PasswordValidationResult(false, errors);
        }

        // Check minimum length
        if (password.Length < _options.Value.MinLength)
        {
            // Length counts UTF-16 code units, so a character outside the basic plane, such as
            // many emoji, counts as two toward both limits.
            errors.Add($"Password must be at least {_options.Value.MinLength} characters long");
        }

        // Check maximum length
        if (password.Length > _options.Value.MaxLength)
        {
            errors.Add($"Password must be no more than {_options.Value.MaxLength} characters long");
        }

        // Check for uppercase letters
        if (_options.Value.RequireUppercase)
        {
            // Uses Unicode categories, so non-ASCII letters such as "É" satisfy the uppercase
            // rule.
            if (!password.Any(char.IsUpper))
            {
                errors.Add("Password must contain at least one uppercase letter");
            }
        }

        // Check for lowercase letters
        if (_options.Value.RequireLowercase)
        {
            if (!password.Any(char.IsLower))
            {
                errors.Add("Password must contain at least one lowercase letter");
            }
        }

        // Check for numbers
        if (_options.Value.RequireNumbers)
        {
            if (!password.Any(char.IsDigit))
            {
                errors.Add("Password must contain at least one number");
            }
        }

        // Check for special characters
        if (_options.Value.RequireSymbols)
        {
            // Anything that is not a letter or digit counts, including spaces and punctuation.
            if (!password.Any(ch => !char.IsLetterOrDigit(ch)))
            {
                errors.Add("Password must contain at least one special character");
            }
        }

        // Check for common password patterns
        if (_options.Value.CheckCommonPasswords && IsCommonPassword(password))
        {
            errors.Add("Password is too common. Please choose a more unique password");
        }

        return new PasswordValidationResult(errors.Count == 0, errors);
    }

    public bool IsPasswordValid(string password, out List<string> errors)
    {
        var result = ValidatePassword(password);
        // The caller receives the result's own list, not a copy.
        errors = result.Errors;
        return result.IsValid;
    }

    private bool IsCommonPassword(string password)
    {
        // List of common weak passwords
        var commonPasswords = new[]
        {
            "password", "123456", "12345678", "qwerty", "abc123",
            "password1", "12345", "123456789", "letmein", "welcome",
            "monkey", "1234567", "sunshine", "princess", "dragon",
            "passw0rd", "master", "hello"
        };

        // Only an exact case-insensitive match is rejected: "PASSWORD" fails, but "password!"
        // passes this check.
        return commonPasswords.Contains(password.ToLowerInvariant());
    }
}

/// <summary>
/// Result of password validation
/// </summary>
public class PasswordValidationResult
{
    public PasswordValidationResult(bool isValid, List<string> errors)
    {
        IsValid = isValid;
        // A null list becomes an empty one, so Errors is never null.
        Errors = errors ?? new List<string>();
    }

    public bool IsValid { get; }
    public List<string> Errors { get; }
}

/// <summary>
/// Configuration options for password validation
/// </summary>
public class PasswordValidationOptions
{
    /// <summary>
    /// With these defaults, a 15-character password of lowercase letters alone passes unless it
    /// matches the common list.
    /// </summary>
    public int MinLength { get; set; } = 15;
    public int MaxLength { get; set; } = 128;
    public bool RequireUppercase { get; set; }
    public bool RequireLowercase { get; set; }
    public bool RequireNumbers { get; set; }
    public bool RequireSymbols { get; set; }
    public bool CheckCommonPasswords { get; set; } = true;
}
