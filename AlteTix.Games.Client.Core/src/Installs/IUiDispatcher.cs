namespace AlteTix.Games.Client.Core.Installs;

/// <summary>
/// Runs an action on the user interface thread.
///
/// <para>
/// An interface rather than a call to the framework, so view models depend on a service
/// and a core test never has to stand up a UI thread.
/// </para>
/// </summary>
public interface IUiDispatcher
{
    /// <summary>
    /// Queues <paramref name="action"/> to run on the UI thread. May return before it runs,
    /// so the caller must never read back anything it sets.
    /// </summary>
    void Post(Action action);
}

/// <summary>
/// Runs the action at once on the calling thread.
/// </summary>
public sealed class InlineDispatcher : IUiDispatcher
{
    /// <summary>
    /// Nothing is queued, so the action has finished by the time Post returns, and any exception
    /// reaches the caller.
    /// </summary>
    public void Post(Action action) => action();
}
