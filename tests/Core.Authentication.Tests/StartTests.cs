/*
 * Checks that the authentication registration extensions give working services. The first test
 * resolves several services through TestHost and checks their behaviour under its default
 * settings. The other tests build a bare service collection from in-memory settings under the
 * passkey section. They check how the relying party and origins are normalised, which enabled
 * configurations throw, and that a disabled configuration registers no passkey service.
 */
using Core.Authentication.MultiFactor;
using Core.Authentication.Passkeys;
using Core.Authentication.PasswordHashing;
using Core.Authentication.Sso;
using Core.Persistence.Entities;
using Core.Primitives;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Core.Authentication.Tests;

public sealed class StartTests
{
    [Fact]
    public async Task AddCentralizedAuthentication_ServicesResolveAndWork()
    {
        using var host = new TestHost();
        var user = new IdentityUserEntity { UserUid = Guid.NewGuid(), IsActive = true };

        // The database has just been created with no SSO setup stored, and the test expects SSO to
        // be off for a random tenant.
        Assert.False(await host.Get<ISsoService>().IsSsoEnabledForUserTypeAsync(Uuid7.New(), "internal"));
        Assert.True(host.Get<ICoreMultiFactorService>().IsEnabled);
        // TestHost turns on RequireForPassword, so the test expects a password sign-in by an
        // active user to need a second factor.
        Assert.True(await host.Get<ICoreMultiFactorPolicy>().RequiresSecondFactorAsync(user, "password", "Core", "app"));
        Assert.False(host.Get<IPasswordHasher>().NeedsRehash("$argon2id$v=19$m=65536,t=3,p=1$salt$hash"));
        Assert.True(host.Get<IPasswordValidationService>().ValidatePassword("a long enough passphrase").IsValid);
    }

    [Fact]
    public void AddCorePasskeys_NormalisesRelyingPartyAndOrigins()
    {
        // The relying party " LocalHost. " is expected to be trimmed, lower-cased and stripped of
        // its trailing dot to give "localhost". The two login origins should collapse to one entry
        // without a slash, and the entry with a path should be absent.
        var services = AddCorePasskeys(("Enabled", "true"), ("RelyingPartyId", " LocalHost. "), ("AllowedOrigins:0", "https://login.localhost/"),
            ("AllowedOrigins:1", "HTTPS://LOGIN.LOCALHOST"), ("AllowedOrigins:2", "https://localhost/path"), ("AllowedOrigins:3", "http://localhost:5000"));

        var options = services.BuildServiceProvider().GetRequiredService<IOptions<CorePasskeyOptions>>().Value;
        Assert.Equal("localhost", options.RelyingPartyId);
        Assert.Equal(["https://login.localhost", "http://localhost:5000"], options.AllowedOrigins);
        Assert.Contains(services, service => service.ServiceType == typeof(ICorePasskeyService));
    }

    /// <summary>
    /// Each row is an enabled configuration that must throw, with the third value expected
    /// somewhere in the exception message.
    /// </summary>
    [Theory]
    [InlineData(null, "https://example.com", "RelyingPartyId")]
    [InlineData("example.com", "https://example.com/path", "AllowedOrigins")]
    [InlineData("example.com", "http://example.com", "HTTPS")]
    [InlineData("example.com", "https://example.org", "outside")]
    public void AddCorePasskeys_ThrowsOnUnusableEnabledConfiguration(string? relyingPartyId, string origin, string message)
    {
        var exception = Assert.Throws<InvalidOperationException>(() =>
            AddCorePasskeys(("Enabled", "true"), ("RelyingPartyId", relyingPartyId), ("AllowedOrigins:0", origin)));
        Assert.Contains(message, exception.Message);
    }

    [Fact]
    public void AddCorePasskeys_DisabledRegistersNoPasskeyService()
    {
        // Neither a relying party nor an https origin is given here, though the theory shows that
        // each causes a throw when passkeys are enabled.
        var services = AddCorePasskeys(("Enabled", "false"), ("AllowedOrigins:0", "http://example.com"));

        Assert.DoesNotContain(services, service => service.ServiceType == typeof(ICorePasskeyService));
    }

    /// <summary>
    /// Prefixes every key with the passkey section. A null value keeps the key but leaves the
    /// setting unset. The helper returns the collection instead of a provider so tests can inspect
    /// the registrations.
    /// </summary>
    private static ServiceCollection AddCorePasskeys(params (string Key, string? Value)[] settings)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(settings.Select(setting => KeyValuePair.Create("Authentication:Passkeys:" + setting.Key, setting.Value)))
            .Build();
        var services = new ServiceCollection();
        services.AddCorePasskeys(configuration);
        return services;
    }
}
