/*
 * Holds how an install ended; failures carry only an error message.
 */
namespace AlteTix.Games.Client.Core.Installs;

/// <summary>How an install ended.</summary>
public sealed record InstallResult(
    bool Succeeded, string? Error, InstalledGame? Installed, long BytesDownloaded, int FilesWritten)
{
    /// <summary>
    /// Reports no installed game, zero bytes and zero files.
    /// </summary>
    public static InstallResult Failed(string error) => new(false, error, null, 0, 0);
}
