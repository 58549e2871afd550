/*
 * Hosts the downloads view, binding its XAML to the singleton view model the host injects.
 */
using AlteTix.Games.Client.Core.ViewModels;

namespace AlteTix.Games.Client.Views;

public partial class DownloadsPage
{
    public DownloadsPage(DownloadsViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
