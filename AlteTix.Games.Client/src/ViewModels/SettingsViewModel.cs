/*
 * Backs the settings page by copying stored settings, the startup registration state and the
 * signed-in account into bindable properties, then asking the server for its health. Edits to
 * those properties reach the generated change handlers, and each handler funnels a one-field
 * change into Save. Save reloads the stored settings, applies the change, writes them back and has
 * the install manager re-apply them. The _loading flag mutes those writes while RefreshAsync fills
 * the properties. Library folder changes pass validation before anything is stored.
 */
using System.IO;
using AlteTix.Games.Client.Core;
using AlteTix.Games.Client.Core.Auth;
using AlteTix.Games.Client.Core.Installs;
using AlteTix.Games.Client.Core.Settings;
using AlteTix.Games.Client.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Options;
using Microsoft.Win32;

namespace AlteTix.Games.Client.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly IOptions<ClientOptions> _options;
    private readonly AuthSession _session;
    private readonly PlatformApiClient _api;
    private readonly SettingsStore _store;
    private readonly StartupRegistration _startup;
    private readonly InstallManager _installs;
    /// <summary>
    /// True only while RefreshAsync copies stored values into properties, so the change handlers it
    /// triggers do not write those values straight back.
    /// </summary>
    private bool _loading;

    public SettingsViewModel(UpdateService updates, IOptions<ClientOptions> options, AuthSession session, PlatformApiClient api, SettingsStore store, StartupRegistration startup, InstallManager installs)
    {
        Updates = updates;
        _options = options;
        _session = session;
        _api = api;
        _store = store;
        _startup = startup;
        _installs = installs;
    }

    public UpdateService Updates { get; }

    public string ServerUrl => _options.Value.ServerUrl;

    public string DataFolder => ClientPaths.DataFolder;

    [ObservableProperty] public partial string Account { get; set; } = string.Empty;

    [ObservableProperty] public partial string ServerStatus { get; set; } = "Checking…";

    [ObservableProperty] public partial string LibraryFolder { get; set; } = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLibraryFolderError))]
    public partial string? LibraryFolderError { get; set; }

    public bool HasLibraryFolderError => LibraryFolderError is not null;

    [ObservableProperty] public partial double MaxDownloadMbps { get; set; }

    [ObservableProperty] public partial bool StartWithWindows { get; set; }

    [ObservableProperty] public partial bool CloseToTray { get; set; }

    [ObservableProperty] public partial bool AutoUpdateGames { get; set; }

    public async Task RefreshAsync()
    {
        // Without this flag, every assignment below would fire its change handler, rewrite the
        // store and, for StartWithWindows, touch the startup registration.
        _loading = true;
        var settings = _store.Load();
        LibraryFolder = settings.LibraryFolder;
        LibraryFolderError = null;
        MaxDownloadMbps = settings.MaxDownloadMbps;
        CloseToTray = settings.CloseToTray;
        AutoUpdateGames = settings.AutoUpdateGames;
        StartWithWindows = _startup.IsEnabled;
        var user = _session.CurrentUser;
        Account = user is not null ? $"{user.DisplayName} ({user.Email})" : "Not signed in";
        _loading = false;

        // Reset before the await, so a repeated refresh shows the checking state rather than the
        // previous result.
        ServerStatus = "Checking…";
        var health = await _api.GetHealthAsync();
        // Any health value other than the two named ones is shown by its enum name.
        ServerStatus = health switch
        {
            Contracts.ServerHealth.Healthy => "Online",
            Contracts.ServerHealth.Unhealthy => "Offline – check your internet connection",
            _ => health.ToString(),
        };
    }

    [RelayCommand]
    private void BrowseLibraryFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose where games are installed",
            InitialDirectory = Directory.Exists(LibraryFolder) ? LibraryFolder : null,
        };
        // ShowDialog returns a nullable bool, and only true means the user picked a folder.
        if (dialog.ShowDialog() == true)
        {
            ApplyLibraryFolder(dialog.FolderName);
        }
    }

    [RelayCommand]
    private void ResetLibraryFolder() => ApplyLibraryFolder(ClientPaths.DefaultLibraryFolder);

    public bool ApplyLibraryFolder(string folder)
    {
        // On a validation error the previous LibraryFolder stays in place, nothing is saved, and
        // the error message is exposed for the view.
        LibraryFolderError = LibraryFolderCheck.Validate(folder);
        if (LibraryFolderError is not null)
        {
            return false;
        }

        LibraryFolder = folder;
        Save(s => s with { LibraryFolder = folder });
        return true;
    }

    [RelayCommand]
    private Task CheckForUpdatesAsync() => Updates.CheckAsync();

    [RelayCommand]
    private void RestartToUpdate() => Updates.RestartToUpdate();

    [RelayCommand]
    private Task SignOutAsync() => _session.SignOutAsync();

    partial void OnAutoUpdateGamesChanged(bool value) =>
        Save(s => s with { AutoUpdateGames = value });

    partial void OnMaxDownloadMbpsChanged(double value) =>
        Save(s => s with { MaxDownloadMbps = (int)Math.Clamp(Math.Round(value), 0, 10000) });

    partial void OnStartWithWindowsChanged(bool value)
    {
        // Checked here as well as in Save because SetEnabled runs before Save would get a chance
        // to bail out.
        if (_loading)
        {
            return;
        }

        _startup.SetEnabled(value);
        Save(s => s with { StartWithWindows = value });
    }

    partial void OnCloseToTrayChanged(bool value) =>
        Save(s => s with { CloseToTray = value });

    private void Save(Func<ClientSettings, ClientSettings> change)
    {
        if (_loading)
        {
            return;
        }
        // Reloading before applying the change keeps fields written by other handlers.
        _store.Save(change(_store.Load()));
        _installs.ApplySettings();
    }
}
