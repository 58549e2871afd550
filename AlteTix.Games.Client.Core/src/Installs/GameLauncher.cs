using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using AlteTix.Games.Contracts;

namespace AlteTix.Games.Client.Core.Installs;

/// <summary>
/// Starts games and tracks them while they run.
/// </summary>
public sealed class GameLauncher
{
    private readonly PlatformApiClient _api;
    private readonly IGameProcessStarter _starter;
    private readonly ConcurrentDictionary<int, IGameProcess> _running = new();
    private readonly ConcurrentDictionary<int, bool> _launching = new();

    public GameLauncher(PlatformApiClient api, IGameProcessStarter starter)
    {
        _api = api;
        _starter = starter;
    }

    /// <summary>A game has closed.</summary>
    public event EventHandler<GameExitedEventArgs>? GameExited;

    /// <summary>Whether the game is open right now.</summary>
    public bool IsRunning(int gameId) => _running.ContainsKey(gameId);

    /// <summary>
    /// Opens a game.
    /// </summary>
    /// <returns>
    /// null when the game opened. Otherwise a message explaining why it did not.
    /// </returns>
    public async Task<string?> LaunchAsync(InstalledGame game, CancellationToken cancellationToken = default)
    {
        // Checked, and the launch marked as under way, before the server is asked, so a second
        // click, even one that comes while the first waits for the server, does not open a second
        // session.
        if (IsRunning(game.GameId) || !_launching.TryAdd(game.GameId, true))
        {
            return "The game is already running.";
        }

        try
        {
            var executable = game.LaunchExecutable;
            if (!File.Exists(executable))
            {
                return "The game's start program is missing. Use Verify files to repair the install.";
            }

            // Every launch is checked with the server.
            LaunchResponse? launch;
            try
            {
                launch = await _api.StartLaunchAsync(game.GameId, cancellationToken);
            }
            catch (HttpRequestException)
            {
                return "The server could not be reached, so the game cannot start right now.";
            }

            // A null response means the server refused this launch; no process is started.
            if (launch is null)
            {
                return "This game is no longer available to play.";
            }

            // The proof of launch is handed over through the environment rather than
            // on the command line, so it cannot be read from the process list.
            var startInfo = new ProcessStartInfo(executable)
            {
                WorkingDirectory = Path.GetDirectoryName(executable),
                UseShellExecute = false,
            };
            startInfo.Environment[LaunchEnvironment.ApiUrl] = _api.ServerAddress?.ToString() ?? string.Empty;
            startInfo.Environment[LaunchEnvironment.LaunchToken] = launch.LaunchToken;
            startInfo.Environment[LaunchEnvironment.GameId] = game.GameId.ToString();

            // Files arrive through the manifest without a mode, so outside Windows the start program
            // is made runnable for its owner before it starts.
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(executable, File.GetUnixFileMode(executable) | UnixFileMode.UserExecute);
            }

            IGameProcess process;
            try
            {
                process = _starter.Start(startInfo);
            }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException)
            {
                // The game never opened, so the session is ended right away.
                await EndQuietlyAsync(launch.SessionId);
                return "Windows could not start the game: " + e.Message;
            }

            // The entry is added before watching starts, so IsRunning is true for the whole time the
            // game is open and WatchAsync's removal always finds it.
            _running[game.GameId] = process;
            // Not awaited: the launch returns as soon as the process starts, and the watch ends the
            // session and raises GameExited later.
            _ = WatchAsync(game.GameId, launch.SessionId, process);
            return null;
        }
        finally
        {
            _launching.TryRemove(game.GameId, out _);
        }
    }

    private async Task WatchAsync(int gameId, string sessionId, IGameProcess process)
    {
        try
        {
            await process.WaitForExitAsync(CancellationToken.None);
        }
        catch (Exception e)
        {
            // The game is no longer watched; its session is still ended and GameExited still
            // raised below.
            Trace.TraceError($"Watching game {gameId} failed: {e}");
        }
        finally
        {
            // Removed and disposed even if waiting fails, so a game that stops being watched can
            // be launched again.
            _running.TryRemove(gameId, out _);
            process.Dispose();
        }

        // The session is ended only after the entry is removed, so a relaunch can begin while the
        // old session is still being closed.
        var end = await EndQuietlyAsync(sessionId);
        // Raised on whichever thread finished the wait, not necessarily the user interface thread;
        // end is null when every attempt failed.
        GameExited?.Invoke(this, new GameExitedEventArgs(gameId, end));
    }

    /// <summary>
    /// Ends the session, retrying a few times.
    /// </summary>
    private async Task<EndSessionResponse?> EndQuietlyAsync(string sessionId)
    {
        // Three attempts with waits of 2 and 4 seconds between them; after the third failure it
        // waits 6 seconds more, then returns null.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                // Any failure is retried, a timed-out request too, so the caller always gets a
                // result and GameExited is always raised.
                return await _api.EndSessionAsync(sessionId);
            }
            catch (Exception)
            {
                await Task.Delay(TimeSpan.FromSeconds(attempt * 2));
            }
        }

        return null;
    }
}
