namespace AlteTix.Games.Client.Core.Installs;

/// <summary>One snapshot of an in-flight install.</summary>
public sealed record InstallProgress(
    InstallPhase Phase, long BytesDone, long BytesTotal, int FilesDone, int FilesTotal);
