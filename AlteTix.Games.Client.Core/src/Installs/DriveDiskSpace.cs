namespace AlteTix.Games.Client.Core.Installs;

/// <summary>Free space on the drive that holds a folder.</summary>
public sealed class DriveDiskSpace : IDiskSpace
{
    public long AvailableBytes(string folder)
    {
        // Relative paths are resolved first so the root names an actual drive rather than an empty
        // string.
        string root = Path.GetPathRoot(Path.GetFullPath(folder))!;

        return new DriveInfo(root).AvailableFreeSpace;
    }
}
