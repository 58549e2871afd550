using System.Text.Json;

namespace AlteTix.Games.Client.Core.Settings;

// Settings are small enough that a plain JSON file beats a database. Writing goes through a
// temporary file and a move, so a crash mid-write cannot leave the file half-written and
// silently reset everything.
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string path;

    public SettingsStore(string path) => this.path = path;

    public SettingsStore() : this(ClientPaths.SettingsFile) { }

    // A missing or unreadable file is not an error: the client starts on defaults.
    public ClientSettings Load()
    {
        try
        {
            // A file containing only "null" deserializes to null and is treated like a missing
            // file.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(path), Options) ?? new ClientSettings()
                : new ClientSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return new ClientSettings(); }
    }

    public void Save(ClientSettings settings)
    {
        // The settings folder may not exist yet on first run, and the write below would fail
        // without it.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits next to the target, so the move stays on the same volume.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, Options));
        // The move replaces the old file in one step, so a reader sees either the previous
        // settings or the new ones, never a partial write.
        File.Move(temp, path, overwrite: true);
    }
}

/// <summary>
/// Checks a library folder before it is accepted. A folder the client cannot write to is refused
/// up front, rather than failing the first download halfway through.
/// </summary>
public static class LibraryFolderCheck
{
    /// <returns>A message to show, or null when the folder is usable. The folder is created if missing.</returns>
    public static string? Validate(string folder)
    {
        // Relative paths are refused because they would resolve against whatever the current
        // directory is at download time.
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder))
        {
            return "Choose a full folder path, for example D:\\Games.";
        }

        try
        {
            Directory.CreateDirectory(folder);

            // Prove writing works, not merely that the directory exists.
            var probe = Path.Combine(folder, $".write-test-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // IOException also carries a full disk and a locked parent, so the text stays generic.
            return "Games cannot be saved in that folder: " + ex.Message;
        }
    }
}
