/*
 * Hosts the friends view, bound to its injected view model, and fetches friend data once the page
 * loads.
 */
using AlteTix.Games.Client.Core.ViewModels;

namespace AlteTix.Games.Client.Views;

public partial class FriendsPage
{
    public FriendsPage(FriendsViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        // WPF can raise Loaded again when the page re-enters the visual tree, so the data may
        // reload on each visit.
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }
}
