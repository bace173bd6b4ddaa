namespace JalleDor.Tailwind;

/// <summary>Raised for Tailwind compilation errors.</summary>
public sealed class TailwindException : Exception
{
    /// <summary>Initializes a new instance with the given message.</summary>
    public TailwindException(string message)
        : base(message)
    {
    }
}
