namespace AlteTix.Games.Client.Core.Auth;

/// <summary>How a login attempt ended.</summary>
public enum SignInStatus
{
    /// <summary>The user is signed in.</summary>
    Succeeded,

    /// <summary>The email, password or code was wrong.</summary>
    WrongCredentials,

    /// <summary>The account is locked.</summary>
    LockedOut,

    /// <summary>The email address has not been confirmed yet.</summary>
    EmailNotConfirmed,

    /// <summary>A two-factor code is needed to finish signing in.</summary>
    TwoFactorRequired,

    /// <summary>The server could not be reached or gave an unexpected answer.</summary>
    ServerUnavailable,
}
