using AlteTix.Games.Contracts;

namespace AlteTix.Games.Client.Core.Installs;

/// <summary>The result of closing a launched game.</summary>
public sealed record GameExitedEventArgs(int GameId, EndSessionResponse? Playtime);
