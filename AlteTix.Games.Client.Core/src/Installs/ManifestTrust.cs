using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using AlteTix.Games.Contracts;

namespace AlteTix.Games.Client.Core.Installs;

/// <summary>
/// Turns a signed <see cref="SignedManifest"/> from the network into a release
/// the installer is willing to act on.
///
/// The signature is the whole point: it is what stops a compromised or
/// MITM'd API from writing files that arbitrary code then runs.
///
/// Every string that came off the wire and is about to decide a file path is
/// re-checked here too, even after the signature.
/// </summary>
public sealed partial class ManifestTrust
{
    private string _publicKeyPem;

    public ManifestTrust(string publicKeyPem)
    {
        _publicKeyPem = publicKeyPem;
    }

    /// <summary>Reads the public key shipped inside this assembly.</summary>
    public static string EmbeddedPublicKey()
    {
        using Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("AlteTix.Games.Client.Core.Keys.manifest-public.pem")
            ?? throw new InvalidOperationException("The manifest public key is missing from the client build.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <returns>
    /// The parsed manifest, or a message explaining in one sentence why it was
    /// refused. A refusal is not an error — it means nothing was written.
    /// </returns>
    public (ReleaseManifest? Manifest, string? Refusal) Verify(SignedManifest signed, int expectedGameId)
    {
        // Signature comes first: nothing from ManifestJson is parsed or trusted until it is proven
        // signed.
        if (!ManifestSigning.Verify(signed, _publicKeyPem))
            return (null, "The download information is not signed by the platform server, so it was refused. Nothing was changed.");

        ReleaseManifest manifest;
        try
        {
            manifest = ManifestSigning.Parse(signed.ManifestJson);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            return (null, "The download information could not be read.");
        }

        // Only format 1 is understood; a newer format is refused instead of being partially read.
        if (manifest.FormatVersion != 1)
            return (null, "This game needs a newer version of the app. Restart the app to update it.");

        // Stops a validly signed manifest for one game from being replayed to install over
        // another.
        if (manifest.GameId != expectedGameId)
            return (null, "The download information belongs to a different game.");

        if (manifest.Files.Count == 0)
            return (null, "The release contains no files.");

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ManifestFile file in manifest.Files)
        {
            // Duplicates are refused case-insensitively, matching how the planner and state keys
            // compare paths, so two entries can never claim one file.
            if (!PackagePathRules.IsSafeRelativePath(file.Path) || !seen.Add(file.Path))
                return (null, $"The release contains an unsafe file path ({file.Path}).");

            // Hashes must be 64 lowercase hex characters; uppercase is refused even though the
            // planner compares case-insensitively.
            if (file.Size < 0 || !HashPattern().IsMatch(file.Sha256))
                return (null, $"The release lists an invalid file ({file.Path}).");
        }

        // The launch path must be one of the listed files, so the program started is always one
        // whose hash was checked.
        if (!seen.Contains(manifest.LaunchPath))
            return (null, "The release does not contain its start program.");

        return (manifest, null);
    }

    /// <summary>
    /// Lowercase only, matching the exact form this check accepts.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex HashPattern();
}
