using System.Collections.ObjectModel;
using AlteTix.Games.Client.Core.Installs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AlteTix.Games.Client.Core.ViewModels;

// The signed-in user's library, personal to that account. Local files never decide ownership, only
// which copy to use. Every row joins the server record (title, cover, version) to what this machine
// already has, taken from the shared install manager in one pass so the two can never disagree.
// Covers are fetched afterwards, so a game without one still appears, just plain.
public sealed partial class LibraryViewModel : ObservableObject
{
    private PlatformApiClient api;
    private ImageCache images;
    private IClientNavigator navigator;
    private InstallManager installs;
    private List<LibraryGameItem> _all = new();

    public LibraryViewModel(PlatformApiClient api, ImageCache images, IClientNavigator navigator,
        InstallManager installs)
    {
        this.api = api;
        this.images = images;
        this.navigator = navigator;
        this.installs = installs;
    }

    public ObservableCollection<LibraryGameItem> Games { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmpty), nameof(ShowNoMatches))]
    public partial bool IsLoading { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError), nameof(ShowEmpty))]
    public partial string? ErrorMessage { get; set; }

    [ObservableProperty] public partial string SearchText { get; set; } = string.Empty;

    public bool HasError => ErrorMessage is not null;
    /// <summary>
    /// Empty means the account owns nothing, so a failed load, which leaves the list as it was, is
    /// shown as an error instead of an empty library.
    /// </summary>
    public bool ShowEmpty => !IsLoading && !HasError && _all.Count == 0;
    /// <summary>
    /// Separates "nothing matches the search" from "nothing owned": it needs at least one owned
    /// game and no visible rows.
    /// </summary>
    public bool ShowNoMatches => !IsLoading && _all.Count > 0 && Games.Count == 0;
    public string CountText => _all.Count == 1 ? "1 game" : $"{_all.Count} games";

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var library = await api.GetLibraryAsync();
            // Reconcile once, before the rows are built, so every row sees the same install state.
            installs.RefreshFromLibrary(library);
            // Rows are rebuilt from scratch on every load, so any cover already fetched for an old
            // row is dropped and fetched again below.
            _all = library.Select(i => new LibraryGameItem(i, installs.Get(i.GameId, i.Slug, i.Title))).ToList();
            ApplyFilter();
            OnPropertyChanged(nameof(CountText));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ErrorMessage = "Your library could not be loaded. Check your connection and try again.";
        }
        finally
        {
            // ShowEmpty and ShowNoMatches also depend on _all and Games, which the generated
            // notifications do not cover, so they are raised again here.
            IsLoading = false;
            OnPropertyChanged(nameof(ShowEmpty));
            OnPropertyChanged(nameof(ShowNoMatches));
        }

        // Covers resolve one at a time through the cache; a miss shows nothing rather than a broken image.
        foreach (var game in _all.Where(g => g.CoverPath is null))
        {
            // Setting CoverPath on a row already in Games updates that row in place, without
            // rebuilding the filtered list.
            game.CoverPath = await images.GetAsync(game.Item.CoverUrl);
        }
    }

    [RelayCommand]
    private void OpenGame(LibraryGameItem? game)
    {
        if (game is not null) navigator.ShowGameDetails(game.Slug);
    }

    [RelayCommand]
    private void OpenStore() => navigator.OpenInBrowser(api.WebPage("store"));

    private void ApplyFilter()
    {
        // Games is rebuilt rather than diffed, so a view bound to it sees a reset followed by one
        // add per match.
        Games.Clear();
        foreach (var g in _all.Where(g => g.Matches(SearchText))) Games.Add(g);
        OnPropertyChanged(nameof(ShowNoMatches));
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();
}
