namespace AlteTix.Games.Client.Core.Installs;

/// <summary>Everything needed to begin an install.</summary>
public sealed record InstallRequest(int GameId, string Slug, string Title, string LibraryFolder, InstallMode Mode);
