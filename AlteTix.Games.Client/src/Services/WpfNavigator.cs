using System.Diagnostics;
using System.Windows;
using AlteTix.Games.Client.Core.ViewModels;
using AlteTix.Games.Client.Views;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace AlteTix.Games.Client.Services;

/// <summary>
/// Moves the window between pages and hands addresses and folders to the shell. The services are
/// resolved when needed, because the view models that use this navigator are among them.
/// </summary>
public sealed class WpfNavigator : IClientNavigator
{
    private readonly IServiceProvider _services;
    private NavigationView? _view;

    public WpfNavigator(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>The navigation control pages are shown in; set once by the main window.</summary>
    public void Attach(NavigationView view) => _view = view;

    public void ShowLibrary() => _view?.Navigate(typeof(LibraryPage), null);

    /// <summary>
    /// The page does not load by itself, so the view model is told which game to show; the page
    /// keeps its own data context.
    /// </summary>
    public void ShowGameDetails(string slug)
    {
        _view?.Navigate(typeof(GameDetailsPage), null);
        _ = _services.GetRequiredService<GameDetailsViewModel>().LoadAsync(slug);
    }

    public void OpenInBrowser(Uri address) => Shell(address.AbsoluteUri);

    public void OpenFolder(string folder) => Shell(folder);

    public Task<bool> ConfirmAsync(string title, string message, string confirmText)
    {
        var answer = System.Windows.MessageBox.Show(
            $"{message}\n\nChoose OK to {confirmText.ToLowerInvariant()}.", title, MessageBoxButton.OKCancel, MessageBoxImage.Question);
        return Task.FromResult(answer == MessageBoxResult.OK);
    }

    private static void Shell(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
}
