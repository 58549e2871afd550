/*
 * Hosts the library view, bound to its injected view model, and loads the library each time the
 * page is loaded.
 */
using AlteTix.Games.Client.Core.ViewModels;

namespace AlteTix.Games.Client.Views;

public partial class LibraryPage
{
    public LibraryPage(LibraryViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        // Loading waits until the page is in the visual tree rather than running in the
        // constructor.
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }
}
