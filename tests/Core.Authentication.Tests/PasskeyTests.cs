using Core.Authentication.Passkeys;
using Core.Authentication.Stubs;
using Core.Persistence;
using Core.Persistence.Entities;
using Microsoft.AspNetCore.Http;

namespace Core.Authentication.Tests;

public sealed class PasskeyTests : IDisposable
{
    private const string Origin = "https://localhost:5001";
    private readonly TestHost _host = new();
    private readonly PasskeyAuthenticatorStandIn _authenticator = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task RegisterThenSignIn()
    {
        var user = await _host.AddUserAsync();
        var passkeys = _host.Get<ICorePasskeyService>();
        var challenge = await passkeys.BeginRegistrationAsync(new DefaultHttpContext(), user);
        var credentialJson = _authenticator.CreateCredential(challenge.PublicKeyOptionsJson, Origin);
        var registered = await passkeys.CompleteRegistrationAsync(new DefaultHttpContext(), user, challenge.TransactionToken, credentialJson, "Laptop");
        Assert.True(registered.Succeeded, registered.Error);

        var assertion = await passkeys.BeginAssertionAsync(new DefaultHttpContext());
        var signedIn = await passkeys.CompleteAssertionAsync(new DefaultHttpContext(), assertion.TransactionToken, _authenticator.GetAssertion(assertion.PublicKeyOptionsJson, Origin));
        Assert.True(signedIn.Succeeded, signedIn.Error);
    }
}
