using Microsoft.Extensions.Logging;

namespace Core.Logging;

/// <summary>
/// <see cref="ICoreLoggerFactory"/> over Microsoft.Extensions.Logging, for hosts to register.
/// </summary>
public sealed class CoreLoggerFactory : ICoreLoggerFactory
{
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Initializes the factory over the host's logger factory.
    /// </summary>
    public CoreLoggerFactory(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    /// <inheritdoc />
    public ICoreLogger CreateLogger<T>() => new CoreLogger(_loggerFactory.CreateLogger<T>());

    private sealed class CoreLogger(ILogger logger) : ICoreLogger
    {
        public void Error(string message, Exception exception) => logger.LogError(exception, "{Message}", message);
    }
}
