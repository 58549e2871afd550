namespace AlteTix.Games.Client.Core.Auth;

/// <summary>
/// Where the launcher keeps the <b>refresh token</b>, and nothing else.
///
/// <para>
/// Only the refresh token is supposed to live in this store. The access token is minted,
/// used and forgotten inside <see cref="AuthSession"/>; it never reaches this interface,
/// and so can never be written to disk by accident.
/// </para>
///
/// <para>
/// Implementations decide how strongly the value is protected, but all of them report
/// failure the same way: there is nothing to load, and signing in again is the remedy.
/// </para>
/// </summary>
public interface ITokenStore
{
    /// <summary>Returns the saved refresh token, or <see langword="null"/> when none is stored.</summary>
    Task<string?> LoadRefreshTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>Stores <paramref name="refreshToken"/>, replacing any previous value.</summary>
    Task SaveRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default);

    /// <summary>Forgets the stored refresh token. Does not fail when nothing is stored.</summary>
    Task ClearAsync(CancellationToken cancellationToken = default);
}
