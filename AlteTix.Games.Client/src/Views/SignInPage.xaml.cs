using System.Windows;
using System.Windows.Controls;
using AlteTix.Games.Client.ViewModels;

namespace AlteTix.Games.Client.Views;

public partial class SignInPage : Page
{
    private readonly SignInViewModel _viewModel;

    public SignInPage(SignInViewModel viewModel)
    {
        // The data context is set before InitializeComponent so bindings resolve against the view
        // model from the start.
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        // Focus waits for Loaded because the box cannot take focus before the page is in the
        // visual tree. The page is shown again after each sign-out, so it starts with an empty
        // password then.
        Loaded += (_, _) =>
        {
            PasswordBox.Clear();
            EmailBox.Focus();
        };
    }

    // A PasswordBox cannot be bound, so its text reaches the view model here.
    private void OnPasswordChanged(object sender, RoutedEventArgs e) => _viewModel.Password = PasswordBox.Password;
}
