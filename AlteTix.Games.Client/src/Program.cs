using System.Windows.Interop;

using AlteTix.Games.Client.Core;
using AlteTix.Games.Client.Core.Auth;
using AlteTix.Games.Client.Core.Installs;
using AlteTix.Games.Client.Core.Notifications;
using AlteTix.Games.Client.Core.Settings;
using AlteTix.Games.Client.Core.ViewModels;

using AlteTix.Games.Client.Services;
using AlteTix.Games.Client.Views;
using AlteTix.Games.Client.ViewModels;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

using Velopack;

namespace AlteTix.Games.Client;

/// <summary>
/// Composition root for the client; named HTTP clients keep auth, media and download traffic apart
/// so only some go through the token-attaching handler.
/// </summary>
public static class Program
{
    private const string AuthHttpClient = "auth";
    private const string MediaHttpClient = "media";
    private const string DownloadHttpClient = "downloads";

    // Single-instance lifecycle is owned here rather than left entirely to WPF: a second
    // launch doesn't start again but raises the running app's window instead.
    [STAThread]
    public static void Main(string[] args)
    {
        // Before anything else: Velopack hooks OS callbacks (e.g. a just-applied update's
        // restart handshake) and must run on every start.
        VelopackApp.Build().Run();

        // Declared before the single-instance callback so the lambda can raise the window once it
        // exists; until then a second launch's signal does nothing.
        MainWindow? window = null;
        using var instance = SingleInstance.TryAcquire(() => window?.Dispatcher.InvokeAsync(window.ShowFromTray));
        // Returning here also skips the host, so nothing below runs twice.
        if (instance is null) return; // another instance is already running and has been raised

        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });

        // Options bind from the "Platform" section, so a key like Platform:ServerUrl sets
        // ClientOptions.ServerUrl.
        builder.Services.Configure<ClientOptions>(builder.Configuration.GetSection("Platform"));
        builder.Services.AddSingleton(TimeProvider.System);

        // Derive the configured server's default paths before any of the clients below
        // are constructed.
        ClientPaths.UseServer(builder.Configuration["Platform:ServerUrl"] ?? new ClientOptions().ServerUrl);

        // A separate client for auth (sign-in / refresh) that must never go through the
        // token-attaching handler below -- otherwise every attempt to get a new token
        // would itself require one, which it doesn't have while signed out.
        builder.Services.AddHttpClient(AuthHttpClient, ConfigureServer);

        builder.Services.AddSingleton<ITokenStore, DpapiTokenStore>();
        builder.Services.AddSingleton(services => new AuthSession(
            services.GetRequiredService<IHttpClientFactory>().CreateClient(AuthHttpClient),
            services.GetRequiredService<ITokenStore>(),
            services.GetRequiredService<TimeProvider>()));

        // Transient because the HTTP client factory builds a fresh handler per client pipeline;
        // one handler instance cannot sit in two pipelines.
        builder.Services.AddTransient<AuthenticatedHttpHandler>();

        builder.Services.AddHttpClient<PlatformApiClient>(ConfigureServer)
            .AddHttpMessageHandler<AuthenticatedHttpHandler>();

        // A separate client for media (cover art), without the token-attaching handler.
        builder.Services.AddHttpClient(MediaHttpClient, ConfigureServer);

        // The disk cache for the above.
        builder.Services.AddSingleton(services => new ImageCache(
            services.GetRequiredService<IHttpClientFactory>().CreateClient(MediaHttpClient),
            ClientPaths.ImageCacheFolder));

        // Uses the same base address as the other clients, then replaces the 15-second timeout set
        // by ConfigureServer; the order matters, since setting the timeout first would be
        // overwritten.
        builder.Services.AddHttpClient(DownloadHttpClient, (services, http) =>
        {
            ConfigureServer(services, http);
            http.Timeout = Timeout.InfiniteTimeSpan; // a large download can exceed any fixed
                                                     // API timeout
        }).AddHttpMessageHandler<AuthenticatedHttpHandler>();

        // The cap is read from saved settings once, when the limiter is first resolved.
        builder.Services.AddSingleton(services => new BandwidthLimiter(
            services.GetRequiredService<SettingsStore>().Load().MaxDownloadMbps));

        builder.Services.AddSingleton(services => new BlobDownloader(
            services.GetRequiredService<IHttpClientFactory>().CreateClient(DownloadHttpClient),
            services.GetRequiredService<BandwidthLimiter>()));

        // The public key that install manifests are verified against.
        builder.Services.AddSingleton(services => new ManifestTrust(
            services.GetRequiredService<IOptions<ClientOptions>>().Value.EffectiveManifestPublicKey));

        builder.Services.AddSingleton(_ => new InstallStateStore(ClientPaths.InstallsFolder));
        builder.Services.AddSingleton<IDiskSpace, DriveDiskSpace>();
        builder.Services.AddSingleton<IGameProcessStarter, SystemProcessStarter>();
        builder.Services.AddSingleton<GameLauncher>();
        // The launcher's IsRunning is passed as a check, so the installer can ask whether a game
        // is running without holding the launcher itself.
        builder.Services.AddSingleton(s => new GameInstaller(
            s.GetRequiredService<PlatformApiClient>(),
            s.GetRequiredService<BlobDownloader>(),
            s.GetRequiredService<ManifestTrust>(),
            s.GetRequiredService<InstallStateStore>(),
            s.GetRequiredService<IDiskSpace>(),
            ClientPaths.DownloadsFolder,
            s.GetRequiredService<GameLauncher>().IsRunning));
        // WPF-layer implementation of the Core's dispatcher abstraction.
        builder.Services.AddSingleton<IUiDispatcher, WpfDispatcher>();

        builder.Services.AddSingleton(services => new InstallManager(
            services.GetRequiredService<GameInstaller>(),
            services.GetRequiredService<GameLauncher>(),
            services.GetRequiredService<InstallStateStore>(),
            services.GetRequiredService<SettingsStore>(),
            services.GetRequiredService<BandwidthLimiter>(),
            services.GetRequiredService<IUiDispatcher>(),
            ClientPaths.DownloadQueueFile));

        builder.Services.AddSingleton<GameUpdateWatcher>();
        // The token is fetched through a delegate on each request, so the listener gets the
        // session's current token rather than one captured at construction.
        builder.Services.AddSingleton(services =>
        {
            var session = services.GetRequiredService<AuthSession>();
            return new NotificationListener(
                new Uri(services.GetRequiredService<IOptions<ClientOptions>>().Value.ServerUrl),
                () => session.GetAccessTokenAsync());
        });
        builder.Services.AddSingleton<AchievementToasts>();
        builder.Services.AddSingleton<FriendUpdates>();
        builder.Services.AddSingleton<SettingsStore>();
        builder.Services.AddSingleton<StartupRegistration>();
        builder.Services.AddSingleton<UpdateService>();

        builder.Services.AddSingleton<WpfNavigator>();
        // Both registrations resolve the same WpfNavigator, so the interface and the concrete type
        // share one instance.
        builder.Services.AddSingleton<IClientNavigator>(services => services.GetRequiredService<WpfNavigator>());

        builder.Services.AddSingleton<ShellViewModel>();
        builder.Services.AddSingleton<MainWindow>();
        builder.Services.AddSingleton<SignInViewModel>();
        builder.Services.AddSingleton<SignInPage>();
        builder.Services.AddSingleton<LibraryViewModel>();
        builder.Services.AddSingleton<LibraryPage>();
        builder.Services.AddSingleton<GameDetailsViewModel>();
        builder.Services.AddSingleton<GameDetailsPage>();
        builder.Services.AddSingleton<DownloadsViewModel>();
        builder.Services.AddSingleton<DownloadsPage>();
        builder.Services.AddSingleton<FriendsViewModel>();
        builder.Services.AddSingleton<FriendsPage>();
        builder.Services.AddSingleton<SettingsViewModel>();
        builder.Services.AddSingleton<SettingsPage>();

        using var host = builder.Build();
        // The host starts before the WPF app so its services are running when the window and pages
        // are resolved.
        host.Start();

        // Closing the last window does not end the process, which lets the app stay in the tray;
        // the app has to shut down explicitly.
        var app = new App { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        app.InitializeComponent();

        window = host.Services.GetRequiredService<MainWindow>();

        // Started with the minimized argument rather than opened deliberately by the user:
        // the window is not shown, only its handle is created, and update checks begin.
        if (args.Contains("--minimized"))
        {
            // Creating the handle without showing the window lets it receive messages, such as a
            // second launch raising it, while hidden.
            new WindowInteropHelper(window).EnsureHandle();
            host.Services.GetRequiredService<UpdateService>().Start();
            app.Run();
        }
        else
        {
            // Here the update service is not started by this method; only the minimized path
            // starts it.
            app.Run(window);
        }

        // Synchronous stop: wait for the host's services to stop before the process exits.
        host.StopAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Shared by the named clients: every one targets ServerUrl and gets a 15-second timeout unless
    /// changed afterwards.
    /// </summary>
    private static void ConfigureServer(IServiceProvider services, HttpClient http)
    {
        var options = services.GetRequiredService<IOptions<ClientOptions>>().Value;
        http.BaseAddress = new Uri(options.ServerUrl);
        http.Timeout = TimeSpan.FromSeconds(15);
    }
}
