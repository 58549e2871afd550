/*
 * Unit tests for the checks every install depends on: manifest signature and content checks,
 * relative-path rules, install planning and the progress text. Manifests are built in memory,
 * serialized with web JSON options and signed with a freshly made P-256 key. Each refusal case
 * changes one thing in a valid signed manifest and checks the text of the refusal it gets.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlteTix.Games.Client.Core.Installs;
using AlteTix.Games.Contracts;

namespace AlteTix.Games.Tests;

/// <summary>The rules every install rests on: manifest trust, the install plan, safe paths and the progress line.</summary>
public class InstallRulesTests
{
    /// <summary>
    /// Three 64-character lowercase hex strings with the shape of SHA-256 digests; the uppercase
    /// form is refused below.
    /// </summary>
    private static readonly string HashA = new('a', 64), HashB = new('b', 64), HashC = new('c', 64);

    /// <summary>
    /// The first file given becomes the launch path, so a manifest built here names a start program
    /// that is in its own list.
    /// </summary>
    private static ReleaseManifest Manifest(params ManifestFile[] files)
        => new(1, 7, 3, "2.0", files[0].Path, files);

    /// <summary>
    /// Signs the exact UTF-8 bytes of the serialized JSON with ECDSA over SHA-256, so any later
    /// change to the text breaks the signature.
    /// </summary>
    private static SignedManifest Sign(ReleaseManifest manifest, ECDsa key)
    {
        var json = JsonSerializer.Serialize(manifest, JsonSerializerOptions.Web);
        return new(json, Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(json), HashAlgorithmName.SHA256)));
    }

    [Fact]
    public void ManifestTrust_accepts_only_a_signed_well_formed_manifest_for_the_game()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var trust = new ManifestTrust(key.ExportSubjectPublicKeyInfoPem());
        var good = Manifest(new("game.sh", HashA, 10), new("data/level.pak", HashB, 20));

        // Verify is passed 7 here and accepts; passing 8 further down is refused as a different
        // game.
        var (accepted, refusal) = trust.Verify(Sign(good, key), 7);
        Assert.Null(refusal);
        Assert.Equal("data/level.pak", accepted!.Files[1].Path);

        var signed = Sign(good, key);
        // Changing one value in the signed text must fail the signature check.
        var changedByte = signed with { ManifestJson = signed.ManifestJson.Replace("\"2.0\"", "\"2.1\"") };
        Assert.Contains("not signed", trust.Verify(changedByte, 7).Refusal);
        Assert.Contains("not signed", trust.Verify(Sign(good, otherKey), 7).Refusal);
        // Unparseable signatures and unparseable keys are refused with the same "not signed" text
        // as a wrong key.
        Assert.Contains("not signed", trust.Verify(signed with { Signature = "not base64!" }, 7).Refusal);
        Assert.Contains("not signed", new ManifestTrust("not a key").Verify(signed, 7).Refusal);
        // This JSON lacks the manifest's fields but is validly re-signed below, so the refusal
        // comes from reading the manifest, not from the signature.
        var unreadable = Sign(good, key) with { ManifestJson = "{\"formatVersion\": 1}" };
        Assert.Contains("could not be read", trust.Verify(unreadable with { Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(unreadable.ManifestJson), HashAlgorithmName.SHA256)) }, 7).Refusal);
        Assert.Contains("different game", trust.Verify(signed, 8).Refusal);
        Assert.Contains("unsafe file path", trust.Verify(Sign(Manifest(new("game.sh", HashA, 1), new("../evil", HashB, 1)), key), 7).Refusal);
        // The same hash in uppercase counts as an invalid file entry.
        Assert.Contains("invalid file", trust.Verify(Sign(Manifest(new ManifestFile("game.sh", HashA.ToUpperInvariant(), 1)), key), 7).Refusal);
        // A launch path that is not among the files is refused.
        Assert.Contains("start program", trust.Verify(Sign(good with { LaunchPath = "missing.exe" }, key), 7).Refusal);
    }

    [Fact]
    public void PathRules_refuse_every_path_that_could_leave_the_folder()
    {
        Assert.True(PackagePathRules.IsSafeRelativePath("bin/game.exe"));
        // Empty, rooted, drive-qualified, backslash, doubled-slash, dot-segment, escaping and
        // reserved-character paths are each refused.
        foreach (var path in new[] { "", "/etc/passwd", "C:/x", "a\\b", "a//b", "./a", "a/../../b", "a?b", "con:x" })
            Assert.False(PackagePathRules.IsSafeRelativePath(path), path);

        var folder = Path.Combine(Path.GetTempPath(), "lib");
        // Forward-slash manifest paths are mapped to the platform's separators under the folder.
        Assert.Equal(Path.Combine(folder, "a", "b.txt"), GameInstaller.SafeCombine(folder, "a/b.txt"));
        // A path that leaves the folder throws instead of returning.
        Assert.Throws<InvalidDataException>(() => GameInstaller.SafeCombine(folder, "../sibling/x"));
    }

    [Fact]
    public void Plan_for_a_new_install_writes_every_file()
    {
        // A null current install means every file is written: 10 + 20 = 30 bytes.
        var plan = InstallPlanner.Plan(Manifest(new("game.sh", HashA, 10), new("data.pak", HashB, 20)), current: null);

        Assert.Equal(2, plan.FilesToWrite.Count);
        Assert.Empty(plan.FilesToDelete);
        Assert.Equal(30, plan.BytesToDownload);
    }

    [Fact]
    public void Plan_for_an_update_writes_changes_drops_only_recorded_files_and_fetches_shared_content_once()
    {
        // Installed version records game.sh (A, 10), old.pak (B, 20) and keep.pak (C, 5).
        var installed = new InstalledGame(7, "g", "G", 2, "1.0", "game.sh", "/lib/g", DateTime.UtcNow,
            [new("game.sh", HashA, 10), new("old.pak", HashB, 20), new("keep.pak", HashC, 5)]);
        // The update changes game.sh to hash B, keeps keep.pak and adds new/a.pak, which also has
        // hash B.
        var update = Manifest(new("game.sh", HashB, 11), new("keep.pak", HashC, 5), new("new/a.pak", HashB, 11));
        // The player's own save file is on disk but was never recorded, so it is never deleted.
        var onDisk = new Dictionary<string, string> { ["game.sh"] = HashA, ["keep.pak"] = HashC, ["old.pak"] = HashB, ["saves/mine.sav"] = HashA };

        var plan = InstallPlanner.Plan(update, installed, onDisk);

        // game.sh changed and new/a.pak is new, so both are written; keep.pak matches on disk and
        // counts as the one unchanged file.
        Assert.Equal(["game.sh", "new/a.pak"], plan.FilesToWrite.Select(f => f.Path));
        Assert.Equal(["old.pak"], plan.FilesToDelete);
        // Both written files share hash B, so one blob of 11 bytes is fetched, not 22.
        Assert.Single(plan.BlobsToDownload);
        Assert.Equal(11, plan.BytesToDownload);
        Assert.Equal(1, plan.UnchangedFiles);
    }

    [Fact]
    public void Progress_text_follows_a_change_of_status_alone()
    {
        // Remaining time works out to (4096 − 1024) / 512 = 6 seconds.
        var info = new GameInstallInfo(1, "starfall", "Starfall Odyssey")
        {
            Status = GameInstallStatus.Downloading, BytesTotal = 4096, BytesDone = 1024, BytesPerSecond = 512,
        };
        Assert.EndsWith("/s · 6 s left", info.ProgressText);
        var raised = new List<string?>();
        info.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // Only Status changes here, but ProgressText must be raised too, because it depends on the
        // status.
        info.Status = GameInstallStatus.Paused;
        Assert.Contains(nameof(info.ProgressText), raised);
        Assert.DoesNotContain("left", info.ProgressText);
    }
}
