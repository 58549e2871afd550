/*
 * Holds the window chrome's signed-in state and display name, copied from the auth session, and
 * exposes the update service for the restart command.
 */
using AlteTix.Games.Client.Core.Auth;
using AlteTix.Games.Client.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AlteTix.Games.Client.ViewModels;

// Drives the window chrome: the account chip / Sign-in entry.
public sealed partial class ShellViewModel : ObservableObject
{
    private readonly AuthSession _session;

    public ShellViewModel(AuthSession session, UpdateService updates)
    {
        _session = session;
        Updates = updates;
        // Called once so the chrome is correct before the first view binds to it.
        Update();
    }

    public UpdateService Updates { get; }

    [ObservableProperty] public partial bool IsSignedIn { get; set; }

    [ObservableProperty] public partial string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Reads the session only when called, so it must be called again after a sign-in or sign-out
    /// for the chrome to follow.
    /// </summary>
    public void Update()
    {
        IsSignedIn = _session.IsSignedIn;
        // Blank when no user is present rather than null, so bindings always get a string.
        DisplayName = _session.CurrentUser?.DisplayName ?? string.Empty;
    }

    [RelayCommand]
    private void RestartToUpdate() => Updates.RestartToUpdate();
}
