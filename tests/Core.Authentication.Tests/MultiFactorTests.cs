using Core.Authentication.MultiFactor;
using Core.Persistence;
using Core.Persistence.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using OtpNet;
using static Core.Authentication.MultiFactor.CoreMultiFactorChallengeIssueStatus;
using static Core.Authentication.MultiFactor.CoreMultiFactorChallengeValidationStatus;

namespace Core.Authentication.Tests;

public sealed class MultiFactorTests : IDisposable
{
    private TestHost _host = new();

    public void Dispose() => _host.Dispose();

    private ICoreMultiFactorService Mfa => _host.Get<ICoreMultiFactorService>();

    [Theory]
    [InlineData("true", "password", "", "", "Core", "portal", true)]
    [InlineData("true", "passkey", "", "", "Core", "portal", false)]
    [InlineData("false", "password", "", "", "Core", "portal", false)]
    [InlineData("true", "password", "Billing", "", " billing ", "portal", true)]
    [InlineData("true", "password", "Billing", "", "Core", "portal", false)]
    [InlineData("true", "password", "Billing", "portal", "Core", "portal", true)]
    public async Task Policy_RequiresSecondFactor_ForPasswordInScope(string enabled, string method, string product, string app, string productCode, string appId, bool expected)
    {
        UseSettings(("Authentication:MultiFactor:Enabled", enabled), ("Authentication:MultiFactor:RequiredProductCodes:0", product), ("Authentication:MultiFactor:RequiredApplicationIds:0", app));
        var user = await _host.AddUserAsync();

        Assert.Equal(expected, await _host.Get<ICoreMultiFactorPolicy>().RequiresSecondFactorAsync(user, method, productCode, appId));
    }

    [Fact]
    public async Task IssueAndValidate_EmailCode_ValidOnceThenReplayed()
    {
        var user = await _host.AddUserAsync();

        var issued = await IssueAsync(user);
        Assert.Equal(Issued, issued.Status);
        Assert.Equal("email_code", issued.Method);
        Assert.Matches("^[0-9]{6}$", issued.Code);
        Assert.Equal("ada@example.com", issued.DeliveryAddress);
        Assert.Equal("ad**@example.com", issued.DeliveryAddressHint);
        Assert.Equal(_host.Clock.GetUtcNow().AddMinutes(10), issued.ExpiresAtUtc);

        var validated = await Mfa.ValidateChallengeAsync(issued.TransactionToken!, issued.Code!);
        Assert.Equal(Valid, validated.Status);
        Assert.Equal(user.UserUid, validated.User!.UserUid);
        Assert.Equal(("Core", "portal", "email_code"), (validated.ProductCode, validated.ApplicationId, validated.SecondFactorMethod));
        Assert.Equal(Replayed, (await Mfa.ValidateChallengeAsync(issued.TransactionToken!, issued.Code!)).Status);
        Assert.Equal(["auth.mfa.challenge_issued", "auth.mfa.challenge_succeeded"], EventTypes());
    }

    [Theory]
    [InlineData("totp", null, "totp")]
    [InlineData(null, "recovery_code", "recovery_code")]
    [InlineData("sms_otp", "sms_otp", "email_code")]
    public async Task Issue_ChoosesPreferredThenDefaultThenFirstAvailable(string? preferred, string? defaultMethod, string expected)
    {
        UseSettings(("Authentication:MultiFactor:DefaultMethod", defaultMethod));
        var user = await _host.AddUserAsync();
        await EnrollTotpAsync(user);
        await Mfa.RegenerateRecoveryCodesAsync(user);

        var issued = await IssueAsync(user, preferred);

        Assert.Equal(expected, issued.Method);
        Assert.Equal(["email_code", "totp", "recovery_code"], issued.AvailableMethods);
    }

    [Fact]
    public async Task Issue_SupersedesOlderOpenChallenge()
    {
        var user = await _host.AddUserAsync();
        var first = await IssueAsync(user);
        var second = await IssueAsync(user);

        Assert.Equal(Replayed, (await Mfa.ValidateChallengeAsync(first.TransactionToken!, first.Code!)).Status);
        Assert.Equal(Unavailable, (await Mfa.ResendChallengeAsync(first.TransactionToken!)).Status);
        Assert.Equal(Valid, (await Mfa.ValidateChallengeAsync(second.TransactionToken!, second.Code!)).Status);
    }

    [Fact]
    public async Task Issue_IsUnavailableWithoutFactorForInactiveUserOrEmptyIds()
    {
        var noFactor = await _host.AddUserAsync(email: null);
        var inactive = await _host.AddUserAsync(isActive: false);

        Assert.Equal(Unavailable, (await IssueAsync(noFactor)).Status);
        Assert.Equal(Unavailable, (await IssueAsync(inactive)).Status);
        Assert.Equal(Unavailable, (await Mfa.IssuePasswordChallengeAsync(inactive, Guid.Empty, "Core", "portal", null)).Status);
        Assert.Equal(["auth.mfa.challenge_blocked"], EventTypes());
    }

    [Theory]
    [InlineData("Authentication:MultiFactor:Enabled", "false")]
    [InlineData("Authentication:MultiFactor:RequireForPassword", "false")]
    [InlineData("Authentication:MultiFactor:CodeHmacKey", "only-31-characters-long-secret!")]
    public async Task Issue_ThrowsWhenOffOrKeyShort(string key, string value)
    {
        UseSettings((key, value));
        var user = await _host.AddUserAsync();

        await Assert.ThrowsAsync<InvalidOperationException>(() => IssueAsync(user));
    }

    [Fact]
    public async Task Validate_FailuresCountAcrossChallengesAndLockTheUser()
    {
        var user = await _host.AddUserAsync();
        var first = await IssueAsync(user);
        Assert.Equal(Invalid, (await Mfa.ValidateChallengeAsync(first.TransactionToken!, Wrong(first.Code!))).Status);
        Assert.Equal(CoreMultiFactorChallengeValidationStatus.InvalidFormat, (await Mfa.ValidateChallengeAsync(first.TransactionToken!, " - ")).Status);

        var second = await IssueAsync(user);
        Assert.Equal(Invalid, (await Mfa.ValidateChallengeAsync(second.TransactionToken!, Wrong(second.Code!))).Status);
        Assert.Equal(Invalid, (await Mfa.ValidateChallengeAsync(second.TransactionToken!, Wrong(second.Code!))).Status);
        Assert.Equal(CoreMultiFactorChallengeValidationStatus.Locked, (await Mfa.ValidateChallengeAsync(second.TransactionToken!, Wrong(second.Code!))).Status);
        Assert.Equal(CoreMultiFactorChallengeValidationStatus.Locked, (await Mfa.ValidateChallengeAsync(second.TransactionToken!, second.Code!)).Status);

        var stored = await ReloadAsync(user);
        Assert.Equal(5, stored.SecondFactorFailedAttemptCount);
        var blocked = await IssueAsync(stored);
        Assert.Equal(CoreMultiFactorChallengeIssueStatus.Locked, blocked.Status);
        Assert.Equal(_host.Clock.GetUtcNow().AddMinutes(15), blocked.RetryAfterUtc);

        _host.Clock.Advance(TimeSpan.FromMinutes(16));
        var afterLock = await IssueAsync(stored);
        Assert.Equal(Valid, (await Mfa.ValidateChallengeAsync(afterLock.TransactionToken!, afterLock.Code!)).Status);
        Assert.Equal(0, (await ReloadAsync(user)).SecondFactorFailedAttemptCount);
    }

    [Fact]
    public async Task Validate_ExpiredUnknownAndConcurrentlyChanged()
    {
        var user = await _host.AddUserAsync();
        var expired = await IssueAsync(user);
        _host.Clock.Advance(TimeSpan.FromMinutes(10));
        Assert.Equal(CoreMultiFactorChallengeValidationStatus.Expired, (await Mfa.ValidateChallengeAsync(expired.TransactionToken!, expired.Code!)).Status);
        Assert.Equal(NotFound, (await Mfa.ValidateChallengeAsync("unknown-token", "123456")).Status);

        var competingWrite = new CompetingWrite();
        _host.Dispose();
        _host = new TestHost(configure: services => services.AddSingleton<IInterceptor>(competingWrite));
        user = await _host.AddUserAsync();
        var raced = await IssueAsync(user);
        competingWrite.Armed = true;
        Assert.Equal(Replayed, (await Mfa.ValidateChallengeAsync(raced.TransactionToken!, raced.Code!)).Status);
    }

    [Fact]
    public async Task Resend_ThrottledInsideCooldownThenNewCode()
    {
        var user = await _host.AddUserAsync();
        var issued = await IssueAsync(user);

        _host.Clock.Advance(TimeSpan.FromSeconds(45));
        var throttled = await Mfa.ResendChallengeAsync(issued.TransactionToken!);
        Assert.Equal(Throttled, throttled.Status);
        Assert.Null(throttled.Code);
        Assert.Equal(_host.Clock.GetUtcNow().AddSeconds(15), throttled.RetryAfterUtc);

        _host.Clock.Advance(TimeSpan.FromSeconds(15));
        var resent = await Mfa.ResendChallengeAsync(issued.TransactionToken!);
        Assert.Equal(Issued, resent.Status);
        Assert.Equal(issued.ExpiresAtUtc, resent.ExpiresAtUtc);
        if (resent.Code != issued.Code)
        {
            Assert.Equal(Invalid, (await Mfa.ValidateChallengeAsync(issued.TransactionToken!, issued.Code!)).Status);
        }

        Assert.Equal(Valid, (await Mfa.ValidateChallengeAsync(issued.TransactionToken!, resent.Code!)).Status);
    }

    [Fact]
    public async Task Resend_ExpiredOrNothingToSend()
    {
        var user = await _host.AddUserAsync();
        await EnrollTotpAsync(user);
        var totp = await IssueAsync(user, "totp");
        Assert.Equal(Unavailable, (await Mfa.ResendChallengeAsync(totp.TransactionToken!)).Status);

        var email = await IssueAsync(user);
        _host.Clock.Advance(TimeSpan.FromMinutes(11));
        Assert.Equal(CoreMultiFactorChallengeIssueStatus.Expired, (await Mfa.ResendChallengeAsync(email.TransactionToken!)).Status);
    }

    [Fact]
    public async Task ListMethods_GivesTheUsersOwnMethods()
    {
        var user = await _host.AddUserAsync();
        var other = await _host.AddUserAsync();
        var enrollment = await Mfa.BeginTotpEnrollmentAsync(user, "Phone");
        await Mfa.BeginTotpEnrollmentAsync(other, null);

        var method = Assert.Single(await Mfa.ListMethodsAsync(user.UserUid));
        Assert.Equal((enrollment.MethodUid, "totp", "Phone", false), (method.MethodUid, method.MethodKind, method.DisplayName, method.IsVerified));
    }

    [Fact]
    public async Task TotpEnrollment_ThenSignInOncePerTimeStep()
    {
        var user = await _host.AddUserAsync();
        var enrollment = await Mfa.BeginTotpEnrollmentAsync(user, null);
        Assert.Matches("^[A-Z2-7]{32}$", enrollment.SharedKey);
        Assert.Equal($"otpauth://totp/Core%3Aada%40example.com?secret={enrollment.SharedKey}&issuer=Core&algorithm=SHA1&digits=6&period=30", enrollment.AuthenticatorUri);
        Assert.DoesNotContain("totp", (await IssueAsync(user, "totp")).AvailableMethods);

        Assert.False(await Mfa.CompleteTotpEnrollmentAsync(user, enrollment.MethodUid, Wrong(TotpCode(enrollment.SharedKey))));
        Assert.True(await Mfa.CompleteTotpEnrollmentAsync(user, enrollment.MethodUid, TotpCode(enrollment.SharedKey)));
        Assert.True(Assert.Single(await Mfa.ListMethodsAsync(user.UserUid)).IsVerified);

        var sameStep = await IssueAsync(user, "totp");
        Assert.Equal(Invalid, (await Mfa.ValidateChallengeAsync(sameStep.TransactionToken!, TotpCode(enrollment.SharedKey))).Status);

        _host.Clock.Advance(TimeSpan.FromSeconds(30));
        var challenge = await IssueAsync(user, "totp");
        Assert.Equal(("totp", "Authenticator app"), (challenge.Method, challenge.DeliveryAddressHint));
        Assert.Equal(Valid, (await Mfa.ValidateChallengeAsync(challenge.TransactionToken!, TotpCode(enrollment.SharedKey))).Status);
        var again = await IssueAsync(user, "totp");
        Assert.Equal(Invalid, (await Mfa.ValidateChallengeAsync(again.TransactionToken!, TotpCode(enrollment.SharedKey))).Status);
    }

    [Fact]
    public async Task RecoveryCodes_RegenerateRevokesOlderAndEachCodeWorksOnce()
    {
        UseSettings(("Authentication:MultiFactor:RecoveryCodeCount", "3"));
        var user = await _host.AddUserAsync();
        var old = await Mfa.RegenerateRecoveryCodesAsync(user);
        var codes = await Mfa.RegenerateRecoveryCodesAsync(user);

        Assert.Equal(6, codes.Count);
        Assert.All(codes, code => Assert.Matches("^[A-Z2-7]{8}-[A-Z2-7]{8}$", code));
        var revoked = await IssueAsync(user, "recovery_code");
        Assert.Equal(Invalid, (await Mfa.ValidateChallengeAsync(revoked.TransactionToken!, old[0])).Status);
        var challenge = await IssueAsync(user, "recovery_code");
        Assert.Equal(Valid, (await Mfa.ValidateChallengeAsync(challenge.TransactionToken!, codes[0].Replace("-", "").ToLowerInvariant())).Status);
        var reused = await IssueAsync(user, "recovery_code");
        Assert.Equal(Invalid, (await Mfa.ValidateChallengeAsync(reused.TransactionToken!, codes[0])).Status);
    }

    [Fact]
    public async Task DisableMethod_OnceAndOnlyForTheOwner()
    {
        var user = await _host.AddUserAsync();
        var other = await _host.AddUserAsync();
        var methodUid = await EnrollTotpAsync(user);

        Assert.False(await Mfa.DisableMethodAsync(other, methodUid));
        Assert.True(await Mfa.DisableMethodAsync(user, methodUid));
        Assert.False(await Mfa.DisableMethodAsync(user, methodUid));
        Assert.Empty(await Mfa.ListMethodsAsync(user.UserUid));
        Assert.Equal(["email_code"], (await IssueAsync(user, "totp")).AvailableMethods);
    }

    private Task<CoreMultiFactorChallengeIssueResult> IssueAsync(IdentityUserEntity user, string? preferred = null) =>
        Mfa.IssuePasswordChallengeAsync(user, user.TenantUid ?? Guid.Empty, "Core", "portal", preferred);

    private async Task<Guid> EnrollTotpAsync(IdentityUserEntity user)
    {
        var enrollment = await Mfa.BeginTotpEnrollmentAsync(user, null);
        Assert.True(await Mfa.CompleteTotpEnrollmentAsync(user, enrollment.MethodUid, TotpCode(enrollment.SharedKey)));
        _host.Clock.Advance(TimeSpan.FromSeconds(30));
        return enrollment.MethodUid;
    }

    private string TotpCode(string sharedKey) =>
        new Totp(Base32Encoding.ToBytes(sharedKey)).ComputeTotp(_host.Clock.GetUtcNow().UtcDateTime);

    private static string Wrong(string code) => ((int.Parse(code) + 1) % 1_000_000).ToString("D6");

    private Task<IdentityUserEntity> ReloadAsync(IdentityUserEntity user) =>
        _host.Get<CoreDbContext>().IdentityUsers.SingleAsync(candidate => candidate.UserUid == user.UserUid);

    private List<string> EventTypes() =>
        _host.Get<CoreDbContext>().CoreEvents.Select(entry => entry.EventType).Order().ToList();

    private void UseSettings(params (string Key, string? Value)[] settings)
    {
        _host.Dispose();
        _host = new TestHost(settings.Where(setting => !string.IsNullOrEmpty(setting.Value)).ToDictionary(setting => setting.Key, setting => setting.Value));
    }

    /// <summary>
    /// Stands for another request that changes the challenge row just before this one saves.
    /// </summary>
    private sealed class CompetingWrite : SaveChangesInterceptor
    {
        public bool Armed { get; set; }

        public override async ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
        {
            if (Armed)
            {
                Armed = false;
                await eventData.Context!.Database.ExecuteSqlAsync($"UPDATE IdentityMultiFactorChallenges SET ConcurrencyToken = {Guid.NewGuid()}", cancellationToken);
            }

            return result;
        }
    }
}
