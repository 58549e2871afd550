// Stand-in for the platform server: answers the routes the client and the sample game call, on
// loopback only, from the data in data/. Not the real server: no identity system, no database.
using System.Security.Claims;
using System.Text.RegularExpressions;
using AlteTix.Games.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace AlteTix.Games.PlatformServer;

public static partial class StandInServer
{
    public static Task Main(string[] args) => Build(args, dataFolder: null).RunAsync();

    /// <summary>
    /// Starts the server on a free loopback port with its own copy of the data, for tests. The
    /// copy's folder is <see cref="Running.DataFolder"/>: a release copied into it is published.
    /// </summary>
    public static async Task<Running> StartAsync(int accessTokenSeconds = 300)
    {
        var data = Path.Combine(Path.GetTempPath(), "altetix-standin-" + Guid.NewGuid().ToString("N"));
        CopyFolder(Path.Combine(AppContext.BaseDirectory, "data"), data);
        var app = Build(["--urls", "http://127.0.0.1:0", "--AccessTokenSeconds", accessTokenSeconds.ToString()], data);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new Running(app, new Uri(address), data);
    }

    public sealed record Running(WebApplication App, Uri Address, string DataFolder) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await App.DisposeAsync();
            Directory.Delete(DataFolder, recursive: true);
        }
    }

    public static void CopyFolder(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    public static WebApplication Build(string[] args, string? dataFolder)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        dataFolder ??= Path.Combine(builder.Environment.ContentRootPath, "data");
        builder.Services.AddSignalR();
        builder.Services.AddSingleton(new Releases(dataFolder));
        builder.Services.AddSingleton(services => new PlatformState(
            dataFolder,
            builder.Configuration.GetValue("AccessTokenSeconds", 300),
            services.GetRequiredService<Microsoft.AspNetCore.SignalR.IHubContext<NotificationsHub>>()));

        var app = builder.Build();
        foreach (var url in app.Urls.Concat(builder.Configuration["urls"]?.Split(';') ?? []))
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback)
                throw new InvalidOperationException("The stand-in server listens on loopback only: " + url);
        }

        var state = app.Services.GetRequiredService<PlatformState>();
        var releases = app.Services.GetRequiredService<Releases>();

        app.MapGet(ApiRoutes.Health, () => "Healthy");
        app.MapGet("/media/{name}", (string name) =>
        {
            var path = Path.Combine(dataFolder, "media", Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
        });

        app.MapPost(ApiRoutes.Login, (LoginRequest request) =>
        {
            var (tokens, refusal) = state.Login(request);
            return tokens is not null ? Results.Ok(tokens) : Results.Problem(detail: refusal, statusCode: 401);
        });
        app.MapPost(ApiRoutes.Refresh, (RefreshRequest request) =>
            state.Refresh(request.RefreshToken) is { } tokens ? Results.Ok(tokens) : Results.Unauthorized());

        // The hub takes the access token from the query (WebSockets) or the bearer header.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments(NotificationHub.Path))
            {
                var user = state.UserForAccessToken(context.Request.Query["access_token"].FirstOrDefault() ?? Bearer(context));
                if (user is null)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.Id)], "stand-in"));
            }
            await next();
        });
        app.MapHub<NotificationsHub>(NotificationHub.Path);

        MapPlayerRoutes(app.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            var user = state.UserForAccessToken(Bearer(context.HttpContext));
            if (user is null) return Results.Unauthorized();
            context.HttpContext.Items[nameof(SeedUser)] = user;
            return await next(context);
        }), state, releases);

        app.MapPost("/api/v1/sdk/achievements/{apiName}/unlock", async (
            string apiName,
            [FromHeader(Name = SdkRoutes.LaunchTokenHeader)] string? launchToken,
            [FromHeader(Name = SdkRoutes.GameIdHeader)] int? gameId) =>
        {
            var session = gameId is { } id ? state.SessionForLaunchToken(launchToken, id) : null;
            if (session is null) return Results.Unauthorized();
            var game = state.Game(session.GameId)!;
            var achievement = game.Achievements.FirstOrDefault(a => a.ApiName == apiName);
            return achievement is null ? Results.NotFound() : Results.Ok(await state.UnlockAsync(session.UserId, game, achievement));
        });

        return app;
    }

    private static void MapPlayerRoutes(RouteGroupBuilder api, PlatformState state, Releases releases)
    {
        static SeedUser Me(HttpContext context) => (SeedUser)context.Items[nameof(SeedUser)]!;

        api.MapGet(ApiRoutes.Me, (HttpContext c) => state.Me(Me(c)));
        api.MapGet(ApiRoutes.Library, (HttpContext c) => state.Library(Me(c).Id, releases));

        api.MapGet(ApiRoutes.Catalogue + "/{slug}", (string slug) =>
        {
            if (state.Game(slug) is not { } game) return Results.NotFound();
            var release = releases.Newest(game.Id);
            return Results.Ok(new GameDetails(game.Id, game.Slug, game.Title, game.ShortDescription, game.Description,
                game.CoverUrl, game.ScreenshotUrls, game.Tags, game.DeveloperName, game.PublishedUtc,
                release?.Version, release?.TotalBytes));
        });

        api.MapGet("/api/v1/games/{id:int}/releases/current/manifest", (int id, HttpContext c) =>
            state.Owns(Me(c).Id, id) && releases.Newest(id) is { } release
                ? Results.Ok(releases.Sign(release))
                : Results.NotFound());

        api.MapGet("/api/v1/blobs/{sha256}", (string sha256) =>
            HashPattern().IsMatch(sha256) && releases.FindBlob(sha256) is { } path
                ? Results.File(path, "application/octet-stream", enableRangeProcessing: true)
                : Results.NotFound());

        api.MapPost("/api/v1/games/{id:int}/launch", async (int id, HttpContext c) =>
            state.Owns(Me(c).Id, id) && releases.Newest(id) is { } release
                ? Results.Ok(await state.LaunchAsync(Me(c).Id, id, release.ReleaseId))
                : Results.NotFound());

        api.MapPost("/api/v1/sessions/{id}/end", async (string id, HttpContext c) =>
            await state.EndSessionAsync(Me(c).Id, id) is { } ended ? Results.Ok(ended) : Results.NotFound());

        api.MapGet("/api/v1/games/{id:int}/achievements", (int id, HttpContext c) =>
            state.Owns(Me(c).Id, id) && state.Game(id) is { } game
                ? Results.Ok(state.Achievements(Me(c).Id, game))
                : Results.NotFound());

        api.MapGet(ApiRoutes.Friends, (HttpContext c) => state.Friends(Me(c).Id));
        api.MapPost(ApiRoutes.FriendRequests, async (SendFriendRequest request, HttpContext c) =>
            Answer(await state.SendRequestAsync(Me(c).Id, request.DisplayName)));
        api.MapPost(ApiRoutes.FriendRequests + "/{userId}/accept", async (string userId, HttpContext c) =>
            Answer(await state.AnswerRequestAsync(Me(c).Id, userId, accept: true)));
        api.MapPost(ApiRoutes.FriendRequests + "/{userId}/decline", async (string userId, HttpContext c) =>
            Answer(await state.AnswerRequestAsync(Me(c).Id, userId, accept: false)));
        api.MapDelete(ApiRoutes.Friends + "/{userId}", async (string userId, HttpContext c) =>
            Answer(await state.RemoveFriendAsync(Me(c).Id, userId)));
    }

    private static IResult Answer(FriendActionResult result)
        => result.Succeeded ? Results.Ok(result) : Results.BadRequest(result);

    private static string? Bearer(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : null;
    }

    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex HashPattern();
}
