using System.Security.Cryptography;
using System.Text;
using System.Web;
using Core.Authentication.Sso;
using Core.Authentication.Stubs;
using Core.Persistence;
using Core.Persistence.Entities;
using Core.Primitives;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Authentication.Tests;

public sealed class SsoTests : IDisposable
{
    private const string Redirect = "https://app.example.com/signin-oidc";
    private const string Verifier = "a-pkce-code-verifier-of-at-least-forty-three-characters";
    private static readonly string Challenge = WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(Verifier)));
    private readonly EntraIdStandIn _entra = new("client-1", "secret-1", Redirect);
    private readonly Uuid7 _tenant = Uuid7.New();
    private TestHost _host;

    public SsoTests() => _host = NewHost(null);

    public void Dispose() => _host.Dispose();

    private ISsoService Sso => _host.Get<ISsoService>();

    [Fact]
    public async Task ConfigureGetAndDisable_TenantProvider()
    {
        await ConfigureAsync(_tenant);

        var stored = await Sso.GetConfigurationAsync(_tenant, "AzureAD");
        Assert.Equal((_tenant.ToString(), "AzureAD", true, true), (stored!.TenantUid, stored.Provider, stored.IsEnabled, stored.AutoProvision));
        Assert.Equal(["internal"], stored.AllowedUserTypes);
        Assert.Equal(["example.com"], stored.AllowedDomains);
        Assert.Equal("client-1", stored.Configuration["clientId"].ToString());
        Assert.Equal(DateTimeKind.Utc, DateTime.Parse(stored.CreatedAtUtc, null, System.Globalization.DateTimeStyles.RoundtripKind).Kind);

        await Sso.DisableSsoAsync(_tenant, "AzureAD");
        Assert.False((await Sso.GetConfigurationAsync(_tenant, "AzureAD"))!.IsEnabled);
        Assert.Empty(await Sso.GetEnabledProvidersAsync(_tenant, "internal"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Sso.GetAuthorizationUrlAsync(_tenant, "AzureAD", "internal", Redirect));
        Assert.Null(await Sso.GetConfigurationAsync(Uuid7.New(), "AzureAD"));
    }

    [Theory]
    [InlineData("internal", true)]
    [InlineData("member", false)]
    public async Task EnabledForUserType_FromTenantRows(string userType, bool expected)
    {
        await ConfigureAsync(_tenant);

        Assert.Equal(expected, await Sso.IsSsoEnabledForUserTypeAsync(_tenant, userType));
        var providers = await Sso.GetEnabledProvidersAsync(_tenant, userType);
        Assert.Equal(expected ? ["AzureAD:Microsoft Entra ID"] : [], providers.Select(provider => $"{provider.Provider}:{provider.DisplayName}"));
    }

    [Theory]
    [InlineData("platform_admin", true)]
    [InlineData("member", false)]
    public async Task EnabledForUserType_FromHostSettingsAgreesWithProviders(string userType, bool expected)
    {
        UseHostSettings();

        Assert.Equal(expected, await Sso.IsSsoEnabledForUserTypeAsync(_tenant, userType));
        Assert.Equal(expected, (await Sso.GetEnabledProvidersAsync(_tenant, userType)).Any(provider => provider.Provider == "AzureAD"));
        if (!expected)
        {
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Sso.GetAuthorizationUrlAsync(_tenant, "AzureAD", userType, Redirect));
        }
    }

    [Fact]
    public async Task GetAuthorizationUrl_CarriesClientPkceAndSignedState()
    {
        await ConfigureAsync(_tenant);

        var url = new Uri(await Sso.GetAuthorizationUrlAsync(_tenant, "AzureAD", "internal", Redirect, "ada@example.com", Challenge, "S256", " Billing ", "portal"));
        var query = HttpUtility.ParseQueryString(url.Query);
        Assert.Equal("https://login.microsoftonline.com/contoso/oauth2/v2.0/authorize", url.GetLeftPart(UriPartial.Path));
        Assert.Equal(("client-1", "code", Redirect, "openid profile email offline_access"), (query["client_id"], query["response_type"], query["redirect_uri"], query["scope"]));
        Assert.Equal(("ada@example.com", Challenge, "S256"), (query["login_hint"], query["code_challenge"], query["code_challenge_method"]));
        Assert.True(_host.Get<AuthFlowStateCodec>().TryValidateState(query["state"]!, out var state));
        Assert.Equal((_tenant.ToGuid(), "internal", "Billing", "portal", Redirect), (state.TenantUid, state.UserType, state.ProductCode, state.AppId, state.RedirectUri));

        var plain = HttpUtility.ParseQueryString(new Uri(await Sso.GetAuthorizationUrlAsync(_tenant, "AzureAD", "internal", Redirect)).Query);
        Assert.Null(plain["code_challenge"]);
        Assert.True(_host.Get<AuthFlowStateCodec>().TryValidateState(plain["state"]!, out var plainState));
        Assert.Null(plainState.ProductCode);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Sso.GetAuthorizationUrlAsync(_tenant, "Okta", "internal", Redirect));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Sso.GetAuthorizationUrlAsync(_tenant, "AzureAD", "member", Redirect));
    }

    [Fact]
    public async Task Authenticate_SignsInTheExistingUser()
    {
        await ConfigureAsync(_tenant, autoProvision: false);
        var user = await AddUserAsync("ada@example.com");
        var (code, state) = await SignInAtEntraAsync("Ada@Example.com");

        var result = await Sso.AuthenticateAsync(_tenant, "AzureAD", code, Redirect, state, Verifier);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal((user.UserUid.ToString("D"), _tenant.ToString()), (result.UserUid, result.TenantUid));
        Assert.Equal(("Ada@Example.com", "Ada Lovelace", "Ada", "Lovelace"), (result.UserInfo!.Email, result.UserInfo.DisplayName, result.UserInfo.FirstName, result.UserInfo.LastName));
    }

    [Fact]
    public async Task Authenticate_AutoProvisionsOrRequiresUserCreation()
    {
        await ConfigureAsync(_tenant);
        var (code, state) = await SignInAtEntraAsync("grace@example.com");
        var provisioned = await Sso.AuthenticateAsync(_tenant, "AzureAD", code, Redirect, state, Verifier);

        Assert.True(provisioned.Success, provisioned.ErrorMessage);
        var db = _host.Get<CoreDbContext>();
        var user = await db.IdentityUsers.SingleAsync();
        Assert.Equal((provisioned.UserUid, _tenant.ToGuid(), "grace@example.com", "internal", true), (user.UserUid.ToString("D"), user.TenantUid, user.EmailAddress, user.UserType, user.IsActive));
        var link = await db.UserAuthProviders.SingleAsync();
        Assert.Equal((user.UserUid, "sso:azuread", provisioned.UserInfo!.ProviderUserId), (link.UserUid, link.ProviderName, link.ProviderUserId));

        await ConfigureAsync(_tenant, autoProvision: false);
        (code, state) = await SignInAtEntraAsync("alan@example.com");
        var unknown = await Sso.AuthenticateAsync(_tenant, "AzureAD", code, Redirect, state, Verifier);
        Assert.Equal((false, true), (unknown.Success, unknown.RequiresUserCreation));
    }

    [Fact]
    public async Task Authenticate_RefusesForeignDomainStateRedirectOrMissingVerifier()
    {
        var otherTenant = Uuid7.New();
        await ConfigureAsync(_tenant);
        await ConfigureAsync(otherTenant);

        var (code, state) = await SignInAtEntraAsync("eve@example.org");
        Assert.Equal("Email domain not allowed for SSO", (await Sso.AuthenticateAsync(_tenant, "AzureAD", code, Redirect, state, Verifier)).ErrorMessage);

        (code, state) = await SignInAtEntraAsync("ada@example.com");
        var tampered = "x" + state[1..];
        Assert.Equal("Invalid state token", (await Sso.AuthenticateAsync(_tenant, "AzureAD", code, Redirect, tampered, Verifier)).ErrorMessage);
        Assert.Equal("Invalid state token", (await Sso.AuthenticateAsync(_tenant, "AzureAD", code, Redirect, null, Verifier)).ErrorMessage);
        Assert.Equal("Invalid state token", (await Sso.AuthenticateAsync(otherTenant, "AzureAD", code, Redirect, state, Verifier)).ErrorMessage);
        Assert.Equal("Redirect URI does not match the auth start request.", (await Sso.AuthenticateAsync(_tenant, "AzureAD", code, Redirect + "/other", state, Verifier)).ErrorMessage);
        Assert.Equal("PKCE code verifier is required for this auth flow.", (await Sso.AuthenticateAsync(_tenant, "AzureAD", code, Redirect, state)).ErrorMessage);
        Assert.Contains("invalid_grant", (await Sso.AuthenticateAsync(_tenant, "AzureAD", code, Redirect, state, Verifier + "x")).ErrorMessage);
    }

    [Fact]
    public async Task Authenticate_WithoutOpenIdScope_UsesUserInfoAndClientSecret()
    {
        await ConfigureAsync(_tenant, scopes: "profile email");
        var url = await Sso.GetAuthorizationUrlAsync(_tenant, "AzureAD", "internal", Redirect);
        var (code, state) = _entra.SignIn(url, "ada@example.com", "Ada Lovelace");

        var result = await Sso.AuthenticateAsync(_tenant, "AzureAD", code, Redirect, state);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(("ada@example.com", "Ada Lovelace"), (result.UserInfo!.Email, result.UserInfo.DisplayName));
        Assert.NotEmpty(result.UserInfo.ProviderUserId);
    }

    [Fact]
    public async Task Authenticate_WithHostSettingsOnly()
    {
        UseHostSettings();
        var url = await Sso.GetAuthorizationUrlAsync(_tenant, "AzureAD", "platform_admin", Redirect, null, Challenge, "S256");
        var (code, state) = _entra.SignIn(url, "root@example.com", "Root Admin");

        var result = await Sso.AuthenticateAsync(_tenant, "AzureAD", code, Redirect, state, Verifier);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("platform_admin", (await _host.Get<CoreDbContext>().IdentityUsers.SingleAsync()).UserType);
    }

    private TestHost NewHost(Dictionary<string, string?>? settings) =>
        new(settings, services => services.AddHttpClient("EntraOidcClient").ConfigurePrimaryHttpMessageHandler(() => _entra));

    private void UseHostSettings()
    {
        _host.Dispose();
        _host = NewHost(new()
        {
            ["AzureAd:ClientId"] = "client-1",
            ["AzureAd:TenantId"] = "contoso",
            ["Authentication:Providers:Microsoft:AllowedDomains"] = "example.com",
            ["Authentication:Providers:Microsoft:AutoProvision"] = "true",
        });
    }

    private Task ConfigureAsync(Uuid7 tenant, bool autoProvision = true, string? scopes = null)
    {
        var providerConfig = new Dictionary<string, object> { ["clientId"] = "client-1", ["tenantId"] = "contoso", ["clientSecret"] = "secret-1" };
        if (scopes is not null)
        {
            providerConfig["scopes"] = scopes;
        }

        return Sso.ConfigureSsoAsync(tenant, "AzureAD", new SsoConfiguration
        {
            IsEnabled = true,
            AllowedUserTypes = ["internal"],
            ProviderConfig = providerConfig,
            AutoProvision = autoProvision,
            AllowedDomains = ["example.com"],
        });
    }

    private async Task<(string Code, string State)> SignInAtEntraAsync(string email)
    {
        var url = await Sso.GetAuthorizationUrlAsync(_tenant, "AzureAD", "internal", Redirect, email, Challenge, "S256");
        return _entra.SignIn(url, email, "Ada Lovelace");
    }

    private async Task<IdentityUserEntity> AddUserAsync(string email)
    {
        var user = await _host.AddUserAsync(email);
        var db = _host.Get<CoreDbContext>();
        await db.IdentityUsers.ExecuteUpdateAsync(setters => setters.SetProperty(candidate => candidate.TenantUid, _tenant.ToGuid()));
        return user;
    }
}
