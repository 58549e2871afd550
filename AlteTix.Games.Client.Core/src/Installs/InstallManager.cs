using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using AlteTix.Games.Client.Core.Settings;
using AlteTix.Games.Contracts;

namespace AlteTix.Games.Client.Core.Installs;

/// <summary>
/// Keeps track of installed games and runs installs one download at a time.
/// Jobs queue up and run one after another. The queue is saved to disk, so it
/// survives closing the launcher.
/// </summary>
public sealed class InstallManager
{
    private readonly GameInstaller _installer;
    private readonly GameLauncher _launcher;
    private readonly InstallStateStore _states;
    private readonly SettingsStore _settings;
    private readonly BandwidthLimiter _limiter;
    private readonly IUiDispatcher _dispatcher;
    private readonly string _queueFile;
    private readonly Dictionary<int, GameInstallInfo> _games = new();
    private readonly List<QueuedJob> _queue = new();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly object _gate = new();
    private readonly object _saveGate = new();
    private CancellationTokenSource? _currentJob;
    private int? _currentGameId;
    private Task? _worker;

    public InstallManager(GameInstaller installer, GameLauncher launcher, InstallStateStore states,
        SettingsStore settings, BandwidthLimiter limiter, IUiDispatcher dispatcher, string queueFile)
    {
        _installer = installer;
        _launcher = launcher;
        _states = states;
        _settings = settings;
        _limiter = limiter;
        _dispatcher = dispatcher;
        _queueFile = queueFile;

        _launcher.GameExited += (_, e) =>
        {
            OnGameExited(e);
        };

        // Installed games are loaded before any library refresh, so their versions and folders are
        // known from the start.
        foreach (var installed in _states.LoadAll())
            ApplyInstalled(Get(installed.GameId, installed.Slug, installed.Title), installed);
    }

    /// <summary>Every game the player has installed, has been offered, or has downloaded.</summary>
    public ObservableCollection<GameInstallInfo> Downloads { get; } = new();

    /// <summary>Raised with the game that just finished an install or update.</summary>
    public event EventHandler<GameInstallInfo>? InstallCompleted;

    /// <summary>Raised when an installed game closes.</summary>
    public event EventHandler<GameExitedEventArgs>? GameExited;

    /// <summary>The shared state for a game, created the first time anything mentions it.</summary>
    public GameInstallInfo Get(int gameId, string slug, string title)
    {
        lock (_gate)
        {
            // Each game id maps to exactly one info object, so the library, the queue and the
            // download list all update the same instance.
            if (!_games.TryGetValue(gameId, out var info))
            {
                info = new GameInstallInfo(gameId, slug, title);
                _games[gameId] = info;
            }
            return info;
        }
    }

    /// <summary>Start the worker that runs queued installs. Call once at startup.</summary>
    public void Start()
    {
        // Calling Start again does nothing, so only one worker ever runs jobs.
        if (_worker is not null) return;
        // Restored jobs keep their saved Paused flag, so a download paused before closing stays
        // paused after a restart.
        foreach (var job in LoadQueue())
        {
            var info = Get(job.GameId, job.Slug, job.Title);
            AddJob(info, job.Mode, job.Paused);
        }
        _worker = Task.Run(WorkAsync);
    }

    /// <summary>Called after the game list refreshes: spots games whose newest version is on disk.</summary>
    public void RefreshFromLibrary(IEnumerable<LibraryItem> library)
    {
        var settings = _settings.Load();
        foreach (var item in library)
        {
            var info = Get(item.GameId, item.Slug, item.Title);
            info.Title = item.Title;
            info.Slug = item.Slug;
            info.AvailableReleaseId = item.CurrentReleaseId;
            info.AvailableVersion = item.CurrentVersion;

            // A game that is busy, paused, running or failed keeps its status, so a library
            // refresh does not hide an active or failed job.
            if (info.IsBusy || info.Status is GameInstallStatus.Paused or GameInstallStatus.Running or GameInstallStatus.Failed) continue;

            var installed = _states.Load(item.GameId);
            if (installed is null)
            {
                info.Status = item.CurrentReleaseId is null ? GameInstallStatus.NotReleased : GameInstallStatus.NotInstalled;
            }
            else
            {
                ApplyInstalled(info, installed);
                if (item.CurrentReleaseId is { } release && release != installed.ReleaseId)
                {
                    info.Status = GameInstallStatus.UpdateAvailable;
                    // AddJob ignores a game that is already queued, so repeated refreshes never
                    // queue the same update twice.
                    if (settings.AutoUpdateGames) Install(info);
                }
            }
        }
    }

    /// <summary>Download a game, or update it to the newest release.</summary>
    public void Install(GameInstallInfo info) => AddJob(info, InstallMode.InstallOrUpdate, paused: false);

    /// <summary>Check an installed game's files and download anything that changed.</summary>
    public void Repair(GameInstallInfo info) => AddJob(info, InstallMode.Repair, paused: false);

    /// <summary>Stop getting more of this game, keeping what has already been downloaded.</summary>
    public void Pause(GameInstallInfo info)
    {
        lock (_gate)
        {
            var queued = _queue.FirstOrDefault(j => j.GameId == info.GameId);
            if (queued is null) return;
            queued.Paused = true;
            // Only the job that is running has a token to cancel. A queued job is held back just
            // by its Paused flag.
            if (_currentGameId == info.GameId) _currentJob?.Cancel();
        }
        info.Status = GameInstallStatus.Paused;
        info.BytesPerSecond = 0;
        SaveQueue();
    }

    /// <summary>Carry on where an interrupted download left off.</summary>
    public void Resume(GameInstallInfo info)
    {
        lock (_gate)
        {
            var queued = _queue.FirstOrDefault(j => j.GameId == info.GameId);
            if (queued is null) return;
            queued.Paused = false;
        }
        info.Status = GameInstallStatus.Queued;
        SaveQueue();
        // This wakes the worker in case it is idle and waiting for a signal.
        _signal.Release();
    }

    /// <summary>Stop getting this game and drop it from the list, keeping any partial download.</summary>
    public void Cancel(GameInstallInfo info)
    {
        lock (_gate)
        {
            // The job leaves the queue before its token is cancelled, so the worker finds no entry
            // to run again.
            _queue.RemoveAll(j => j.GameId == info.GameId);
            if (_currentGameId == info.GameId) _currentJob?.Cancel();
        }
        SaveQueue();
        _dispatcher.Post(() => Downloads.Remove(info));
        // The game's status goes back to what its saved install state says, or to NotInstalled if
        // there is none.
        RestoreRestingStatus(info);
    }

    /// <summary>Remove an installed game's files. Returns an error message, or null on success.</summary>
    public string? Uninstall(GameInstallInfo info)
    {
        // Files cannot be removed while a job may be writing to them.
        if (info.IsBusy) return "Wait for the download to finish or cancel it first.";
        var error = _installer.Uninstall(info.GameId, _settings.Load().LibraryFolder);
        if (error is null)
        {
            info.InstalledVersion = null;
            info.InstallFolder = null;
            info.WasInstalledBefore = false;
            info.Status = info.AvailableReleaseId is null ? GameInstallStatus.NotReleased : GameInstallStatus.NotInstalled;
        }
        return error;
    }

    /// <summary>Start an installed game; returns an error message, or null on success and sets the Running status.</summary>
    public async Task<string?> PlayAsync(GameInstallInfo info)
    {
        var installed = _states.Load(info.GameId);
        if (installed is null) return "The game is not installed.";
        var error = await _launcher.LaunchAsync(installed);
        if (error is null) info.Status = GameInstallStatus.Running;
        return error;
    }

    /// <summary>True while the game is running.</summary>
    public bool IsRunning(int gameId) => _launcher.IsRunning(gameId);

    /// <summary>Apply the saved transfer-rate limit.</summary>
    public void ApplySettings() => _limiter.SetLimit(_settings.Load().MaxDownloadMbps);

    /// <summary>Wait until the queue has nothing left to do.</summary>
    public async Task WhenIdleAsync(TimeSpan timeout)
    {
        var stop = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < stop)
        {
            lock (_gate)
            {
                // Paused jobs count as idle, because the worker never takes them until they are
                // resumed.
                if (_currentGameId is null && _queue.All(j => j.Paused)) return;
            }
            await Task.Delay(50);
        }
        throw new TimeoutException("The install queue did not finish in time.");
    }

    private void AddJob(GameInstallInfo info, InstallMode mode, bool paused)
    {
        lock (_gate)
        {
            if (_queue.Any(j => j.GameId == info.GameId)) return;
            _queue.Add(new QueuedJob(info.GameId, info.Slug, info.Title, mode) { Paused = paused });
        }
        // This is recorded before the job runs, while the old install state is still the one on
        // disk.
        info.WasInstalledBefore = _states.Load(info.GameId) is not null;
        info.Error = null;
        info.BytesDone = 0;
        info.BytesTotal = 0;
        info.Status = paused ? GameInstallStatus.Paused : GameInstallStatus.Queued;
        _dispatcher.Post(() =>
        {
            if (!Downloads.Contains(info)) Downloads.Add(info);
        });
        SaveQueue();
        _signal.Release();
    }

    // --- Worker -------------------------------------------------------------

    private async Task WorkAsync()
    {
        while (true)
        {
            await _signal.WaitAsync();
            // One signal can stand for several jobs, and several signals can find nothing left to
            // take. The inner loop drains every runnable job, so extra releases only cost an empty
            // check.
            while (TryTakeNext(out var job, out var cancellation))
            {
                // A failed save or a throwing InstallCompleted handler must not end the worker, or
                // no install would run again.
                try
                {
                    await RunJobAsync(job, cancellation);
                }
                catch (Exception e)
                {
                    Trace.TraceError($"Install of game {job.GameId} failed after it ran: {e}");
                }
            }
        }
    }

    private bool TryTakeNext(out QueuedJob job, out CancellationTokenSource cancellation)
    {
        lock (_gate)
        {
            // Any job not marked Paused can be taken, so a resumed job goes back to its original
            // place in the queue rather than to the end.
            job = _queue.FirstOrDefault(j => !j.Paused)!;
            cancellation = new CancellationTokenSource();
            if (job is null) return false;
            // _currentJob and _currentGameId are set under the same lock that Pause and Cancel
            // take, so they always see which game is running and can cancel its token.
            _currentJob = cancellation;
            _currentGameId = job.GameId;
            return true;
        }
    }

    private async Task RunJobAsync(QueuedJob job, CancellationTokenSource cancellation)
    {
        var info = Get(job.GameId, job.Slug, job.Title);
        var speed = new SpeedMeter();
        // The rate limit is read again for each job, so a changed setting applies from the next
        // download.
        ApplySettings();

        InstallResult? result = null;
        try
        {
            result = await _installer.RunAsync(
                new InstallRequest(job.GameId, job.Slug, job.Title, _settings.Load().LibraryFolder, job.Mode),
                new SynchronousProgress<InstallProgress>(p => ReportProgress(info, p, speed)),
                cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Paused or cancelled while downloading; fall through to leave a coherent state.
        }
        catch (Exception e)
        {
            Trace.TraceError($"Install of game {job.GameId} failed: {e}");
            // Only file, access, data and network errors pass their message to the player.
            // Anything else gets a generic text, and the full detail goes to the trace.
            result = InstallResult.Failed(e is IOException or UnauthorizedAccessException or InvalidDataException or HttpRequestException
                ? e.Message
                : "Something went wrong. Try again; the download continues where it stopped.");
        }
        finally
        {
            // The running game is cleared before the job leaves the queue, so WhenIdleAsync cannot
            // see an empty queue while a job is still marked as current.
            lock (_gate)
            {
                _currentJob = null;
                _currentGameId = null;
            }
            cancellation.Dispose();
        }

        // A paused job keeps its queue entry and its saved Paused flag. A cancelled job was
        // already removed by Cancel, so there is nothing left to do here.
        if (result is null) return; // Paused or cancelled while running.
        // Both successful and failed jobs leave the queue. A failed game shows Failed until the
        // player installs or repairs it again.
        lock (_gate) _queue.RemoveAll(j => j.GameId == job.GameId);
        SaveQueue();
        info.BytesPerSecond = 0;

        if (result.Succeeded && result.Installed is not null)
        {
            ApplyInstalled(info, result.Installed);
            _dispatcher.Post(() => Downloads.Remove(info));
            InstallCompleted?.Invoke(this, info);
        }
        else
        {
            info.Error = result.Error;
            info.Status = GameInstallStatus.Failed;
        }
    }

    private static void ReportProgress(GameInstallInfo info, InstallProgress progress, SpeedMeter speed)
    {
        // Reports can still arrive after Pause has cancelled the token. Without this check they
        // would overwrite Paused with Downloading.
        if (info.Status == GameInstallStatus.Paused) return; // the player asked to stop; keep it that way
        info.Status = progress.Phase switch
        {
            InstallPhase.Checking => GameInstallStatus.Checking,
            InstallPhase.Installing => GameInstallStatus.Installing,
            _ => GameInstallStatus.Downloading
        };
        info.BytesTotal = progress.BytesTotal;
        info.BytesDone = progress.BytesDone;
        info.FilesDone = progress.FilesDone;
        info.FilesTotal = progress.FilesTotal;
        if (progress.Phase == InstallPhase.Downloading)
        {
            // Sample returns null for reports too close together, so the last known rate stays
            // shown until a new one is ready.
            if (speed.Sample(progress.BytesDone) is { } rate) info.BytesPerSecond = rate;
        }
    }

    private void OnGameExited(GameExitedEventArgs e)
    {
        GameInstallInfo? info;
        lock (_gate) _games.TryGetValue(e.GameId, out info);
        if (info is not null) RestoreRestingStatus(info);
        GameExited?.Invoke(this, e);
    }

    private void RestoreRestingStatus(GameInstallInfo info)
    {
        var installed = _states.Load(info.GameId);
        if (installed is null)
        {
            info.Status = GameInstallStatus.NotInstalled;
            info.BytesDone = 0;
            info.BytesTotal = 0;
            return;
        }
        ApplyInstalled(info, installed);
    }

    private static void ApplyInstalled(GameInstallInfo info, InstalledGame installed)
    {
        info.InstalledVersion = installed.Version;
        info.InstallFolder = installed.InstallFolder;
        info.WasInstalledBefore = true;
        info.Error = null;
        info.Status = info.AvailableReleaseId is { } release && release != installed.ReleaseId
            ? GameInstallStatus.UpdateAvailable
            : GameInstallStatus.Installed;
    }

    private void SaveQueue()
    {
        List<QueuedJob> snapshot;
        // Saves run one at a time, each writing the copy it took, so two threads never write the
        // file at once and an older copy never overwrites a newer one.
        lock (_saveGate)
        {
            // The queue is copied under _gate and written to disk outside it. The `with` copy
            // carries Paused along, so later changes to the flag cannot touch the copy being
            // serialized.
            lock (_gate) snapshot = _queue.Select(j => j with { }).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(_queueFile)!);
            File.WriteAllText(_queueFile, JsonSerializer.Serialize(snapshot));
        }
    }

    private IReadOnlyList<QueuedJob> LoadQueue()
    {
        try
        {
            // A missing, empty or unreadable queue file starts an empty queue instead of stopping
            // startup.
            return File.Exists(_queueFile)
                ? JsonSerializer.Deserialize<List<QueuedJob>>(File.ReadAllText(_queueFile)) ?? []
                : [];
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private sealed record QueuedJob(int GameId, string Slug, string Title, InstallMode Mode)
    {
        /// <summary>A queued download is stopped and kept until the player resumes it.</summary>
        public bool Paused { get; set; }
    }

    /// <summary>A progress sink that calls back inline, unlike <see cref="Progress{T}"/> which posts its reports.</summary>
    private sealed class SynchronousProgress<T> : IProgress<T>
    {
        private Action<T> _report;

        /// <param name="report">What to do with each progress report.</param>
        public SynchronousProgress(Action<T> report) => _report = report;

        /// <inheritdoc />
        public void Report(T value) => _report(value);
    }

    /// <summary>Turns a running byte count into a steady transfer rate.</summary>
    private sealed class SpeedMeter
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Queue<(double Time, long Bytes)> _samples = new();

        /// <summary>The current transfer rate in bytes per second, or null until there is enough to go on.</summary>
        public double? Sample(long bytes)
        {
            lock (_samples)
            {
                var now = _clock.Elapsed.TotalSeconds;
                // Ignore reports that come closer together than a quarter of a second.
                if (_samples.Count > 0 && now - _samples.Last().Time < 0.25) return null;
                _samples.Enqueue((now, bytes));
                // Average over roughly the last two seconds.
                while (_samples.Count > 2 && now - _samples.Peek().Time > 2) _samples.Dequeue();
                // The rate is taken from the oldest kept sample. For example, a sample of 0 bytes
                // at 0 s and one of 5,000,000 bytes at 1 s give 5,000,000 bytes per second.
                var (firstTime, firstBytes) = _samples.Peek();
                // A span under 0.2 s, such as after the very first sample, gives no rate. The
                // result is clamped to zero in case the byte count goes down.
                return now - firstTime < 0.2 ? null : Math.Max(0, (bytes - firstBytes) / (now - firstTime));
            }
        }
    }
}
