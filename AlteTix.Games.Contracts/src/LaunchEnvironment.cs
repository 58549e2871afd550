namespace AlteTix.Games.Contracts;

/// <summary>
/// The environment variables a hub passes to a launched game. The hub already holds
/// an access token, so it exchanges one for a fresh, game-scoped token instead of
/// forwarding its own — a game gets only what it needs, and cannot call back as the user.
/// </summary>
public static class LaunchEnvironment
{
    /// <summary>The server URL the game should talk to.</summary>
    public const string ApiUrl = "ALTETIX_API_URL";

    /// <summary>A single-use token that represents the user for this game only.</summary>
    public const string LaunchToken = "ALTETIX_LAUNCH_TOKEN";

    /// <summary>The catalogue id of the launched game.</summary>
    public const string GameId = "ALTETIX_GAME_ID";
}
