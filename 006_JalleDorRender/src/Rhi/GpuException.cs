namespace JalleDor.Render.Rhi;

/// <summary>Fatal failure reported by a native rendering API.</summary>
public sealed class GpuException : Exception
{
    /// <summary>
    /// Carries only a message, with no inner exception or native error code.
    /// </summary>
    public GpuException(string message) : base(message)
    {
    }
}
