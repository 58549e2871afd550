namespace AlteTix.Games.Client.Core.Auth;

/// <summary>
/// A token store that keeps the refresh token only in memory.
///
/// <para>
/// Fine for development and tests: nothing touches disk, and a restart forgets the session.
/// </para>
/// </summary>
public sealed class InMemoryTokenStore : ITokenStore
{
    /// <summary>The refresh token currently held, for tests that need to inspect it.</summary>
    public string? RefreshToken { get; private set; }

    /// <inheritdoc />
    public Task<string?> LoadRefreshTokenAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(RefreshToken);

    /// <inheritdoc />
    public Task SaveRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        // The token is replaced without any synchronisation. AuthSession only calls this while
        // holding its refresh lock, or during sign-in.
        RefreshToken = refreshToken;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        // Clearing an empty store is allowed and leaves RefreshToken null, as the interface
        // requires.
        RefreshToken = null;
        return Task.CompletedTask;
    }
}
