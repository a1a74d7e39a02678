using Core.Authentication.PasswordHashing;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Authentication.Tests;

public sealed class PasswordTests
{
    [Fact]
    public void HashPassword_VerifiesOnlyTheRightPassword()
    {
        using var host = new TestHost();
        var hasher = host.Get<IPasswordHasher>();

        var hash = hasher.HashPassword("correct horse battery staple");

        Assert.StartsWith("$argon2id$v=19$m=65536,t=3,p=1$", hash);
        Assert.True(hasher.VerifyPassword("correct horse battery staple", hash));
        Assert.False(hasher.VerifyPassword("correct horse battery stapler", hash));
        Assert.False(hasher.NeedsRehash(hash));
        Assert.True(hasher.NeedsRehash("$2a$11$abcdefghijklmnopqrstuuv5m1C8Zr0qXx8m0Z7yYdQ2dYb5YQm6"));
    }

    [Fact]
    public void IsPasswordValid_ShortPassword_GivesLengthError()
    {
        using var host = new TestHost();

        Assert.False(host.Get<IPasswordValidationService>().IsPasswordValid("short", out var errors));
        Assert.Equal(["Password must be at least 15 characters long"], errors);
    }

    [Theory]
    [InlineData("", "Password is required")]
    [InlineData("no upper case 1!", "Password must contain at least one uppercase letter")]
    [InlineData("NO LOWER CASE 1!", "Password must contain at least one lowercase letter")]
    [InlineData("No Number At All!", "Password must contain at least one number")]
    [InlineData("NoSymbolButLong1", "Password must contain at least one special character")]
    [InlineData("Passw0rd", "Password is too common. Please choose a more unique password")]
    [InlineData("Way-Too-Long-Password-1", "Password must be no more than 20 characters long")]
    public void ValidatePassword_ReportsEachMissedRule(string password, string error)
    {
        using var host = new TestHost(configure: services => services.Configure<PasswordValidationOptions>(options =>
        {
            options.MinLength = 8;
            options.MaxLength = 20;
            options.RequireUppercase = options.RequireLowercase = options.RequireNumbers = options.RequireSymbols = true;
        }));

        var result = host.Get<IPasswordValidationService>().ValidatePassword(password);

        Assert.False(result.IsValid);
        Assert.Contains(error, result.Errors);
    }
}
