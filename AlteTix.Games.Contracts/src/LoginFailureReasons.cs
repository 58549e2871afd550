namespace AlteTix.Games.Contracts;

/// <summary>
/// Why a login at <see cref="ApiRoutes.Login"/> was refused. Stable strings, because the desktop hub
/// branches on them rather than scraping message text.
/// </summary>
public static class LoginFailureReasons
{
    /// <summary>Bad credentials, or an account that doesn't exist. Deliberately vague.</summary>
    public const string Failed = "Failed";

    /// <summary>The account is temporarily locked out after repeated failures.</summary>
    public const string LockedOut = "LockedOut";

    /// <summary>The account exists but isn't allowed to sign in (e.g. email not confirmed).</summary>
    public const string NotAllowed = "NotAllowed";

    /// <summary>The account has two-factor authentication enabled.</summary>
    public const string RequiresTwoFactor = "RequiresTwoFactor";
}
