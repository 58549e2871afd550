using System.Collections.ObjectModel;

using AlteTix.Games.Client.Core.Installs;

using CommunityToolkit.Mvvm.Input;

namespace AlteTix.Games.Client.Core.ViewModels;

/// <summary>
///     The Downloads page: the queue and its live per-game state. The jobs live in <see cref="InstallManager"/> and
///     outlive navigation — entering this page again shows what the background has been doing. Pause/resume/cancel/retry
///     go back to the manager.
/// </summary>
public sealed partial class DownloadsViewModel
{
    private readonly InstallManager installs;
    private readonly IClientNavigator navigator;

    public DownloadsViewModel( InstallManager installs, IClientNavigator navigator )
    {
        this.installs = installs;
        this.navigator = navigator;
    }

    /// <summary>
    ///     The queue itself, as the install manager holds it.
    /// </summary>
    public ObservableCollection<GameInstallInfo> Downloads => this.installs.Downloads;

    /// <summary>
    /// Commands take the row as a parameter; a null parameter is ignored rather than passed to the
    /// manager.
    /// </summary>
    [RelayCommand]
    private void Pause( GameInstallInfo? game ) => Do( game, this.installs.Pause );

    [RelayCommand]
    private void Resume( GameInstallInfo? game ) => Do( game, this.installs.Resume );

    [RelayCommand]
    private void Cancel( GameInstallInfo? game ) => Do( game, this.installs.Cancel );

    /// <summary>
    /// Retry starts the job again through Install rather than through Resume.
    /// </summary>
    [RelayCommand]
    private void Retry( GameInstallInfo? game ) => Do( game, this.installs.Install );

    [RelayCommand]
    private void Open( GameInstallInfo? game )
    {
        if( game is not null )
            this.navigator.ShowGameDetails( game.Slug );
    }

    /// <summary>
    /// The shared null guard, so every command is a no-op when the binding supplies no game.
    /// </summary>
    private static void Do( GameInstallInfo? game, Action<GameInstallInfo> action )
    {
        if( game is not null )
            action( game );
    }
}
