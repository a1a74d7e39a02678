/*
 * Builds a dependency injection container the way a host would, with an in-memory SQLite database,
 * a fake clock and default settings that enable multi-factor authentication and passkeys. Callers
 * can override single settings and add their own registrations. Get opens a new scope on each call
 * and keeps it. AddUserAsync stores a user through one of those scopes. Dispose releases the
 * scopes, then the provider, then the connection.
 */
using Core.Logging;
using Core.Persistence;
using Core.Persistence.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;

namespace Core.Authentication.Tests;

/// <summary>
/// Wires the library as the example does, on SQLite in memory, with a fake clock.
/// </summary>
internal sealed class TestHost : IDisposable
{
    /// <summary>
    /// Set as the multi-factor code HMAC key in the default settings.
    /// </summary>
    public const string HmacKey = "test-hmac-key-of-at-least-32-characters";

    /// <summary>
    /// An in-memory SQLite database exists only while its connection is open. This one stays open
    /// from the constructor until Dispose, and every context shares it.
    /// </summary>
    private readonly SqliteConnection _connection = new("DataSource=:memory:");
    private readonly List<IServiceScope> _scopes = [];

    public TestHost(Dictionary<string, string?>? settings = null, Action<IServiceCollection>? configure = null)
    {
        var values = new Dictionary<string, string?>
        {
            ["Authentication:MultiFactor:Enabled"] = "true",
            ["Authentication:MultiFactor:RequireForPassword"] = "true",
            ["Authentication:MultiFactor:CodeHmacKey"] = HmacKey,
            ["Authentication:Passkeys:Enabled"] = "true",
            ["Authentication:Passkeys:RelyingPartyId"] = "localhost",
            ["Authentication:Passkeys:AllowedOrigins:0"] = "https://localhost:5001",
        };
        // Caller settings replace defaults key by key, so a test can change one value and keep the
        // rest.
        foreach (var (key, value) in settings ?? [])
        {
            values[key] = value;
        }

        Configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        _connection.Open();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(Configuration);
        services.AddLogging();
        // Each context uses the shared open connection and attaches every IInterceptor registered
        // in the container.
        services.AddDbContext<CoreDbContext>((provider, options) => options.UseSqlite(_connection).AddInterceptors(provider.GetServices<IInterceptor>()));
        services.AddSingleton<ICoreLoggerFactory, CoreLoggerFactory>();
        // Code that takes TimeProvider sees the fake clock, so tests control time by advancing
        // Clock.
        services.AddSingleton<TimeProvider>(Clock);
        // The caller's registrations are added before the library's own.
        configure?.Invoke(services);
        services.AddCentralizedAuthentication();
        services.AddCorePasskeys(Configuration);
        Services = services.BuildServiceProvider();
        // The schema is created from the model, with no migrations.
        Get<CoreDbContext>().Database.EnsureCreated();
    }

    public IConfigurationRoot Configuration { get; }

    /// <summary>
    /// Starts at the real current time and moves only when a test advances it.
    /// </summary>
    public FakeTimeProvider Clock { get; } = new(DateTimeOffset.UtcNow);

    public ServiceProvider Services { get; }

    /// <summary>
    /// Resolves a service in a new scope, as one request of a host would.
    /// </summary>
    public T Get<T>() where T : notnull
    {
        // Each call gets its own scope, so two calls return separate scoped instances, such as two
        // CoreDbContexts. The scopes are kept until Dispose so the returned services stay usable.
        var scope = Services.CreateScope();
        _scopes.Add(scope);
        return scope.ServiceProvider.GetRequiredService<T>();
    }

    /// <summary>
    /// Stores an active user of a new tenant.
    /// </summary>
    public async Task<IdentityUserEntity> AddUserAsync(string? email = "ada@example.com", bool isActive = true)
    {
        var user = new IdentityUserEntity
        {
            UserUid = Guid.CreateVersion7(),
            TenantUid = Guid.CreateVersion7(),
            EmailAddress = email,
            UserType = "member",
            IsActive = isActive,
        };
        // This context comes from its own scope, so later lookups read the user back through a
        // different context.
        var db = Get<CoreDbContext>();
        db.IdentityUsers.Add(user);
        await db.SaveChangesAsync();
        return user;
    }

    public void Dispose()
    {
        // The connection is disposed last, which discards the in-memory database.
        _scopes.ForEach(scope => scope.Dispose());
        Services.Dispose();
        _connection.Dispose();
    }
}
