/*
 * Hosts the game details view bound to the injected view model; the page itself starts no loading.
 */
using AlteTix.Games.Client.Core.ViewModels;

namespace AlteTix.Games.Client.Views;

public partial class GameDetailsPage
{
    public GameDetailsPage(GameDetailsViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
