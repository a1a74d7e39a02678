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

        Assert.False(await host.Get<ISsoService>().IsSsoEnabledForUserTypeAsync(Uuid7.New(), "internal"));
        Assert.True(host.Get<ICoreMultiFactorService>().IsEnabled);
        Assert.True(await host.Get<ICoreMultiFactorPolicy>().RequiresSecondFactorAsync(user, "password", "Core", "app"));
        Assert.False(host.Get<IPasswordHasher>().NeedsRehash("$argon2id$v=19$m=65536,t=3,p=1$salt$hash"));
        Assert.True(host.Get<IPasswordValidationService>().ValidatePassword("a long enough passphrase").IsValid);
    }
}
