namespace AlteTix.Games.Client.Core.Settings;

// What the settings window shows and what survives a restart.
// All of it is written to disk and often outlives the install, so it is carried as plain
// primitives only. Do not add credentials, machine identifiers or anything derived from hardware.
public sealed record ClientSettings
{
    /// <summary>Where finished games are unpacked. Defaults to the standard folder; the picker chooses another.</summary>
    public string LibraryFolder { get; init; } = ClientPaths.DefaultLibraryFolder;

    /// <summary>0 means unlimited. Megabits per second, as network speed is always quoted.</summary>
    public int MaxDownloadMbps { get; init; } = 0;

    public bool StartWithWindows { get; init; } = false;
    public bool AutoUpdateGames { get; init; } = false;
    public bool CloseToTray { get; init; } = true;
}
