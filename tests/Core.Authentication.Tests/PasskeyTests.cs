using Core.Authentication.Passkeys;
using Core.Authentication.Stubs;
using Core.Persistence;
using Core.Persistence.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Core.Authentication.Tests;

public sealed class PasskeyTests : IDisposable
{
    private const string Origin = "https://localhost:5001";
    private const string UsedToken = "The passkey challenge is invalid, expired, or already used.";
    private readonly TestHost _host = new(new() { ["Authentication:Passkeys:MaxPasskeysPerUser"] = "2" });
    private readonly PasskeyAuthenticatorStandIn _authenticator = new();

    public void Dispose() => _host.Dispose();

    private ICorePasskeyService Passkeys => _host.Get<ICorePasskeyService>();

    [Fact]
    public async Task Register_StoresThePasskey()
    {
        var user = await _host.AddUserAsync();

        var result = await RegisterAsync(user, "  Laptop ");

        Assert.True(result.Succeeded, result.Error);
        var stored = Assert.Single(await _host.Get<CoreDbContext>().IdentityPasskeys.ToListAsync());
        Assert.Equal((user.UserUid, "localhost", "Laptop", 0L), (stored.UserUid, stored.RelyingPartyId, stored.Name, stored.SignCount));
        Assert.Equal(result.Passkey!.CredentialId, stored.CredentialId);
    }

    [Fact]
    public async Task Register_RefusesReusedForgedOrExpiredTokensAndForeignOrigins()
    {
        var user = await _host.AddUserAsync();
        var challenge = await Passkeys.BeginRegistrationAsync(new DefaultHttpContext(), user);
        var credential = _authenticator.CreateCredential(challenge.PublicKeyOptionsJson, Origin);

        Assert.Equal("Passkey registration failed.", (await Passkeys.CompleteRegistrationAsync(new DefaultHttpContext(), user, challenge.TransactionToken,
            _authenticator.CreateCredential(challenge.PublicKeyOptionsJson, "https://localhost:5002"), null)).Error);
        Assert.Equal(UsedToken, (await Passkeys.CompleteRegistrationAsync(new DefaultHttpContext(), user, challenge.TransactionToken, credential, null)).Error);
        Assert.Equal(UsedToken, (await Passkeys.CompleteRegistrationAsync(new DefaultHttpContext(), user, "forged", credential, null)).Error);

        var late = await Passkeys.BeginRegistrationAsync(new DefaultHttpContext(), user);
        _host.Clock.Advance(TimeSpan.FromMinutes(6));
        Assert.Equal(UsedToken, (await Passkeys.CompleteRegistrationAsync(new DefaultHttpContext(), user, late.TransactionToken,
            _authenticator.CreateCredential(late.PublicKeyOptionsJson, Origin), null)).Error);
        Assert.Empty(await Passkeys.ListAsync(user.UserUid));
    }

    [Fact]
    public async Task Register_DefaultNameAndLimitPerUser()
    {
        var user = await _host.AddUserAsync();
        await RegisterAsync(user, null);
        await RegisterAsync(user, null);

        Assert.All(await Passkeys.ListAsync(user.UserUid), passkey => Assert.Equal($"Passkey {_host.Clock.GetUtcNow():yyyy-MM-dd}", passkey.Name));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Passkeys.BeginRegistrationAsync(new DefaultHttpContext(), user));
    }

    [Fact]
    public async Task SignIn_ReturnsTheUserAndRaisesSignCount()
    {
        var user = await _host.AddUserAsync();
        await RegisterAsync(user, "Laptop");

        var result = await SignInAsync();

        Assert.True(result.Succeeded, result.Error);
        Assert.Equal(user.UserUid, result.User!.UserUid);
        var stored = Assert.Single(await Passkeys.ListAsync(user.UserUid));
        Assert.Equal((1L, "Laptop"), (stored.SignCount, stored.Name));
        Assert.NotNull(stored.LastUsedAtUtc);
    }

    [Fact]
    public async Task SignIn_FailsForInactiveUser()
    {
        var user = await _host.AddUserAsync();
        await RegisterAsync(user, "Laptop");
        await _host.Get<CoreDbContext>().IdentityUsers.ExecuteUpdateAsync(setters => setters.SetProperty(candidate => candidate.IsActive, false));

        var result = await SignInAsync();

        Assert.Equal((false, "Passkey verification failed."), (result.Succeeded, result.Error));
    }

    [Fact]
    public async Task List_GivesOnlyTheUsersPasskeys()
    {
        var user = await _host.AddUserAsync();
        var other = await _host.AddUserAsync("bob@example.com");
        await RegisterAsync(user, "Laptop");
        await RegisterAsync(user, "Phone");
        await RegisterAsync(other, "Desktop");

        Assert.Equal(["Laptop", "Phone"], (await Passkeys.ListAsync(user.UserUid)).Select(passkey => passkey.Name).Order());
    }

    [Fact]
    public async Task Remove_OnlyAHeldCredential_WhichThenCannotSignIn()
    {
        var user = await _host.AddUserAsync();
        var credentialId = (await RegisterAsync(user, "Laptop")).Passkey!.CredentialId;

        Assert.False(await Passkeys.RemoveAsync(Guid.NewGuid(), credentialId));
        Assert.False(await Passkeys.RemoveAsync(user.UserUid, [1, 2, 3]));
        Assert.True(await Passkeys.RemoveAsync(user.UserUid, credentialId));
        Assert.False(await Passkeys.RemoveAsync(user.UserUid, credentialId));
        Assert.False((await SignInAsync()).Succeeded);
    }

    private async Task<CorePasskeyRegistrationResult> RegisterAsync(IdentityUserEntity user, string? name)
    {
        var challenge = await Passkeys.BeginRegistrationAsync(new DefaultHttpContext(), user);
        var credential = _authenticator.CreateCredential(challenge.PublicKeyOptionsJson, Origin);
        return await Passkeys.CompleteRegistrationAsync(new DefaultHttpContext(), user, challenge.TransactionToken, credential, name);
    }

    private async Task<CorePasskeyAssertionResult> SignInAsync()
    {
        var challenge = await Passkeys.BeginAssertionAsync(new DefaultHttpContext());
        var assertion = _authenticator.GetAssertion(challenge.PublicKeyOptionsJson, Origin);
        return await Passkeys.CompleteAssertionAsync(new DefaultHttpContext(), challenge.TransactionToken, assertion);
    }
}
