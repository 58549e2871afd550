/*
 * Response records for starting and ending a game session, with durations counted in seconds.
 */
namespace AlteTix.Games.Contracts;

public sealed record LaunchResponse(string SessionId, string LaunchToken, DateTime ExpiresUtc, int ReleaseId);
public sealed record EndSessionResponse(long SessionSeconds, long TotalPlaytimeSeconds);
