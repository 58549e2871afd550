/*
 * Integration tests that drive a real install manager against an in-process server for install,
 * cancel, pause and resume across a restart, update, repair, uninstall and play. Each test starts
 * its own client with temporary folders, then builds or changes releases on disk under the
 * server's data folder before it queues work. The tests wait for the manager with WhenIdleAsync or
 * by polling a condition. Assertions read the shared game info, the saved install state, the queue
 * file and the files on disk.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using AlteTix.Games.Client.Core.Installs;
using AlteTix.Games.Client.Core.Settings;
using AlteTix.Games.PlatformServer;

namespace AlteTix.Games.Tests;

/// <summary>Install, pause, resume, cancel, update, repair, uninstall and play against the stand-in.</summary>
public class InstallJobsTests
{
    /// <summary>
    /// Upper bound for every wait on the install queue to go idle.
    /// </summary>
    private static readonly TimeSpan Idle = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Runs one whole install: fetches the library, gives the manager only that entry, starts the
    /// queue, queues the install and waits for idle. The manager is a parameter so a test can pass
    /// one with a different trusted key. The returned info carries whatever status the job ended
    /// in, so a failure comes back instead of throwing.
    /// </summary>
    private static async Task<GameInstallInfo> InstallAsync(TestClient client, InstallManager installs, int gameId)
    {
        var item = (await client.Api.GetLibraryAsync()).Single(i => i.GameId == gameId);
        installs.RefreshFromLibrary([item]);
        var info = installs.Get(item.GameId, item.Slug, item.Title);
        installs.Start();
        installs.Install(info);
        await installs.WhenIdleAsync(Idle);
        return info;
    }

    /// <summary>Publishes a release of Pixel Garden with a file large enough to pause.</summary>
    private static long PublishLargeRelease(TestClient client)
    {
        // Writes release 2 of game 3 as a folder with release.json and a files subfolder, which
        // the server serves from its data folder.
        var release = Path.Combine(client.Server.DataFolder, "releases", "3", "2");
        Directory.CreateDirectory(Path.Combine(release, "files"));
        File.WriteAllText(Path.Combine(release, "release.json"), """{ "version": "1.0", "launchPath": "garden.sh" }""");
        File.WriteAllText(Path.Combine(release, "files", "garden.sh"), "#!/bin/sh\n");
        // Three million random bytes make the download long enough to be caught midway under a
        // speed cap.
        File.WriteAllBytes(Path.Combine(release, "files", "world.bin"), RandomNumberGenerator.GetBytes(3_000_000));
        // The expected download total: world.bin's 3,000,000 bytes plus the 10 bytes of garden.sh
        // ("#!/bin/sh\n"). release.json is not counted.
        return 3_000_000 + 10;
    }

    /// <summary>
    /// The record's with-expression keeps every other saved setting and replaces only the cap.
    /// </summary>
    private static void CapSpeed(TestClient client, int mbps)
        => client.Settings.Save(client.Settings.Load() with { MaxDownloadMbps = mbps });

    /// <summary>
    /// Fixed to the "starfall" folder, so this helper only fits installs of game 1.
    /// </summary>
    private static string InstalledFile(TestClient client, string path)
        => Path.Combine(client.LibraryFolder, "starfall", path);

    /// <summary>
    /// Takes the release as a relative path such as "releases/1/1", so tests can point at any
    /// release folder.
    /// </summary>
    private static string ReleaseFile(TestClient client, string release, string path)
        => Path.Combine(client.Server.DataFolder, release, "files", path);

    [Fact]
    public async Task Install_puts_the_release_in_the_library_folder_and_refuses_a_foreign_signature()
    {
        await using var client = await TestClient.StartAsync();
        var statuses = new ConcurrentQueue<GameInstallStatus>();
        var info = client.Installs.Get(1, "starfall", "Starfall Odyssey");
        // Status changes can be raised from the worker, so they go into a concurrent queue.
        info.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(info.Status)) statuses.Enqueue(info.Status); };

        // A handler that throws must not stop the queue: the next install still runs.
        client.Installs.InstallCompleted += (_, _) => throw new InvalidOperationException("A handler failed.");
        // The handler throws after this install, and the next install must still finish.
        await InstallAsync(client, client.Installs, 1);
        Assert.Equal(GameInstallStatus.Installed, (await InstallAsync(client, client.Installs, 3)).Status);

        // Distinct collapses repeated raises and keeps the order in which each status was first
        // seen.
        Assert.Equal([GameInstallStatus.Queued, GameInstallStatus.Downloading, GameInstallStatus.Installing, GameInstallStatus.Installed],
            statuses.Distinct());
        Assert.Equal("Installed · 1.0", info.StatusText);
        Assert.Equal(100, info.Percent);
        Assert.Equal(File.ReadAllBytes(ReleaseFile(client, "releases/1/1", "data/level1.txt")), File.ReadAllBytes(InstalledFile(client, "data/level1.txt")));
        Assert.Equal("1.0", client.States.Load(1)!.Version);
        // A finished queue is saved as an empty JSON array.
        Assert.Equal("[]", File.ReadAllText(client.QueueFile));
        // Partial and temporary downloads are removed once the install completes.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(client.Folder, "downloads")));

        // A fresh key the server never signs with, so every manifest it checks is refused.
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        await using var other = await TestClient.StartAsync();
        var refusing = other.NewInstallManager(otherKey.ExportSubjectPublicKeyInfoPem());
        var refused = await InstallAsync(other, refusing, 1);
        Assert.Equal(GameInstallStatus.Failed, refused.Status);
        Assert.StartsWith("The download information is not signed by the platform server", refused.Error);
        // A refused manifest leaves no library folder behind.
        Assert.False(Directory.Exists(other.LibraryFolder));
    }

    [Fact]
    public async Task Cancel_pause_and_resume_after_a_restart_reuse_what_was_fetched()
    {
        await using var client = await TestClient.StartAsync();
        var total = PublishLargeRelease(client);
        // A cap of 1 keeps the large download slow enough to cancel and pause midway.
        CapSpeed(client, 1);
        var item = (await client.Api.GetLibraryAsync()).Single(i => i.GameId == 3);
        client.Installs.RefreshFromLibrary([item]);
        var info = client.Installs.Get(3, item.Slug, item.Title);
        client.Installs.Start();

        client.Installs.Install(info);
        await TestClient.WaitUntilAsync(() => info.BytesDone > 200_000);
        // Uninstall refuses during a download and reports why as a string instead of null.
        Assert.Equal("Wait for the download to finish or cancel it first.", client.Installs.Uninstall(info));
        client.Installs.Cancel(info);
        await client.Installs.WhenIdleAsync(Idle);
        Assert.DoesNotContain(info, client.Installs.Downloads);
        Assert.Equal(GameInstallStatus.NotInstalled, info.Status);

        client.Installs.Install(info);
        // Waits for the Downloading status as well, because the new job first passes through other
        // statuses.
        await TestClient.WaitUntilAsync(() => info.Status == GameInstallStatus.Downloading && info.BytesDone > 100_000);
        client.Installs.Pause(info);
        await client.Installs.WhenIdleAsync(Idle);
        Assert.Equal(GameInstallStatus.Paused, info.Status);
        // The single .partial file is what the pause kept; its length is the resume's starting
        // point.
        var kept = new FileInfo(Directory.GetFiles(Path.Combine(client.Folder, "downloads"), "*.partial", SearchOption.AllDirectories).Single()).Length;

        // A second manager on the same folders acts as a restart; it has to recover the paused job
        // from disk.
        var restarted = client.NewInstallManager();
        var again = restarted.Get(3, item.Slug, item.Title);
        restarted.Start();
        Assert.Equal(GameInstallStatus.Paused, again.Status);
        CapSpeed(client, 0);
        var counted = new ConcurrentQueue<long>();
        again.PropertyChanged += (_, e) =>
        {
            // Only counts reported while downloading, so progress from the install step is left
            // out.
            if (e.PropertyName == nameof(again.BytesDone) && again.Status == GameInstallStatus.Downloading)
                counted.Enqueue(again.BytesDone);
        };
        restarted.Resume(again);
        await TestClient.WaitUntilAsync(() => again.Status == GameInstallStatus.Installed);
        // The kept bytes count from the start and are never fetched again, and the bar ends at the total.
        Assert.All(counted.SkipWhile(b => b < kept), b => Assert.InRange(b, kept, total));
        // The largest count must be the 3,000,010 total returned by PublishLargeRelease.
        Assert.Equal(total, counted.Max());
        Assert.Equal(3_000_000, new FileInfo(Path.Combine(client.LibraryFolder, "pixel-garden", "world.bin")).Length);
    }

    [Fact]
    public async Task Update_applies_only_the_changes_keeps_player_files_and_runs_by_itself_when_asked()
    {
        await using var client = await TestClient.StartAsync();
        var info = await InstallAsync(client, client.Installs, 1);
        // A file the manifest never listed, which an update must leave alone.
        File.WriteAllText(InstalledFile(client, "mine.sav"), "the player's own file");
        // Copying the update folder publishes it as release 2 of game 1.
        StandInServer.CopyFolder(Path.Combine(client.Server.DataFolder, "updates", "1", "2"), Path.Combine(client.Server.DataFolder, "releases", "1", "2"));

        // The check compares the library's releases with the installed version and marks the info
        // as UpdateAvailable.
        var watcher = new GameUpdateWatcher(client.Api, client.Installs);
        await watcher.CheckNowAsync();
        Assert.Equal(GameInstallStatus.UpdateAvailable, info.Status);
        Assert.Equal("Update available · 1.0 → 1.1", info.StatusText);

        client.Installs.Install(info);
        await client.Installs.WhenIdleAsync(Idle);
        Assert.Equal("Installed · 1.1", info.StatusText);
        // The planned total is only the two changed level files, which shows that unchanged files
        // are not downloaded.
        Assert.Equal(new FileInfo(ReleaseFile(client, "releases/1/2", "data/level1.txt")).Length
                     + new FileInfo(ReleaseFile(client, "releases/1/2", "data/level2.txt")).Length, info.BytesTotal);
        Assert.Equal(File.ReadAllText(ReleaseFile(client, "releases/1/2", "data/level2.txt")), File.ReadAllText(InstalledFile(client, "data/level2.txt")));
        // readme.txt was recorded by the old install but is not in the new release, so the update
        // deletes it.
        Assert.False(File.Exists(InstalledFile(client, "readme.txt")));
        Assert.True(File.Exists(InstalledFile(client, "mine.sav")));

        // Release 3 is release 2 with version 1.2 and one changed file.
        StandInServer.CopyFolder(Path.Combine(client.Server.DataFolder, "releases", "1", "2"), Path.Combine(client.Server.DataFolder, "releases", "1", "3"));
        File.WriteAllText(Path.Combine(client.Server.DataFolder, "releases", "1", "3", "release.json"), """{ "version": "1.2", "launchPath": "game.sh" }""");
        File.AppendAllText(ReleaseFile(client, "releases/1/3", "data/level2.txt"), "more stars\n");
        // With auto-update on, the check itself queues the update, so no Install call follows.
        client.Settings.Save(client.Settings.Load() with { AutoUpdateGames = true });
        await watcher.CheckNowAsync();
        await client.Installs.WhenIdleAsync(Idle);
        Assert.Equal("Installed · 1.2", info.StatusText);
    }

    [Fact]
    public async Task Repair_fetches_changed_and_missing_files_and_nothing_for_an_intact_install()
    {
        await using var client = await TestClient.StartAsync();
        var info = await InstallAsync(client, client.Installs, 1);
        // One file is damaged and one is deleted, so repair has to handle both a hash mismatch and
        // a missing file.
        File.WriteAllText(InstalledFile(client, "data/level1.txt"), "damaged");
        File.Delete(InstalledFile(client, "readme.txt"));

        client.Installs.Repair(info);
        await client.Installs.WhenIdleAsync(Idle);
        Assert.Equal(GameInstallStatus.Installed, info.Status);
        Assert.Equal(File.ReadAllText(ReleaseFile(client, "releases/1/1", "data/level1.txt")), File.ReadAllText(InstalledFile(client, "data/level1.txt")));
        Assert.True(File.Exists(InstalledFile(client, "readme.txt")));

        long planned = 0;
        // Keeps the largest planned total seen during the second repair.
        info.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(info.BytesTotal)) planned = Math.Max(planned, info.BytesTotal); };
        client.Installs.Repair(info);
        await client.Installs.WhenIdleAsync(Idle);
        // An intact install plans zero bytes, so BytesTotal never rises above 0.
        Assert.Equal(0, planned);
        Assert.Equal(GameInstallStatus.Installed, info.Status);
    }

    [Fact]
    public async Task Uninstall_removes_the_game_and_its_state_but_not_the_library_folder()
    {
        await using var client = await TestClient.StartAsync();
        var info = await InstallAsync(client, client.Installs, 1);

        // null means the uninstall succeeded; a refusal would come back as a message.
        Assert.Null(client.Installs.Uninstall(info));

        Assert.False(Directory.Exists(Path.Combine(client.LibraryFolder, "starfall")));
        Assert.True(Directory.Exists(client.LibraryFolder));
        Assert.Null(client.States.Load(1));
        Assert.Equal(GameInstallStatus.NotInstalled, info.Status);
    }

    [Fact]
    public async Task Play_runs_the_game_with_its_launch_variables_and_ends_the_session()
    {
        await using var client = await TestClient.StartAsync();
        // Playing an uninstalled game returns a message instead of throwing.
        Assert.Equal("The game is not installed.", await client.Installs.PlayAsync(client.Installs.Get(3, "pixel-garden", "Pixel Garden")));
        var info = await InstallAsync(client, client.Installs, 1);
        var exited = new TaskCompletionSource<GameExitedEventArgs>();
        // TrySetResult because only the first exit matters and a second raise must not throw.
        client.Installs.GameExited += (_, e) => exited.TrySetResult(e);

        // A double click opens one game: the second click comes while the first waits for the server.
        Assert.Equal(new[] { null, "The game is already running." }, await Task.WhenAll(client.Installs.PlayAsync(info), client.Installs.PlayAsync(info)));
        Assert.Equal(GameInstallStatus.Running, info.Status);
        Assert.Equal("The game is already running.", await client.Installs.PlayAsync(info));

        // Waits for the game process to exit on its own, giving up after 30 seconds.
        var ended = await exited.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The session must report at least 2 and at most 30 seconds of play.
        Assert.InRange(ended.Playtime!.SessionSeconds, 2, 30);
        // The library's playtime must rise by exactly the session's seconds.
        Assert.Equal(5400 + ended.Playtime.SessionSeconds, (await client.Api.GetLibraryAsync()).Single(i => i.GameId == 1).PlaytimeSeconds);
        Assert.True((await client.Api.GetAchievementsAsync(1)).Single(a => a.ApiName == "first-steps").Unlocked);
        Assert.Equal(GameInstallStatus.Installed, info.Status);
    }
}
