/*
 * Holds the settings for an optional second verification step after password sign-in. They are
 * plain settable properties, so any value that configuration leaves out keeps the initializer
 * shown here. The two lists start empty rather than null.
 */
namespace Core.Authentication.MultiFactor;

/// <summary>
/// Configuration for the optional post-password verification step.
///
/// Email codes are the default method. SMS/RCS is disabled by default.
/// </summary>
public sealed class CoreMultiFactorOptions
{
    public const string SectionName = "Authentication:MultiFactor";

    public bool Enabled { get; set; }

    public bool RequireForPassword { get; set; }

    public List<string> RequiredProductCodes { get; set; } = [];

    public List<string> RequiredApplicationIds { get; set; } = [];

    public bool EmailCodeEnabled { get; set; } = true;

    public bool TotpEnabled { get; set; } = true;

    public bool RecoveryCodesEnabled { get; set; } = true;

    public bool SmsRcsEnabled { get; set; }

    public string DefaultMethod { get; set; } = "email_code";

    public string Issuer { get; set; } = "Core";

    /// <summary>
    /// Units follow each name: the code lifetime and lockout are in minutes, and the resend
    /// interval is in seconds.
    /// </summary>
    public int CodeLifetimeMinutes { get; set; } = 10;
    public int MaxFailedAttempts { get; set; } = 5;
    public int LockoutMinutes { get; set; } = 15;
    public int ResendIntervalSeconds { get; set; } = 60;

    public int RecoveryCodeCount { get; set; } = 10;

    public int RecentAuthenticationMinutes { get; set; } = 10;

    /// <summary>
    /// Has no default and stays null unless configuration sets it.
    /// </summary>
    public string? CodeHmacKey { get; set; }
}
