namespace AlteTix.Games.Client.Core.Installs;

/// <summary>
/// Where a game is in its lifecycle on this PC.
/// </summary>
public enum GameInstallStatus
{
    /// <summary>Nothing installed, and nothing in flight.</summary>
    NotInstalled,

    /// <summary>The installer is waiting for a free worker slot.</summary>
    Queued,

    /// <summary>The manifest is being fetched and hashed against what is on disk.</summary>
    Checking,

    /// <summary>One or more chunks are being downloaded.</summary>
    Downloading,

    /// <summary>Bytes are being written to their final path.</summary>
    Installing,

    /// <summary>The player paused the install.</summary>
    Paused,

    /// <summary>Installed and idle.</summary>
    Installed,

    /// <summary>Installed, but a newer version is available.</summary>
    UpdateAvailable,

    /// <summary>The last install attempt ended with an error.</summary>
    Failed,

    /// <summary>The game process has been started and has not exited yet.</summary>
    Running,

    /// <summary>
    /// The game is installed, but its release date has not been reached. This beats
    /// <see cref="Installed"/> and <see cref="UpdateAvailable"/>: a player who already has
    /// a locked build is never offered an update they cannot yet play.
    /// </summary>
    /// <remarks>
    /// Added after <see cref="Running"/>, so every existing value keeps the number it was
    /// given and nothing that stored one of them needs to be re-read.
    /// </remarks>
    NotReleased,
}

/// <summary>One free-space question: how much room is there in this folder?</summary>
public interface IDiskSpace
{
    /// <summary>The number of bytes available in <paramref name="folder"/> for the current user.</summary>
    /// <remarks>
    /// Takes the folder and keeps everything else &#x2013; the drive's root and its
    /// filesystem type on Windows, <c>statvfs</c> on Linux &#x2013; behind the interface, so
    /// a test never has to mention a platform.
    /// </remarks>
    /// <exception cref="IOException">The folder is unreachable or has no readable drive.</exception>
    long AvailableBytes(string folder);
}
