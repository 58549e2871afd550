// Stand-in for the platform server: releases are folders under data/releases/{gameId}/{releaseId},
// each with a release.json and its files. They are read when asked, so copying a folder in while
// the server runs publishes an update.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlteTix.Games.Contracts;

namespace AlteTix.Games.PlatformServer;

public sealed record ReleaseInfo(string Version, string LaunchPath);

public sealed record Release(int GameId, int ReleaseId, string Version, string LaunchPath, IReadOnlyList<(ManifestFile File, string FullPath)> Files)
{
    public long TotalBytes => Files.Sum(f => f.File.Size);
}

public sealed class Releases
{
    private readonly string folder;
    private readonly string privateKeyPem;
    private readonly ConcurrentDictionary<string, (long Length, DateTime WrittenUtc, string Hash)> hashes = new();

    public Releases(string dataFolder)
    {
        folder = Path.Combine(dataFolder, "releases");
        privateKeyPem = File.ReadAllText(Path.Combine(dataFolder, "manifest-private.pem"));
    }

    /// <summary>The release with the highest id, or null when the game has none.</summary>
    public Release? Newest(int gameId)
    {
        var gameFolder = Path.Combine(folder, gameId.ToString());
        if (!Directory.Exists(gameFolder)) return null;
        var newest = Directory.GetDirectories(gameFolder)
            .Select(d => int.TryParse(Path.GetFileName(d), out var id) ? id : (int?)null)
            .Max();
        return newest is { } releaseId ? Read(gameId, releaseId) : null;
    }

    /// <summary>The file of any release whose content has this hash, or null.</summary>
    public string? FindBlob(string sha256)
    {
        if (!Directory.Exists(folder)) return null;
        return Directory.GetDirectories(folder)
            .SelectMany(game => Directory.GetDirectories(game).Select(r => (Game: Path.GetFileName(game), Release: Path.GetFileName(r))))
            .Where(r => int.TryParse(r.Game, out _) && int.TryParse(r.Release, out _))
            .SelectMany(r => Read(int.Parse(r.Game), int.Parse(r.Release)).Files)
            .FirstOrDefault(f => f.File.Sha256 == sha256).FullPath;
    }

    /// <summary>The release's manifest (format 1), signed with the platform's private key.</summary>
    public SignedManifest Sign(Release release)
    {
        var manifest = new ReleaseManifest(1, release.GameId, release.ReleaseId, release.Version, release.LaunchPath,
            release.Files.Select(f => f.File).ToList());
        var json = JsonSerializer.Serialize(manifest, JsonSerializerOptions.Web);
        using var key = ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        return new SignedManifest(json, Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(json), HashAlgorithmName.SHA256)));
    }

    private Release Read(int gameId, int releaseId)
    {
        var releaseFolder = Path.Combine(folder, gameId.ToString(), releaseId.ToString());
        var info = JsonSerializer.Deserialize<ReleaseInfo>(
            File.ReadAllText(Path.Combine(releaseFolder, "release.json")), PlatformState.SeedOptions)!;
        var files = Path.Combine(releaseFolder, "files");
        var listed = Directory.GetFiles(files, "*", SearchOption.AllDirectories)
            .Order(StringComparer.Ordinal)
            .Select(path => (new ManifestFile(Path.GetRelativePath(files, path).Replace('\\', '/'), Hash(path), new FileInfo(path).Length), path))
            .ToList();
        return new Release(gameId, releaseId, info.Version, info.LaunchPath, listed);
    }

    // Hashes are kept until the file changes, so a large release is not read on every request.
    private string Hash(string path)
    {
        var file = new FileInfo(path);
        if (hashes.TryGetValue(path, out var known) && known.Length == file.Length && known.WrittenUtc == file.LastWriteTimeUtc)
            return known.Hash;
        using var stream = file.OpenRead();
        var hash = Convert.ToHexStringLower(SHA256.HashData(stream));
        hashes[path] = (file.Length, file.LastWriteTimeUtc, hash);
        return hash;
    }
}
