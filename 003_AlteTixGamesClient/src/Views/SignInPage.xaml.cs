using System.Windows;
using System.Windows.Controls;
using AlteTix.Games.Client.ViewModels;

namespace AlteTix.Games.Client.Views;

public partial class SignInPage : Page
{
    public SignInPage(SignInViewModel viewModel)
        : base()
    {
        // The data context is set before InitializeComponent so bindings resolve against the view
        // model from the start.
        DataContext = viewModel;
        InitializeComponent();
        // Focus waits for Loaded because the box cannot take focus before the page is in the
        // visual tree.
        Loaded += (_, _) => EmailBox.Focus();
    }
}
