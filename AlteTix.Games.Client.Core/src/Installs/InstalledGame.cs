using AlteTix.Games.Contracts;

namespace AlteTix.Games.Client.Core.Installs;

/// <param name="LaunchPath">Path relative to <paramref name="InstallFolder"/>. Forward slashes.</param>
/// <param name="Files">
/// Everything this release put on disk, so an update can remove what the new
/// release dropped without ever touching files the player added themselves.
/// </param>
public sealed record InstalledGame(
    int GameId,
    string Slug,
    string Title,
    int ReleaseId,
    string Version,
    string LaunchPath,
    string InstallFolder,
    DateTime InstalledUtc,
    IReadOnlyList<ManifestFile> Files)
{
    /// <summary>
    /// Sums every listed file, so content shared by several paths counts once per path, unlike
    /// BytesToDownload.
    /// </summary>
    public long TotalBytes => Files.Sum(f => f.Size);

    /// <summary>
    /// LaunchPath is stored with forward slashes; they are converted here so the combined path
    /// suits the running platform.
    /// </summary>
    public string LaunchExecutable =>
        Path.Combine(InstallFolder, LaunchPath.Replace('/', Path.DirectorySeparatorChar));
}
