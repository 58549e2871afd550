namespace AlteTix.Games.Contracts;

/// <summary>Routes, headers and payload shapes of the alteTix Games SDK API (<c>/api/v1/sdk/*</c>).</summary>
public static class SdkRoutes
{
    /// <summary>Header carrying the per-launch token.</summary>
    public const string LaunchTokenHeader = "X-AlteTix-Launch-Token";

    /// <summary>Header naming the calling game.</summary>
    public const string GameIdHeader = "X-AlteTix-Game-Id";

    /// <summary>
    /// Catalog endpoint; the other routes extend this path with an escaped achievement name.
    /// </summary>
    public const string Achievements = "/api/v1/sdk/achievements";

    /// <summary>
    /// The name is passed through Uri.EscapeDataString, so a '/' or space in it stays inside one
    /// path segment instead of splitting the route.
    /// </summary>
    public static string Unlock(string apiName) => $"/api/v1/sdk/achievements/{Uri.EscapeDataString(apiName)}/unlock";

    public static string Progress(string apiName) => $"/api/v1/sdk/achievements/{Uri.EscapeDataString(apiName)}/progress";
}

/// <summary>Response of <c>GET /sdk/achievements</c>: the full catalog with the current player's state.</summary>
public sealed record SdkAchievementsResponse(
    string PlayerId,
    int GameId,
    IReadOnlyList<SdkAchievement> Achievements);

/// <summary>
/// One catalog entry; ProgressMax is null when the achievement has no progress bar.
/// </summary>
public sealed record SdkAchievement(
    string ApiName,
    string DisplayName,
    string Description,
    bool Hidden,
    bool Unlocked,
    int Progress,
    int? ProgressMax);

/// <summary>Body of <c>PUT /sdk/achievements/{apiName}/progress</c>.</summary>
public sealed record SdkProgressRequest(int Value);
