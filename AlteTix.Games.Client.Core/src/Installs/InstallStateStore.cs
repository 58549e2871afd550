using System.Text.Json;

namespace AlteTix.Games.Client.Core.Installs;

/// <summary>
/// Remembers what is installed, one small file per game.
/// </summary>
public sealed class InstallStateStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _folder;

    public InstallStateStore(string folder)
    {
        _folder = folder;
    }

    public InstalledGame? Load(int gameId)
    {
        string path = StatePath(gameId);
        try
        {
            // A missing file means not installed; a file that deserializes to null also yields
            // null.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<InstalledGame>(File.ReadAllText(path), Options)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // A torn write must not brick the library. Treating it as "not
            // installed" is safe: the next install rewrites it.
            return null;
        }
    }

    public IReadOnlyList<InstalledGame> LoadAll()
    {
        if (!Directory.Exists(_folder))
            return Array.Empty<InstalledGame>();

        // Files whose names are not integers, such as leftover ".tmp" files, are skipped rather
        // than failing the whole list.
        return Directory.GetFiles(_folder, "*.json")
            .Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out int id) ? Load(id) : null)
            .OfType<InstalledGame>()
            .ToList();
    }

    /// <summary>
    /// Writes to a temporary file and then moves it over the old one, so a crash mid-write leaves
    /// the earlier state file intact.
    /// </summary>
    public void Save(InstalledGame game)
    {
        Directory.CreateDirectory(_folder);
        string path = StatePath(game.GameId);
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(game, Options));
        File.Move(temp, path, overwrite: true);
    }

    public void Delete(int gameId)
    {
        // File.Delete does not throw when the file is absent, so deleting an uninstalled game is
        // harmless.
        File.Delete(StatePath(gameId));
        ClearPending(gameId);
    }

    /// <summary>True while an install is recorded as unfinished.</summary>
    public bool IsPending(int gameId) => File.Exists(PendingPath(gameId));

    /// <summary>
    /// Records an install as unfinished, stamped with the current UTC time.
    /// </summary>
    public void MarkPending(int gameId)
    {
        Directory.CreateDirectory(_folder);
        // Round-trip "O" format keeps the timestamp parseable back to the same UTC instant.
        File.WriteAllText(PendingPath(gameId), DateTime.UtcNow.ToString("O"));
    }

    public void ClearPending(int gameId) => File.Delete(PendingPath(gameId));

    private string StatePath(int gameId) => Path.Combine(_folder, $"{gameId}.json");
    private string PendingPath(int gameId) => Path.Combine(_folder, $"{gameId}.pending");
}
