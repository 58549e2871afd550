using System.Diagnostics;

namespace AlteTix.Games.Client.Core.Installs;

/// <summary>
/// A game process that has been started.
///
/// <para>
/// What stays open after <see cref="Process.Start()"/> returns is the
/// operating-system handle, not managed memory, and the .NET guidance is to dispose of a
/// <see cref="Process"/> you are done with rather than wait for the
/// garbage collector. <see cref="IDisposable.Dispose"/> releases it.
/// </para>
/// </summary>
public interface IGameProcess : IDisposable
{
    /// <summary>Resolves once the game process has terminated. Returns immediately when it already has.</summary>
    Task WaitForExitAsync(CancellationToken cancellationToken);
}

/// <summary>
/// The one place the launcher actually starts a process.
///
/// <para>
/// Kept behind an interface because spawning a real executable and waiting for the user
/// to play is not something a test can do.
/// </para>
/// </summary>
public interface IGameProcessStarter
{
    /// <summary>
    /// Starts the game described by <paramref name="startInfo"/>. Returns immediately; the
    /// game keeps running after this call returns.
    /// </summary>
    /// <returns>The running process, or <see langword="null"/> when it could not be started.</returns>
    IGameProcess? Start(ProcessStartInfo startInfo);
}
