namespace Core.Primitives;

/// <summary>
/// A tenant or user identifier over a version 7 <see cref="Guid"/>.
/// </summary>
public readonly record struct Uuid7
{
    private readonly Guid _value;

    private Uuid7(Guid value)
    {
        _value = value;
    }

    /// <summary>
    /// Creates a new time-ordered identifier.
    /// </summary>
    public static Uuid7 New() => new(Guid.CreateVersion7());

    /// <summary>
    /// Wraps an existing identifier.
    /// </summary>
    public static Uuid7 From(Guid value) => new(value);

    /// <summary>
    /// Returns the underlying identifier.
    /// </summary>
    public Guid ToGuid() => _value;

    /// <summary>
    /// Returns the identifier in its "D" text form.
    /// </summary>
    public override string ToString() => _value.ToString("D");
}
