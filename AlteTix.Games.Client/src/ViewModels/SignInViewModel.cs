using AlteTix.Games.Client.Core.Auth;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AlteTix.Games.Client.ViewModels;

/// <summary>
/// The sign-in form. On success AuthSession raises Changed, and the main window moves on by itself.
/// </summary>
public sealed partial class SignInViewModel : ObservableObject
{
    private readonly AuthSession _session;

    public SignInViewModel(AuthSession session)
    {
        _session = session;
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    public partial string Email { get; set; } = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    public partial string Password { get; set; } = string.Empty;

    [ObservableProperty] public partial string TwoFactorCode { get; set; } = string.Empty;

    /// <summary>Shows the code field once the server has asked for it.</summary>
    [ObservableProperty] public partial bool IsTwoFactorRequired { get; set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty] public partial string? Message { get; set; }

    private bool CanSignIn => !IsBusy && !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrEmpty(Password);

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync()
    {
        IsBusy = true;
        try
        {
            var result = await _session.SignInAsync(Email.Trim(), Password, IsTwoFactorRequired ? TwoFactorCode.Trim() : null);
            Message = result.Message;
            IsTwoFactorRequired |= result.Status == SignInStatus.TwoFactorRequired;
            if (result.Succeeded)
            {
                // The form outlives the sign-in, so nothing of it is kept for the next player.
                Password = string.Empty;
                TwoFactorCode = string.Empty;
                IsTwoFactorRequired = false;
                Message = null;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }
}
