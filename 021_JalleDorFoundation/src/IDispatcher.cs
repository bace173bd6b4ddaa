namespace JalleDor.Threading;

/// <summary>Runs work on the thread that owns a UI object.</summary>
public interface IDispatcher
{
    /// <summary>True when the caller is on the dispatcher's thread.</summary>
    bool CheckAccess();

    /// <summary>Queues <paramref name="action"/> to run on the dispatcher's thread.</summary>
    void Post(Action action);

    /// <summary>Throws when the caller is not on the dispatcher's thread.</summary>
    void VerifyAccess()
    {
        if (!CheckAccess())
            throw new InvalidOperationException("The calling thread does not own this dispatcher.");
    }
}
