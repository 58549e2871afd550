using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlteTix.Games.Contracts;

/// <summary>One file of a release: where it goes, its lowercase SHA-256 hex and its size in bytes.</summary>
public sealed record ManifestFile(string Path, string Sha256, long Size);

/// <summary>Everything a release puts on disk. LaunchPath is one of the file paths.</summary>
public sealed record ReleaseManifest(
    int FormatVersion,
    int GameId,
    int ReleaseId,
    string Version,
    string LaunchPath,
    IReadOnlyList<ManifestFile> Files);

/// <summary>
/// A manifest as the server sends it: the exact JSON text that was signed, and its base64
/// signature.
/// </summary>
public sealed record SignedManifest(string ManifestJson, string Signature);

/// <summary>
/// The manifest signature scheme: ECDSA P-256 with SHA-256 over the UTF-8 bytes of
/// <see cref="SignedManifest.ManifestJson"/>.
/// </summary>
public static class ManifestSigning
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerOptions.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>True only when the signature matches the key; a bad key or bad base64 is false, never an exception.</summary>
    public static bool Verify(SignedManifest signed, string publicKeyPem)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            return key.VerifyData(
                Encoding.UTF8.GetBytes(signed.ManifestJson),
                Convert.FromBase64String(signed.Signature),
                HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Reads a manifest; throws <see cref="JsonException"/> or <see cref="InvalidDataException"/>, never returns null.</summary>
    public static ReleaseManifest Parse(string manifestJson)
    {
        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(manifestJson, Options)
            ?? throw new InvalidDataException("The manifest is empty.");
        if (manifest.Files.Any(f => f is null))
            throw new InvalidDataException("The manifest lists an empty file entry.");
        return manifest;
    }
}

/// <summary>The paths a manifest may name: relative, '/'-separated, never leaving the install folder.</summary>
public static class PackagePathRules
{
    private static readonly char[] ForbiddenChars = ['<', '>', ':', '"', '|', '?', '*', '\\'];

    public static bool IsSafeRelativePath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.StartsWith('/') || Path.IsPathRooted(path))
            return false;

        // Every segment must be a plain name: a colon (a drive such as "C:"), a backslash or a
        // control character is refused with the other characters Windows forbids.
        return path.Split('/').All(segment =>
            segment.Length > 0
            && segment is not "." and not ".."
            && segment.IndexOfAny(ForbiddenChars) < 0
            && !segment.Any(c => c < ' '));
    }
}
