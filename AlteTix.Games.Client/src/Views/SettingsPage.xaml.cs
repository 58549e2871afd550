/*
 * Hosts the settings view and refreshes the view model's values whenever the page is loaded.
 */
using AlteTix.Games.Client.ViewModels;

namespace AlteTix.Games.Client.Views;

public partial class SettingsPage
{
    public SettingsPage(SettingsViewModel viewModel)
    {
        // This is set before InitializeComponent, so the XAML bindings resolve against the view
        // model from the start.
        DataContext = viewModel;
        InitializeComponent();

        Loaded += async (_, _) => await viewModel.RefreshAsync();
    }
}
