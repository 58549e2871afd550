/*
 * Installs, updates, repairs and uninstalls a game against its signed release manifest. RunAsync
 * fetches and verifies the manifest, plans the work with InstallPlanner, downloads the planned
 * blobs into a per-game job folder under the download folder, then calls ApplyAsync. ApplyAsync
 * fills a sibling ".staging" folder before it touches the live folder. A pending flag in
 * InstallStateStore is set just before the live folder changes and cleared once the new state is
 * saved. While that flag stays set, the next run re-hashes the files on disk instead of trusting
 * the saved state.
 */
using AlteTix.Games.Contracts;

namespace AlteTix.Games.Client.Core.Installs;

/// <summary>
/// Brings an installed game in line with the published release: downloads what
/// is new or changed, writes the new files into a staging folder first and
/// only moves them into the live folder once staging is complete.
/// </summary>
public sealed class GameInstaller
{
    private readonly PlatformApiClient _api;
    private readonly BlobDownloader _downloader;
    private readonly ManifestTrust _trust;
    private readonly InstallStateStore _states;
    private readonly IDiskSpace _disk;
    private readonly string _downloadFolder;
    /// <summary>
    /// Takes a game id. It is checked before anything is done and again after downloading, because
    /// a download can take long enough for the game to be started.
    /// </summary>
    private readonly Func<int, bool> _isGameRunning;

    private const int ParallelDownloads = 4;
    /// <summary>
    /// 50 MiB on top of the planned download size. For example, a 1 GiB plan needs 1,126,170,624
    /// free bytes in the library folder.
    /// </summary>
    private const long SpaceMargin = 50L * 1024 * 1024;

    public GameInstaller(
        PlatformApiClient api,
        BlobDownloader downloader,
        ManifestTrust trust,
        InstallStateStore states,
        IDiskSpace disk,
        string downloadFolder,
        Func<int, bool> isGameRunning)
    {
        _api = api;
        _downloader = downloader;
        _trust = trust;
        _states = states;
        _disk = disk;
        _downloadFolder = downloadFolder;
        _isGameRunning = isGameRunning;
    }

    /// <summary>
    /// Installs or updates a game, or repairs one. Calling it again after an
    /// interruption or a failure carries on where it stopped.
    /// </summary>
    public async Task<InstallResult> RunAsync(
        InstallRequest request,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new InstallProgress(InstallPhase.Preparing, 0, 0, 0, 0));

        if (_isGameRunning(request.GameId))
        {
            return InstallResult.Failed("Close the game first, then try again.");
        }

        SignedManifest? signed;
        try
        {
            signed = await _api.GetCurrentManifestAsync(request.GameId, cancellationToken);
        }
        catch (HttpRequestException)
        {
            return InstallResult.Failed(
                "The server could not be reached. Check your connection; the download will continue where it stopped.");
        }

        if (signed is null)
        {
            return InstallResult.Failed("This game has no version available to install right now.");
        }

        var (manifest, error) = _trust.Verify(signed, request.GameId);
        if (manifest is null)
        {
            return InstallResult.Failed(error!);
        }

        // A saved install keeps its recorded folder. A new install goes under the library folder,
        // in a folder named from the cleaned slug.
        var current = _states.Load(request.GameId);
        var installFolder = current?.InstallFolder
            ?? Path.Combine(request.LibraryFolder, SafeFolderName(request.Slug));

        // The containment check runs only for a new install, so a recorded folder outside the
        // library is still used.
        if (!IsInside(request.LibraryFolder, installFolder) && current is null)
        {
            return InstallResult.Failed("The install folder is not inside the library folder.");
        }

        IReadOnlyDictionary<string, string>? hashes = null;
        // Repair, or a run left pending by an interrupted ApplyAsync, means the saved file list
        // may not match the disk. The planner is then given real hashes keyed by relative path.
        if (request.Mode == InstallMode.Repair || _states.IsPending(request.GameId))
        {
            hashes = await HashInstalledFilesAsync(installFolder, current, manifest, progress, cancellationToken);
        }

        var plan = InstallPlanner.Plan(manifest, current, hashes);
        // A plan with no files to change still goes on if the release id differs, so the new
        // release gets recorded as installed.
        if (plan.NothingToDo && current?.ReleaseId == manifest.ReleaseId)
        {
            _states.ClearPending(request.GameId);
            return new InstallResult(true, null, current, 0, 0);
        }

        var free = _disk.AvailableBytes(request.LibraryFolder);
        var needed = plan.BytesToDownload + SpaceMargin;
        if (free < needed)
        {
            return InstallResult.Failed(
                $"Not enough free disk space: {ByteFormat.Format(needed)} needed, {ByteFormat.Format(free)} free.");
        }

        var jobFolder = Path.Combine(_downloadFolder, request.GameId.ToString());
        var downloaded = await DownloadAsync(plan, jobFolder, progress, cancellationToken);

        progress?.Report(new InstallProgress(
            InstallPhase.Installing, plan.BytesToDownload, plan.BytesToDownload,
            0, plan.FilesToWrite.Count));

        if (_isGameRunning(request.GameId))
        {
            return InstallResult.Failed("Close the game first. The download is kept and will be installed next time.");
        }

        var installed = await ApplyAsync(
            request, manifest, plan, installFolder, jobFolder, cancellationToken);

        // The job folder is removed only here, after a full apply. Every early return above leaves
        // the downloaded blobs in place.
        TryDeleteFolder(jobFolder);

        return new InstallResult(true, null, installed, downloaded, plan.FilesToWrite.Count);
    }

    /// <summary>
    /// Removes an installed game. A drive root or the library folder itself is
    /// never deleted.
    /// </summary>
    public string? Uninstall(int gameId, string libraryFolder)
    {
        var installed = _states.Load(gameId);
        if (installed is null)
        {
            return "The game is not installed.";
        }

        if (_isGameRunning(gameId))
        {
            return "Close the game first, then try again.";
        }

        // Refuses to delete a drive root such as "C:\" or the library folder itself. The library
        // comparison trims trailing backslashes and ignores case.
        var folder = Path.GetFullPath(installed.InstallFolder);
        if (Path.GetPathRoot(folder) == folder
            || string.Equals(folder.TrimEnd('\\'), Path.GetFullPath(libraryFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            return "The install folder looks wrong, so nothing was deleted.";
        }

        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, recursive: true);
        }

        // The staging and download job folders are removed quietly. The stored state is deleted
        // last, so a failed delete above leaves the game still listed as installed.
        TryDeleteFolder(folder + ".staging");
        TryDeleteFolder(Path.Combine(_downloadFolder, gameId.ToString()));

        _states.Delete(gameId);
        return null;
    }

    private async Task<long> DownloadAsync(
        InstallPlan plan,
        string jobFolder,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Largest blobs start first, so four parallel workers are less likely to end with one big
        // download running on its own.
        var blobs = plan.BlobsToDownload.OrderByDescending(b => b.Size).ToList();
        var total = plan.BytesToDownload;

        var done = 0L;
        var filesDone = 0;

        progress?.Report(new InstallProgress(InstallPhase.Downloading, 0, total, 0, blobs.Count));

        await Parallel.ForEachAsync(
            blobs,
            new ParallelOptions
            {
                MaxDegreeOfParallelism = ParallelDownloads,
                CancellationToken = cancellationToken
            },
            async (blob, ct) =>
            {
                await _downloader.DownloadAsync(
                    blob,
                    Path.Combine(jobFolder, blob.Sha256),
                    bytes =>
                    {
                        // The callback gets byte increments from concurrent workers, so the shared
                        // counters are updated with Interlocked.
                        var now = Interlocked.Add(ref done, bytes);
                        progress?.Report(new InstallProgress(
                            InstallPhase.Downloading, now, total, Volatile.Read(ref filesDone), blobs.Count));
                    },
                    cancellationToken: ct);

                Interlocked.Increment(ref filesDone);
            });

        // Returns the planned byte count, not the bytes counted by the callbacks.
        return total;
    }

    private async Task<InstalledGame> ApplyAsync(
        InstallRequest request,
        ReleaseManifest manifest,
        InstallPlan plan,
        string installFolder,
        string jobFolder,
        CancellationToken cancellationToken)
    {
        var staging = installFolder + ".staging";
        // Clears leftovers of an earlier attempt so staging holds only this plan's files.
        TryDeleteFolder(staging);

        // The same file can appear under several paths in one manifest. The
        // last copy moves; the others copy, because the source is needed again.
        var remaining = plan.FilesToWrite
            .GroupBy(f => f.Sha256)
            .ToDictionary(g => g.Key, g => g.Count());

        foreach (var file in plan.FilesToWrite)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var source = Path.Combine(jobFolder, file.Sha256);
            var target = SafeCombine(staging, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            if (--remaining[file.Sha256] == 0)
            {
                File.Move(source, target, overwrite: true);
            }
            else
            {
                File.Copy(source, target, overwrite: true);
            }
        }

        // Marked pending before the first live file moves. If the run stops between here and
        // ClearPending, the next RunAsync re-hashes the installed files.
        _states.MarkPending(request.GameId);
        Directory.CreateDirectory(installFolder);

        foreach (var file in plan.FilesToWrite)
        {
            var target = SafeCombine(installFolder, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            // Each file is moved from staging to its live path. An existing file is overwritten,
            // with a retry while it is locked.
            await RetryWhileLockedAsync(() =>
                File.Move(SafeCombine(staging, file.Path), target, overwrite: true), cancellationToken);
        }

        // Stale files are deleted only after all new files are in place.
        foreach (var path in plan.FilesToDelete)
        {
            var target = SafeCombine(installFolder, path);
            if (File.Exists(target))
            {
                await RetryWhileLockedAsync(() => File.Delete(target), cancellationToken);
            }
        }

        // Removes empty subfolders that the deletions left behind. The install folder itself
        // stays.
        DeleteEmptyFolders(installFolder);
        TryDeleteFolder(staging);

        var installed = new InstalledGame(
            request.GameId,
            request.Slug,
            request.Title,
            manifest.ReleaseId,
            manifest.Version,
            manifest.LaunchPath,
            installFolder,
            DateTime.UtcNow,
            manifest.Files);

        // The state is saved before the pending flag is cleared, so a crash between the two still
        // leads to a re-hash.
        _states.Save(installed);
        _states.ClearPending(request.GameId);

        return installed;
    }

    private static async Task<IReadOnlyDictionary<string, string>> HashInstalledFilesAsync(
        string installFolder,
        InstalledGame? current,
        ReleaseManifest manifest,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Hashes the union of new and previously installed paths, ignoring case, so files left
        // from the old release are seen too. A missing file gets no entry but still counts toward
        // progress.
        var paths = manifest.Files.Select(f => f.Path)
            .Concat(current?.Files.Select(f => f.Path) ?? [])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var done = 0;

        foreach (var relative in paths)
        {
            var file = SafeCombine(installFolder, relative);
            if (File.Exists(file))
            {
                hashes[relative] = await BlobDownloader.HashFileAsync(file, cancellationToken);
            }

            progress?.Report(new InstallProgress(InstallPhase.Checking, 0, 0, ++done, paths.Count));
        }

        return hashes;
    }

    /// <summary>The target of a manifest path, forced to stay under the folder.</summary>
    public static string SafeCombine(string folder, string relativePath)
    {
        // Two checks run here: the package path rules, then the fully resolved path must lie under
        // the resolved folder. Either failure throws InvalidDataException.
        if (!PackagePathRules.IsSafeRelativePath(relativePath))
        {
            throw new InvalidDataException("Unsafe path " + relativePath);
        }

        var root = Path.GetFullPath(folder);
        var target = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));

        if (!IsInside(root, target))
        {
            throw new InvalidDataException("Path " + relativePath + " leaves the install folder.");
        }

        return target;
    }

    private static bool IsInside(string folder, string path)
    {
        // A separator is appended to the folder so that "C:\Games\Foo" does not match
        // "C:\Games\FooBar\x". The folder itself does not count as inside it. The comparison
        // ignores case.
        var full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(full, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Retries file writes that fail because antivirus or the launcher still
    /// has the file open.
    /// </summary>
    private static async Task RetryWhileLockedAsync(Action action, CancellationToken cancellationToken)
    {
        // Attempts 0 to 19 swallow IO and access errors, waiting 500 ms after each. The 21st
        // failure propagates, after about ten seconds in all. Cancellation during a wait throws.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 20)
            {
                await Task.Delay(500, cancellationToken);
            }
        }
    }

    private static string SafeFolderName(string slug)
    {
        // Keeps only ASCII letters, digits and hyphens. For example, "My Game!" becomes "MyGame",
        // and "???" falls back to "game".
        var name = new string(slug.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
        return name.Length == 0 ? "game" : name;
    }

    private static void DeleteEmptyFolders(string folder)
    {
        foreach (var sub in Directory.GetDirectories(folder))
        {
            // Depth-first, so a chain of empty folders such as a\b is removed from the bottom up:
            // first b, then a.
            DeleteEmptyFolders(sub);
            if (!Directory.EnumerateFileSystemEntries(sub).Any())
            {
                Directory.Delete(sub);
            }
        }
    }

    /// <summary>
    /// Only IO and access errors are swallowed, so a folder still in use is simply left behind.
    /// </summary>
    private static void TryDeleteFolder(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
