namespace AlteTix.Games.Client.Core.ViewModels;

/// <summary>
/// Where the window is &#x2013; a seam for tests.
///
/// <para>
/// View models move between pages and hand work to the operating system through this
/// interface, so they can be exercised without a user interface.
/// </para>
/// </summary>
public interface IClientNavigator
{
    /// <summary>Shows the library.</summary>
    void ShowLibrary();

    /// <summary>Shows the detail page of <paramref name="slug"/>.</summary>
    void ShowGameDetails(string slug);

    /// <summary>
    /// Opens <paramref name="address"/> in the browser the player has set as their default.
    /// </summary>
    void OpenInBrowser(Uri address);

    /// <summary>Opens <paramref name="folder"/> in the OS file manager.</summary>
    void OpenFolder(string folder);

    /// <summary>
    /// Asks the player whether to go ahead with a destructive action, and resolves to what
    /// they chose.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string message, string confirmText);
}
