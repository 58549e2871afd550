namespace AlteTix.Games.Client.Core.Installs;

/// <summary>
/// What an install run is asked to do with the game.
///
/// <para>
/// Kept separate from <see cref="GameInstallStatus"/>, which says where an install <i>is</i>
/// right now.
/// </para>
/// </summary>
public enum InstallMode
{
    /// <summary>Install the game, or move it onto a newer manifest.</summary>
    InstallOrUpdate,

    /// <summary>Download and hash every chunk again, even the ones the worker thinks it has.</summary>
    Repair,
}

/// <summary>Where payload work is, within an install that has already started.</summary>
public enum InstallPhase
{
    /// <summary>Nothing has finished yet: the manifest request has not come back.</summary>
    Preparing,

    /// <summary>The resolved files are being hashed against what is already on disk.</summary>
    Checking,

    /// <summary>Chunks are being downloaded and verified.</summary>
    Downloading,

    /// <summary>Verified bytes are being written to their final offsets.</summary>
    Installing,
}
