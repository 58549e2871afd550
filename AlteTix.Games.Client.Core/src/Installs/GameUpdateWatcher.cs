namespace AlteTix.Games.Client.Core.Installs;

/// <summary>
/// Checks the library for new game versions on a schedule.
/// </summary>
public sealed class GameUpdateWatcher
{
    /// <summary>
    /// How often the library is checked.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);

    private readonly PlatformApiClient _api;
    private readonly InstallManager _installs;
    private PeriodicTimer? _timer;

    public GameUpdateWatcher(PlatformApiClient api, InstallManager installs)
    {
        _api = api;
        _installs = installs;
    }

    /// <summary>
    /// Asks the server now, rather than waiting for the next interval.
    /// </summary>
    public async Task CheckNowAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var library = await _api.GetLibraryAsync(cancellationToken);
            _installs.RefreshFromLibrary(library);
        }
        catch (Exception)
        {
            // Any failure, a network error, bad data or a failed refresh, is tried again at the
            // next interval; an exception here would end the background loop for good.
        }
    }

    public void Start()
    {
        // A second Start would create a second timer and double the checks, so it is ignored.
        if (_timer is not null)
        {
            return;
        }

        _timer = new PeriodicTimer(Interval);
        // Not awaited; the loop runs for the life of the timer, and the timer is never disposed
        // here.
        _ = RunAsync(_timer);
    }

    private async Task RunAsync(PeriodicTimer timer)
    {
        // Checked once at startup rather than waiting a full interval.
        await CheckNowAsync();

        // Ticks that pass while a check is running are merged, so checks never overlap.
        while (await timer.WaitForNextTickAsync())
        {
            await CheckNowAsync();
        }
    }
}
