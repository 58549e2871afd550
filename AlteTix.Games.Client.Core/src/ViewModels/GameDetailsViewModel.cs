/*
 * Drives the game page: LoadAsync resets all state for a slug, fetches the game details and
 * attaches its install record, then fills in the cover, the achievements and the screenshots one
 * after another. After every await the code checks that _slug still equals the slug the call
 * started with. If the user opens another game mid-load, the older call stops writing. Install
 * commands forward to the InstallManager for the current Install and show any returned message in
 * ActionMessage, while navigation goes through the navigator. The derived text properties are
 * recomputed from Game, whose change notification also raises theirs.
 */
using System.Collections.ObjectModel;
using AlteTix.Games.Client.Core.Installs;
using AlteTix.Games.Contracts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AlteTix.Games.Client.Core.ViewModels;

/// <summary>View model of the game page.</summary>
public sealed partial class GameDetailsViewModel : ObservableObject
{
    private readonly PlatformApiClient api;
    private readonly ImageCache          images;
    private readonly IClientNavigator    navigator;
    private readonly InstallManager      installs;

    /// <summary>
    /// Slug of the most recently requested game. LoadAsync sets it first, and each call compares it
    /// against its own slug after every await to detect a newer load. It stays null until the first
    /// load, which makes Retry do nothing.
    /// </summary>
    private string? _slug;

    public GameDetailsViewModel(PlatformApiClient api, ImageCache images, IClientNavigator navigator, InstallManager installs)
    {
        this.api       = api;
        this.images    = images;
        this.navigator = navigator;
        this.installs  = installs;
    }

    // ---- Observable state -----------------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(Developer), nameof(ShortDescription), nameof(Description), nameof(VersionText), nameof(SizeText), nameof(Tags), nameof(HasGame))]
    public partial GameDetails? Game { get; set; }

    [ObservableProperty]
    public partial GameInstallInfo? Install { get; set; }

    [ObservableProperty] public partial bool IsLoading { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorMessage { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasActionMessage))]
    public partial string? ActionMessage { get; set; }

    [ObservableProperty] public partial string? CoverPath { get; set; }

    public ObservableCollection<string> ScreenshotPaths { get; } = new();

    // ---- Derived ---------------------------------------------------------

    public bool HasGame         => Game is not null;
    public bool HasError        => ErrorMessage is not null;
    public bool HasActionMessage => ActionMessage is not null;
    public string Title         => Game?.Title ?? string.Empty;
    public string Developer     => Game is not null ? "by " + Game.DeveloperName : string.Empty;
    public string ShortDescription => Game?.ShortDescription ?? string.Empty;
    public string Description   => Game?.Description ?? string.Empty;
    /// <summary>
    /// A game with no CurrentVersion shows "Not released yet"; in that case LoadAsync also marks a
    /// not-installed game as NotReleased.
    /// </summary>
    public string VersionText   => Game?.CurrentVersion ?? "Not released yet";
    /// <summary>
    /// The pattern only matches when both Game and CurrentSizeBytes are non-null, so a missing game
    /// or an unknown size shows a dash.
    /// </summary>
    public string SizeText      => Game?.CurrentSizeBytes is long size ? ByteFormat.Format(size) : "–";
    public IReadOnlyList<string> Tags => Game?.Tags ?? Array.Empty<string>();

    /// <summary>Achievements of the current game.</summary>
    public ObservableCollection<AchievementItem> Achievements { get; } = new();

    [ObservableProperty]
    public partial string AchievementsNote { get; set; } = string.Empty;

    /// <summary>Refreshes the list when one of the user's achievements is unlocked.</summary>
    public async Task OnAchievementUnlockedAsync(int gameId)
    {
        // A null Game compares unequal to any id, so an unlock arriving while nothing is loaded
        // triggers no reload.
        if (Game?.Id == gameId)
        {
            await LoadAchievementsAsync(Game.Id, Game.Slug);
        }
    }

    /// <summary>
    /// Fetches achievements and replaces the Achievements list; it runs during LoadAsync and again
    /// on each unlock for the shown game. A result for a game the user has left is dropped, and a
    /// network failure or timeout only sets the note while that game is still shown.
    /// </summary>
    private async Task LoadAchievementsAsync(int gameId, string slug)
    {
        IReadOnlyList<AchievementView> views;
        try
        {
            views = await api.GetAchievementsAsync(gameId);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            if (_slug == slug)
            {
                AchievementsNote = "Achievements could not be loaded.";
            }
            return;
        }

        // The user may have changed game in the meantime.
        if (_slug != slug)
        {
            return;
        }

        // Cleared only after the stale check, so a refresh keeps the old entries until new data
        // has arrived.
        Achievements.Clear();
        // Unlocked entries come first, because descending order puts true before false. Within
        // each group, entries whose IsLockedHidden is false precede those where it is true.
        var items = views
            .Select(a => new AchievementItem(a))
            .OrderByDescending(a => a.Unlocked)
            .ThenBy(a => a.IsLockedHidden)
            .ToList();
        foreach (var item in items)
        {
            Achievements.Add(item);
        }

        // For example, 10 achievements with 3 unlocked gives "You have unlocked 3 of 10.".
        AchievementsNote = views.Count == 0
            ? "This game has no achievements."
            : $"You have unlocked {views.Count(a => a.Unlocked)} of {views.Count}.";

        // The icons are loaded one by one, cached.
        foreach (var item in items.Where(i => i.View.IconUrl is not null))
        {
            // Icons are assigned to items already in the list, so the whole list is filled before
            // any icon is fetched.
            item.IconPath = await images.GetAsync(item.View.IconUrl!);
        }
    }

    // ---- Loading ----------------------------------------------------------

    public async Task LoadAsync(string slug)
    {
        // Set before any await so that an earlier LoadAsync still running sees a different slug
        // and abandons its remaining updates.
        _slug       = slug;
        Game        = null;
        Install     = null;
        CoverPath   = null;
        ActionMessage = null;
        ScreenshotPaths.Clear();
        Achievements.Clear();
        AchievementsNote = string.Empty;
        ErrorMessage = null;
        IsLoading   = true;

        try
        {
            var details = await api.GetGameAsync(slug);
            // Checked before anything is assigned, so an older request that finishes last never
            // overwrites the game opened since.
            if (_slug != slug)
            {
                return;
            }

            Game = details;
            // A null result means the game was not found; it is reported as unavailable, and the
            // finally block still clears IsLoading.
            if (Game is null)
            {
                ErrorMessage = "This game is no longer available.";
                return;
            }

            // The install record is looked up by id. When nothing is installed and CurrentVersion
            // is null, its status is overridden to NotReleased.
            Install = installs.Get(Game.Id, Game.Slug, Game.Title);
            if (Install.Status == GameInstallStatus.NotInstalled && Game.CurrentVersion is null)
            {
                Install.Status = GameInstallStatus.NotReleased;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            if (_slug == slug)
            {
                ErrorMessage = "The game could not be loaded. Check your connection and try again.";
            }
        }
        finally
        {
            // Only the newest load clears IsLoading; otherwise a stale call finishing late would
            // end the loading state of the load in progress.
            if (_slug == slug)
            {
                IsLoading = false;
            }
        }

        // Game is still null after the not-found path or a network failure. In either case the
        // images and achievements are skipped.
        if (Game is null || _slug != slug)
        {
            return; // the user may have navigated to another game
        }

        // Game is kept here, because a load opened meanwhile clears it or replaces it.
        var game = Game;
        var cover = await images.GetAsync(game.CoverUrl);
        if (_slug != slug)
        {
            return;
        }

        CoverPath = cover;
        // Achievements load before the screenshots, so the screenshot downloads wait for the
        // achievement request and its icons.
        await LoadAchievementsAsync(game.Id, slug);
        foreach (var url in game.ScreenshotUrls)
        {
            var path = await images.GetAsync(url);
            // Screenshots for which the cache returns null are skipped, and each path is added
            // only while this game is still shown.
            if (path is not null && _slug == slug)
            {
                ScreenshotPaths.Add(path);
            }
        }
    }

    // ---- Actions ------------------------------------------------------------

    [RelayCommand] private void InstallGame() => Run(installs.Install);
    [RelayCommand] private void Pause() => Run(installs.Pause);
    [RelayCommand] private void Resume() => Run(installs.Resume);
    [RelayCommand] private void Cancel() => Run(installs.Cancel);
    [RelayCommand] private void Repair() => Run(installs.Repair);

    [RelayCommand]
    private async Task PlayAsync()
    {
        if (Install is not null)
        {
            ActionMessage = await installs.PlayAsync(Install);
        }
    }

    [RelayCommand]
    private async Task UninstallAsync()
    {
        // Nothing happens without an Install or when the user declines the confirmation.
        if (Install is null
            || !await navigator.ConfirmAsync(
                "Uninstall game",
                $"Remove {Title} from this PC? Its files are deleted; you can install it again at any time.",
                "Uninstall"))
        {
            return;
        }

        ActionMessage = installs.Uninstall(Install);
    }

    [RelayCommand] private void OpenFolder()
    {
        if (Install?.InstallFolder is { } folder)
        {
            navigator.OpenFolder(folder);
        }
    }

    [RelayCommand] private void Back() => navigator.ShowLibrary();

    [RelayCommand]
    private void OpenStorePage()
    {
        if (Game is not null)
        {
            // The store address is built from the game's slug by the API client's WebPage helper.
            navigator.OpenInBrowser(api.WebPage("games/" + Game.Slug));
        }
    }

    [RelayCommand]
    private async Task RetryAsync()
    {
        // Reloads the last requested slug.
        if (_slug is not null)
        {
            await LoadAsync(_slug);
        }
    }

    private void Run(Action<GameInstallInfo> action)
    {
        ActionMessage = null;
        if (Install is not null)
        {
            action(Install);
        }
    }
}
