/*
 * Defines immutable records for a game's catalog details, an entry in a user's library, and a
 * request that names a game to add by its id.
 */
namespace AlteTix.Games.Contracts;

public sealed record GameDetails(
    int Id,
    string Slug,
    string Title,
    string? ShortDescription,
    string? Description,
    string? CoverUrl,
    IReadOnlyList<string> ScreenshotUrls,
    IReadOnlyList<string> Tags,
    string DeveloperName,
    DateTime? PublishedUtc,
    string? CurrentVersion = null,
    long? CurrentSizeBytes = null);

/// <summary>
/// The optional trailing fields default to null, so callers can pass only the leading ones.
/// </summary>
public sealed record LibraryItem(
    int GameId,
    string Slug,
    string Title,
    string? CoverUrl,
    DateTime AddedUtc,
    long PlaytimeSeconds,
    DateTime? LastPlayedUtc,
    string? CurrentVersion = null,
    long? CurrentSizeBytes = null,
    string? DeveloperName = null,
    string? ShortDescription = null,
    int? CurrentReleaseId = null);

public sealed record AddToLibraryRequest(int GameId);
