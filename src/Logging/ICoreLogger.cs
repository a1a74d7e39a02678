namespace Core.Logging;

/// <summary>
/// Logger used by Core services.
/// </summary>
public interface ICoreLogger
{
    /// <summary>
    /// Writes an error with its exception.
    /// </summary>
    void Error(string message, Exception exception);
}

/// <summary>
/// Creates Core loggers named for their category type.
/// </summary>
public interface ICoreLoggerFactory
{
    /// <summary>
    /// Creates a logger for <typeparamref name="T"/>.
    /// </summary>
    ICoreLogger CreateLogger<T>();
}
