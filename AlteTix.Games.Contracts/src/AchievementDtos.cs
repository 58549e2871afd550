namespace AlteTix.Games.Contracts;

/// <summary>Player-facing achievement state.</summary>
public sealed record AchievementView(
    string ApiName,
    string DisplayName,
    string Description,
    string? IconUrl,
    bool Hidden,
    bool Unlocked,
    DateTime? UnlockedUtc,
    int Progress,
    int? ProgressMax,
    double RarityPercent);

/// <summary>Notice about an unlocked achievement.</summary>
public sealed record AchievementUnlockedNotice(
    int GameId,
    string GameTitle,
    string ApiName,
    string DisplayName,
    string Description,
    string? IconUrl,
    DateTime UnlockedUtc);
