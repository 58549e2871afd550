using AlteTix.Games.Contracts;

namespace AlteTix.Games.Client.Core.Installs;

/// <param name="FilesToWrite">Every file the install folder must end up with.</param>
/// <param name="FilesToDelete">Paths (relative) to remove — present locally, absent now.</param>
/// <param name="BlobsToDownload">Files whose bytes must be fetched and verified.</param>
/// <param name="UnchangedFiles">Count of files already byte-correct.</param>
public sealed record InstallPlan(
    IReadOnlyList<ManifestFile> FilesToWrite,
    IReadOnlyList<string> FilesToDelete,
    IReadOnlyList<ManifestFile> BlobsToDownload,
    int UnchangedFiles)
{
    /// <summary>
    /// Bytes to fetch. Deduplicated blobs count once.
    /// </summary>
    public long BytesToDownload => BlobsToDownload.Sum(b => b.Size);

    /// <summary>
    /// Counts writes and deletes only, so a plan whose downloads are all deduplicated still reports
    /// work while FilesToWrite is non-empty.
    /// </summary>
    public bool NothingToDo => FilesToWrite.Count == 0 && FilesToDelete.Count == 0;
}

public static class InstallPlanner
{
    /// <summary>
    /// Builds the smallest change that makes <paramref name="actualHashes"/> match
    /// <paramref name="manifest"/>.
    /// </summary>
    public static InstallPlan Plan(
        ReleaseManifest manifest,
        InstalledGame? current,
        IReadOnlyDictionary<string, string>? actualHashes = null)
    {
        // Paths compare case-insensitively, so "Data/A.pak" and "data/a.pak" are one entry;
        // ToDictionary throws if the recorded list holds such a pair twice.
        Dictionary<string, string> recorded = current?.Files
            .ToDictionary(f => f.Path, f => f.Sha256, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Without fresh disk hashes the recorded state stands in, so edits made outside the client
        // go unseen and are not repaired.
        IReadOnlyDictionary<string, string> onDisk = actualHashes ?? recorded;

        // Write when there is nothing on disk yet, or it is not what we expect.
        var toWrite = manifest.Files
            .Where(f => !onDisk.TryGetValue(f.Path, out string? h)
                     || !string.Equals(h, f.Sha256, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Remove only what this client installed itself. Never sweep — the user
        // may keep their own files inside the folder we were handed.
        var newPaths = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Deletions come from the record, never from actualHashes, so a file seen on disk but
        // never recorded is left alone.
        var toDelete = recorded.Keys
            .Where(path => !newPaths.Contains(path))
            .ToList();

        // One fetch per distinct content, even when several files share a blob.
        var blobs = toWrite
            .GroupBy(f => f.Sha256)
            .Select(g => g.First())
            .ToList();

        // Unchanged is manifest minus writes, e.g. 10 files with 3 to write gives 7.
        return new InstallPlan(toWrite, toDelete, blobs, manifest.Files.Count - toWrite.Count);
    }
}
