namespace AlteTix.Games.Client.Core.Installs;

/// <summary>
/// Runs an action on the user interface thread.
/// </summary>
public interface IUiDispatcher
{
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
