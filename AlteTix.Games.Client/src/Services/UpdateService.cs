using AlteTix.Games.Client.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Options;
using Velopack;

namespace AlteTix.Games.Client.Services;

/// <summary>
/// Updates the client itself through Velopack, from the feed under the platform server's address.
/// What it is doing shows in <see cref="StatusText"/>; a downloaded update waits for
/// <see cref="RestartToUpdate"/>.
/// </summary>
public sealed partial class UpdateService : ObservableObject
{
    private readonly UpdateManager _manager;
    private int _started;

    public UpdateService(IOptions<ClientOptions> options)
    {
        _manager = new UpdateManager(new Uri(new Uri(options.Value.ServerUrl), "updates/").AbsoluteUri);
        IsUpdateReady = _manager.IsInstalled && _manager.UpdatePendingRestart is not null;
    }

    [ObservableProperty] public partial string StatusText { get; set; } = string.Empty;

    [ObservableProperty] public partial bool IsUpdateReady { get; set; }

    /// <summary>Checks once in the background; later calls do nothing.</summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 0)
            _ = CheckAsync();
    }

    /// <summary>Looks for a newer client and downloads it, ready for a restart.</summary>
    public async Task CheckAsync()
    {
        if (!_manager.IsInstalled)
        {
            StatusText = "Updates are checked only when the app was installed with its setup program.";
            return;
        }

        try
        {
            StatusText = "Checking for updates…";
            var update = await _manager.CheckForUpdatesAsync();
            if (update is null)
            {
                StatusText = $"The app is up to date (version {_manager.CurrentVersion}).";
                return;
            }

            StatusText = $"Downloading version {update.TargetFullRelease.Version}…";
            await _manager.DownloadUpdatesAsync(update);
            IsUpdateReady = true;
            StatusText = $"Version {update.TargetFullRelease.Version} is ready. Restart to update.";
        }
        catch (Exception ex)
        {
            StatusText = "The update check failed: " + ex.Message;
        }
    }

    /// <summary>Applies the downloaded update and starts the new version.</summary>
    public void RestartToUpdate()
    {
        if (_manager.UpdatePendingRestart is { } pending)
            _manager.ApplyUpdatesAndRestart(pending);
    }
}
