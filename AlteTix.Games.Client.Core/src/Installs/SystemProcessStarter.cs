/*
 * Starts a game executable through the operating system and wraps the process so callers can await
 * its exit and dispose it through IGameProcess.
 */
using System.Diagnostics;

namespace AlteTix.Games.Client.Core.Installs;

/// <summary>Launches the real game executable with the operating system.</summary>
public sealed class SystemProcessStarter : IGameProcessStarter
{
    public IGameProcess Start(ProcessStartInfo startInfo)
    {
        // Process.Start returns null when no new process is created; that case throws instead of
        // returning an empty wrapper.
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("The game did not start.");
        return new SystemProcess(process);
    }

    private sealed class SystemProcess(Process process) : IGameProcess
    {
        public Task WaitForExitAsync(CancellationToken cancellationToken) => process.WaitForExitAsync(cancellationToken);
        public void Dispose() => process.Dispose();
    }
}
