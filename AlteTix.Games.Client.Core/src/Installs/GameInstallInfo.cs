using CommunityToolkit.Mvvm.ComponentModel;

namespace AlteTix.Games.Client.Core.Installs;

/// <summary>
/// One game within a catalog as the launcher sees it: where it stands in the lifecycle,
/// how its download is going, and what it took to set up locally. Observable, so the UI binds to
/// it directly — progress, status text and the permitted actions.
/// </summary>
public sealed partial class GameInstallInfo(int gameId, string slug, string title) : ObservableObject
{
    /// <summary>The server's game id.</summary>
    public int GameId { get; } = gameId;

    [ObservableProperty] private string _slug = slug;
    [ObservableProperty] private string _title = title;

    /// <summary>
    /// Every Can* flag, IsBusy, IsInstalled, ShowProgress and ProgressText is derived from Status, so
    /// a new flag of that kind must be added to this list or bound controls will not refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(IsBusy), nameof(IsInstalled),
        nameof(CanInstall), nameof(CanUpdate), nameof(CanPlay), nameof(CanPause), nameof(CanResume),
        nameof(CanCancel), nameof(CanUninstall), nameof(CanRepair), nameof(ShowProgress), nameof(ProgressText))]
    private GameInstallStatus _status = GameInstallStatus.NotInstalled;

    /// <summary>
    /// BytesDone and BytesTotal feed both Percent and the byte text, so each raises both.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Percent), nameof(ProgressText))]
    private long _bytesDone;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Percent), nameof(ProgressText))]
    private long _bytesTotal;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressText))]
    private int _filesDone;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressText))]
    private int _filesTotal;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressText))]
    private double _bytesPerSecond;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private string? _error;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private string? _installedVersion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private string? _availableVersion;

    [ObservableProperty] private int? _availableReleaseId;
    [ObservableProperty] private string? _installFolder;

    /// <summary>
    /// True when the game has been installed before: after a failure it unlocks Update, Play,
    /// Repair and Uninstall instead of Install.
    /// </summary>
    public bool WasInstalledBefore { get; set; }

    /// <summary>Busy — a transfer or install plan is in flight, so other actions are blocked.</summary>
    public bool IsBusy =>
        Status is GameInstallStatus.Queued or GameInstallStatus.Checking
            or GameInstallStatus.Downloading or GameInstallStatus.Installing;

    /// <summary>Installed — play, repair or uninstall are meaningful.</summary>
    public bool IsInstalled => Status is GameInstallStatus.Installed or GameInstallStatus.UpdateAvailable
        or GameInstallStatus.Running;

    /// <summary>
    /// The "or" pattern binds before "&amp;&amp;", so this reads (NotInstalled or Failed) and not
    /// installed before; a NotInstalled game with WasInstalledBefore set offers no Install.
    /// </summary>
    public bool CanInstall => Status is GameInstallStatus.NotInstalled or GameInstallStatus.Failed
                              && !WasInstalledBefore;

    /// <summary>
    /// A failed attempt on a game that was installed before is retried as an update rather than an
    /// install.
    /// </summary>
    public bool CanUpdate => Status is GameInstallStatus.UpdateAvailable
                             || (Status is GameInstallStatus.Failed && WasInstalledBefore);

    public bool CanPlay => Status is GameInstallStatus.Installed or GameInstallStatus.UpdateAvailable
                           || (Status is GameInstallStatus.Failed && WasInstalledBefore);

    public bool CanPause => Status is GameInstallStatus.Queued or GameInstallStatus.Downloading;
    public bool CanResume => Status is GameInstallStatus.Paused;

    public bool CanCancel => Status is GameInstallStatus.Queued or GameInstallStatus.Checking
        or GameInstallStatus.Downloading or GameInstallStatus.Paused;

    /// <summary>
    /// Running counts as installed, so it is excluded here to keep Repair off while the game plays.
    /// </summary>
    public bool CanRepair => (IsInstalled && Status is not GameInstallStatus.Running)
                             || (Status is GameInstallStatus.Failed && WasInstalledBefore);

    public bool CanUninstall => Status is GameInstallStatus.Installed or GameInstallStatus.UpdateAvailable
                                || (Status is GameInstallStatus.Failed && WasInstalledBefore);

    public bool ShowProgress => Status is GameInstallStatus.Downloading or GameInstallStatus.Checking
        or GameInstallStatus.Installing or GameInstallStatus.Paused;

    /// <summary>Download progress 0–100, never above 100.</summary>
    public double Percent => BytesTotal > 0 ? Math.Clamp(BytesDone * 100.0 / BytesTotal, 0, 100) : 0;

    /// <summary>The one-line status under the title.</summary>
    public string StatusText => Status switch
    {
        GameInstallStatus.NotInstalled => "Not installed",
        GameInstallStatus.Queued => "Waiting to download",
        GameInstallStatus.Checking => "Checking files…",
        GameInstallStatus.Downloading => "Downloading",
        GameInstallStatus.Installing => "Installing…",
        GameInstallStatus.Paused => "Paused",
        GameInstallStatus.Installed => $"Installed · {InstalledVersion}",
        GameInstallStatus.UpdateAvailable => $"Update available · {InstalledVersion} → {AvailableVersion}",
        GameInstallStatus.Failed => "Problem: " + Error,
        GameInstallStatus.Running => "Playing now",
        GameInstallStatus.NotReleased => "Coming soon",
        _ => string.Empty,
    };

    /// <summary>
    /// Checking and Installing show their own text even when byte totals are known; speed and time
    /// left appear only while Downloading with a positive rate.
    /// </summary>
    public string ProgressText => Status switch
    {
        GameInstallStatus.Checking => $"Checking file {FilesDone} of {FilesTotal}",
        GameInstallStatus.Installing => "Putting files in place…",
        _ when BytesTotal > 0 => ByteFormat.Format(BytesDone) + " of " + ByteFormat.Format(BytesTotal)
                                 + (BytesPerSecond > 0 && Status == GameInstallStatus.Downloading
                                     ? $" · {ByteFormat.Format((long)BytesPerSecond)}/s · {Eta()} left"
                                     : string.Empty),
        _ => string.Empty,
    };

    /// <summary>
    /// Time left from remaining bytes over the current rate, with the rate floored at 1 byte/s to
    /// avoid dividing by zero. For example, 600 MB left at 10 MB/s is 60 s, shown as "1 min"; 0.4 s
    /// shows as "1 s", never "0 s".
    /// </summary>
    private string Eta()
    {
        // Integer subtraction first, then double division, so large byte counts do not lose
        // precision before the divide.
        double seconds = (BytesTotal - BytesDone) / Math.Max(1.0, BytesPerSecond);
        return seconds < 60 ? $"{Math.Max(1, (int)seconds)} s"
            : seconds < 3600 ? $"{(int)(seconds / 60)} min"
            : $"{seconds / 3600:0.0} h";
    }
}
