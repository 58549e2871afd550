/*
 * Builds one test client: an in-process server plus the client's settings, auth session, API
 * client, image cache, install state, launcher and install manager, all on a unique temporary
 * folder. StartAsync wires the parts in dependency order and signs in unless told not to. The
 * other factories build more sessions, API clients, listeners or install managers on the same
 * server and folders. Small helpers cover navigation and confirmation, held HTTP requests, an
 * unused loopback address and polling waits.
 */
using System.Net;
using System.Net.Sockets;
using AlteTix.Games.Client.Core;
using AlteTix.Games.Client.Core.Auth;
using AlteTix.Games.Client.Core.Installs;
using AlteTix.Games.Client.Core.Notifications;
using AlteTix.Games.Client.Core.Settings;
using AlteTix.Games.Client.Core.ViewModels;
using AlteTix.Games.PlatformServer;

namespace AlteTix.Games.Tests;

/// <summary>
/// The stand-in server started in-process, and Core's classes joined to it the way the client's
/// Program.cs joins them, with temporary folders.
/// </summary>
public sealed class TestClient : IAsyncDisposable
{
    public required StandInServer.Running Server { get; init; }
    public required string Folder { get; init; }
    public InMemoryTokenStore Tokens { get; } = new();
    public TestNavigator Navigator { get; } = new();
    /// <summary>
    /// These are set by StartAsync before the client is returned, hence the null! start values.
    /// </summary>
    public AuthSession Session { get; private set; } = null!;
    public PlatformApiClient Api { get; private set; } = null!;
    public ImageCache Images { get; private set; } = null!;
    public SettingsStore Settings { get; private set; } = null!;
    public InstallStateStore States { get; private set; } = null!;
    public GameLauncher Launcher { get; private set; } = null!;
    public InstallManager Installs { get; private set; } = null!;
    /// <summary>
    /// Kept under Folder so DisposeAsync removes installed games as well.
    /// </summary>
    public string LibraryFolder => Path.Combine(Folder, "Games");
    public string QueueFile => Path.Combine(Folder, "download-queue.json");

    public static async Task<TestClient> StartAsync(int accessTokenSeconds = 300, string? signInAs = "ada@example.test", string password = "ada-pass-1")
    {
        // A GUID in the name keeps parallel tests from sharing folders.
        var folder = Path.Combine(Path.GetTempPath(), "altetix-client-" + Guid.NewGuid().ToString("N"));
        var client = new TestClient { Server = await StandInServer.StartAsync(accessTokenSeconds), Folder = folder };
        client.Settings = new SettingsStore(Path.Combine(folder, "settings.json"));
        // The library folder must be saved before the install manager is built, since the manager
        // reads settings.
        client.Settings.Save(new ClientSettings { LibraryFolder = client.LibraryFolder });
        // Order matters: ApiOn uses Session, and the launcher and install manager use Api, States
        // and Settings.
        client.Session = client.NewSession();
        client.Api = client.ApiOn(client.Server.Address);
        client.Images = new ImageCache(new HttpClient { BaseAddress = client.Server.Address }, Path.Combine(folder, "images"));
        client.States = new InstallStateStore(Path.Combine(folder, "installs"));
        client.Launcher = new GameLauncher(client.Api, new SystemProcessStarter());
        client.Installs = client.NewInstallManager();
        // Passing null as signInAs leaves the client signed out.
        if (signInAs is not null)
            Assert.True((await client.Session.SignInAsync(signInAs, password)).Succeeded);
        return client;
    }

    /// <summary>A session on a plain client pinned to the server, sharing this client's token store.</summary>
    public AuthSession NewSession(ITokenStore? tokens = null)
        => new(new HttpClient { BaseAddress = Server.Address, Timeout = TimeSpan.FromSeconds(15) }, tokens ?? Tokens, TimeProvider.System);

    /// <summary>
    /// The inner handler lets a test slip something like HoldingHandler under the auth handler; the
    /// session defaults to this client's.
    /// </summary>
    public PlatformApiClient ApiOn(Uri address, AuthSession? session = null, HttpMessageHandler? inner = null)
        => new(new HttpClient(new AuthenticatedHttpHandler(session ?? Session) { InnerHandler = inner ?? new HttpClientHandler() })
        {
            BaseAddress = address,
            Timeout = TimeSpan.FromSeconds(15),
        });

    public NotificationListener NewListener(AuthSession? session = null)
    {
        var owner = session ?? Session;
        // The token is asked for on each use, so the listener follows the session's refreshes.
        return new NotificationListener(Server.Address, () => owner.GetAccessTokenAsync());
    }

    /// <summary>The install stack of Program.cs; a new one on the same folders stands for a restart.</summary>
    public InstallManager NewInstallManager(string? publicKeyPem = null)
    {
        // The limiter starts from the speed saved at the moment the manager is built.
        var limiter = new BandwidthLimiter(Settings.Load().MaxDownloadMbps);
        // An infinite timeout keeps long downloads from being cut off by HttpClient's default
        // timeout.
        var downloads = new HttpClient(new AuthenticatedHttpHandler(Session) { InnerHandler = new HttpClientHandler() })
        {
            BaseAddress = Server.Address,
            Timeout = Timeout.InfiniteTimeSpan,
        };
        // The launcher's IsRunning is passed as a delegate, so the installer can check the
        // launcher's current state. Downloads go to a downloads folder that a later manager on the
        // same folders also uses.
        var installer = new GameInstaller(Api, new BlobDownloader(downloads, limiter),
            new ManifestTrust(publicKeyPem ?? new ClientOptions().EffectiveManifestPublicKey), States, new DriveDiskSpace(),
            Path.Combine(Folder, "downloads"), Launcher.IsRunning);
        // InlineDispatcher is passed where the manager takes its dispatcher.
        return new InstallManager(installer, Launcher, States, Settings, limiter, new InlineDispatcher(), QueueFile);
    }

    /// <summary>A loopback address where nothing listens.</summary>
    public static Uri DeadAddress()
    {
        // Port 0 lets the system pick a free port, which is read back and released, so nothing
        // listens there afterwards.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return new Uri($"http://127.0.0.1:{port}/");
    }

    /// <summary>
    /// Polls every 50 ms and fails the test with an assertion once the deadline passes.
    /// </summary>
    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "Timed out waiting for the condition.");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The server is stopped before the folder is removed; an IOException during the delete is
        // ignored.
        await Server.DisposeAsync();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}

/// <summary>The tests' navigator: records where the view models sent the player and answers confirmations.</summary>
public sealed class TestNavigator : IClientNavigator
{
    /// <summary>
    /// The answer every confirmation gets; messages are recorded in order.
    /// </summary>
    public bool ConfirmAnswer { get; set; } = true;
    public List<string> Confirmations { get; } = [];
    public string? ShownSlug { get; private set; }

    public void ShowLibrary() => ShownSlug = null;
    public void ShowGameDetails(string slug) => ShownSlug = slug;
    public void OpenInBrowser(Uri address) { }
    public void OpenFolder(string folder) { }

    public Task<bool> ConfirmAsync(string title, string message, string confirmText)
    {
        Confirmations.Add(message);
        return Task.FromResult(ConfirmAnswer);
    }
}

/// <summary>Holds every request whose path ends with the given text until <see cref="Release"/>, so a test chooses which answer comes last.</summary>
public sealed class HoldingHandler(string pathEnd) : DelegatingHandler(new HttpClientHandler())
{
    /// <summary>
    /// RunContinuationsAsynchronously stops completing these sources from running the awaiting code
    /// inline on the caller's thread.
    /// </summary>
    private readonly TaskCompletionSource _reached = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _released = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Completes when the first held request arrives.</summary>
    public Task Reached => _reached.Task;

    public void Release() => _released.TrySetResult();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Requests that do not match go straight through.
        if (request.RequestUri!.AbsolutePath.EndsWith(pathEnd))
        {
            // TrySetResult because later matching requests reach this line again after the source
            // has completed.
            _reached.TrySetResult();
            // Once released, the source stays completed, so every later matching request passes
            // without waiting.
            await _released.Task;
        }
        return await base.SendAsync(request, cancellationToken);
    }
}
