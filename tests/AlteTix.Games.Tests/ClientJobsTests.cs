using System.Collections.Concurrent;
using AlteTix.Games.Client.Core;
using AlteTix.Games.Client.Core.Auth;
using AlteTix.Games.Client.Core.Installs;
using AlteTix.Games.Client.Core.Settings;
using AlteTix.Games.Client.Core.ViewModels;
using AlteTix.Games.Contracts;

namespace AlteTix.Games.Tests;

/// <summary>Sign-in, library, game page, friends, notifications, settings and health against the stand-in.</summary>
public class ClientJobsTests
{
    /// <summary>
    /// Each refusal signs in on its own fresh session from NewSession, and the dictionary is keyed
    /// by the status each seeded account is expected to produce.
    /// </summary>
    [Fact]
    public async Task Sign_in_succeeds_and_each_refusal_has_its_own_status()
    {
        // signInAs: null leaves client.Session signed out, so this first call is a real sign-in.
        await using var client = await TestClient.StartAsync(signInAs: null);
        var session = client.Session;

        Assert.Equal(SignInStatus.Succeeded, (await session.SignInAsync("ada@example.test", "ada-pass-1")).Status);
        Assert.Equal("Ada", session.CurrentUser!.DisplayName);

        var refusals = new Dictionary<SignInStatus, SignInResult>
        {
            [SignInStatus.WrongCredentials] = await client.NewSession().SignInAsync("ada@example.test", "wrong"),
            [SignInStatus.LockedOut] = await client.NewSession().SignInAsync("dee@example.test", "dee-pass-1"),
            [SignInStatus.EmailNotConfirmed] = await client.NewSession().SignInAsync("eve@example.test", "eve-pass-1"),
            [SignInStatus.TwoFactorRequired] = await client.NewSession().SignInAsync("cy@example.test", "cy-pass-1"),
        };
        foreach (var (status, result) in refusals)
            Assert.Equal(status, result.Status);
        // Four distinct messages for four statuses means no two refusals share wording, not just
        // that their statuses differ.
        Assert.Equal(4, refusals.Values.Select(r => r.Message).Distinct().Count());

        // The third argument is the two-factor code; the account refused with TwoFactorRequired
        // above signs in once it is given.
        Assert.True((await client.NewSession().SignInAsync("cy@example.test", "cy-pass-1", "246810")).Succeeded);
    }

    [Fact]
    public async Task Session_restores_refreshes_after_expiry_and_signs_out()
    {
        // Access tokens here expire after two seconds, so the test can wait past expiry in a few
        // seconds.
        await using var client = await TestClient.StartAsync(accessTokenSeconds: 2);
        var restored = client.NewSession();
        // A new session restores from the tokens TestClient stored when it signed in, without a
        // password.
        Assert.True(await restored.TryRestoreAsync());
        Assert.Equal("Ada", restored.CurrentUser!.DisplayName);

        var api = client.ApiOn(client.Server.Address, restored);
        var before = client.Tokens.RefreshToken;
        // The 2.5-second wait outlasts the two-second token, so the library call must refresh
        // first; a different refresh token in client.Tokens afterwards shows the refresh happened
        // and the new token was stored.
        await Task.Delay(TimeSpan.FromSeconds(2.5));
        Assert.Equal(3, (await api.GetLibraryAsync()).Count);
        Assert.NotEqual(before, client.Tokens.RefreshToken);

        var changed = 0;
        restored.Changed += (_, _) => changed++;
        await restored.SignOutAsync();
        // Sign-out raises Changed exactly once.
        Assert.Equal(1, changed);
        // Sign-out clears the stored refresh token, so the next new session has nothing to
        // restore.
        Assert.Null(client.Tokens.RefreshToken);
        Assert.False(await client.NewSession().TryRestoreAsync());
    }

    [Fact]
    public async Task Library_lists_owned_games_filters_them_and_reports_a_dead_server()
    {
        await using var client = await TestClient.StartAsync();
        // The library view model fetches the list through the API, covers through the image cache,
        // opens games through the navigator and reads install states from Installs.
        var library = new LibraryViewModel(client.Api, client.Images, client.Navigator, client.Installs);

        await library.LoadAsync();

        Assert.Equal("3 games", library.CountText);
        var starfall = library.Games.Single(g => g.Slug == "starfall");
        Assert.Equal(GameInstallStatus.NotInstalled, starfall.Install.Status);
        Assert.StartsWith("Version 1.0 · ", starfall.VersionText);
        Assert.Equal("1.5 h played", starfall.PlaytimeText);
        Assert.True(File.Exists(starfall.CoverPath));
        Assert.Equal(GameInstallStatus.NotReleased, library.Games.Single(g => g.Slug == "iron-tides").Install.Status);

        // The assertions that follow run without awaiting anything, so setting SearchText filters
        // Games at once, without a reload.
        library.SearchText = "sprout";
        Assert.Equal("pixel-garden", Assert.Single(library.Games).Slug);
        library.SearchText = "no such game";
        Assert.True(library.ShowNoMatches);
        library.OpenGameCommand.Execute(starfall);
        // The test navigator records the slug of the last game page it was asked to show.
        Assert.Equal("starfall", client.Navigator.ShownSlug);

        // After the server stops, LoadAsync records the failure in ErrorMessage instead of
        // throwing.
        await client.Server.App.StopAsync();
        await library.LoadAsync();
        Assert.Equal("Your library could not be loaded. Check your connection and try again.", library.ErrorMessage);
    }

    [Fact]
    public async Task Game_page_shows_the_game_its_media_and_achievements()
    {
        await using var client = await TestClient.StartAsync();
        var details = new GameDetailsViewModel(client.Api, client.Images, client.Navigator, client.Installs);

        await details.LoadAsync("starfall");

        Assert.Equal("Starfall Odyssey", details.Title);
        Assert.True(File.Exists(details.CoverPath));
        Assert.Equal(2, details.ScreenshotPaths.Count);
        Assert.Equal("night-owl", details.Achievements[0].View.ApiName);
        // One of starfall's four achievements is unlocked in the seeded data.
        Assert.Equal("You have unlocked 1 of 4.", details.AchievementsNote);
        var hidden = details.Achievements.Single(a => a.IsLockedHidden);
        // The one locked hidden achievement must not show its real description.
        Assert.DoesNotContain("ending", hidden.Description);
        Assert.True(details.Achievements.All(a => a.HasIcon));

        // An unknown slug gets 404 from the catalogue route, which the page turns into this
        // message.
        await details.LoadAsync("no-such-game");
        Assert.Equal("This game is no longer available.", details.ErrorMessage);

        await details.LoadAsync("iron-tides");
        Assert.Equal(GameInstallStatus.NotReleased, details.Install!.Status);
        Assert.Equal("Coming soon", details.Install.StatusText);

        // An older load that ends last, whether it waited for the details or the cover, leaves the newer game's page alone.
        var heldDetails = new HoldingHandler("/starfall");
        // The starfall load is started without being awaited. Once heldDetails.Reached completes,
        // the pixel-garden load runs to the end, and only then is the starfall request let go, so
        // the older load finishes last. Game id 3 belongs to pixel-garden.
        var page = new GameDetailsViewModel(client.ApiOn(client.Server.Address, inner: heldDetails), client.Images, client.Navigator, client.Installs);
        var stale = page.LoadAsync("starfall");
        await heldDetails.Reached;
        await page.LoadAsync("pixel-garden");
        heldDetails.Release();
        await stale;
        Assert.Equal("Pixel Garden", page.Title);
        Assert.Equal(3, page.Install!.GameId);

        var heldCover = new HoldingHandler("/starfall-cover.png");
        // This cache has its own HttpClient and folder, so only its cover downloads pass through
        // heldCover while the API calls go straight to the server.
        var images = new ImageCache(new HttpClient(heldCover) { BaseAddress = client.Server.Address }, Path.Combine(client.Folder, "held"));
        page = new GameDetailsViewModel(client.Api, images, client.Navigator, client.Installs);
        stale = page.LoadAsync("starfall");
        await heldCover.Reached;
        await page.LoadAsync("pixel-garden");
        heldCover.Release();
        await stale;
        // The cache returns pixel-garden's cover path, so the late starfall cover did not replace
        // CoverPath.
        Assert.Equal(await images.GetAsync("/media/pixel-garden-cover.png"), page.CoverPath);
    }

    [Fact]
    public async Task Friends_load_send_accept_decline_and_remove_after_confirming()
    {
        await using var client = await TestClient.StartAsync();
        var friends = new FriendsViewModel(client.Api, client.Navigator);
        await friends.LoadAsync();
        // Seeded state: one friend, one incoming request and one outgoing request.
        Assert.Equal(["Ben"], friends.Friends.Select(f => f.DisplayName));
        Assert.Equal("Fay", Assert.Single(friends.Incoming).DisplayName);
        Assert.Equal("Gus", Assert.Single(friends.Outgoing).DisplayName);

        // Sending stays disabled while no name is typed.
        Assert.False(friends.SendRequestCommand.CanExecute(null));
        friends.NewFriendName = "Nobody";
        await friends.SendRequestCommand.ExecuteAsync(null);
        Assert.Equal("No player is called \"Nobody\".", friends.Message);
        // A refused request keeps the typed name so it can be corrected; the successful one below
        // clears it.
        Assert.Equal("Nobody", friends.NewFriendName);
        friends.NewFriendName = "Cy";
        await friends.SendRequestCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, friends.NewFriendName);
        Assert.Contains(friends.Outgoing, f => f.DisplayName == "Cy");

        await friends.AcceptCommand.ExecuteAsync(friends.Incoming[0]);
        Assert.Contains(friends.Friends, f => f.DisplayName == "Fay");
        Assert.Empty(friends.Incoming);

        // The navigator answers the confirmation with no, so nothing is removed and the count
        // stays at two.
        client.Navigator.ConfirmAnswer = false;
        await friends.RemoveCommand.ExecuteAsync(friends.Friends.Single(f => f.DisplayName == "Ben"));
        Assert.Equal(2, friends.Friends.Count);
        client.Navigator.ConfirmAnswer = true;
        await friends.RemoveCommand.ExecuteAsync(friends.Friends.Single(f => f.DisplayName == "Ben"));
        Assert.Equal(["Fay"], friends.Friends.Select(f => f.DisplayName));

        // This session has its own in-memory token store, so signing in here does not touch the
        // tokens the main client uses.
        var gus = client.NewSession(new InMemoryTokenStore());
        Assert.True((await gus.SignInAsync("gus@example.test", "gus-pass-1")).Succeeded);
        var gusFriends = new FriendsViewModel(client.ApiOn(client.Server.Address, gus), client.Navigator);
        await gusFriends.LoadAsync();
        await gusFriends.DeclineCommand.ExecuteAsync(gusFriends.Incoming[0]);
        Assert.Empty(gusFriends.Incoming);
    }

    [Fact]
    public async Task Live_notifications_bring_presence_friend_changes_and_unlocks()
    {
        await using var client = await TestClient.StartAsync();
        var friends = new FriendsViewModel(client.Api, client.Navigator);
        // Accepting first makes this user a friend, so her presence change below reaches the
        // friends list.
        await client.Api.AcceptFriendAsync("u-fay");
        await friends.LoadAsync();
        Assert.Equal(["Ben", "Fay"], friends.Friends.Select(f => f.DisplayName));

        await using var listener = client.NewListener();
        var presence = new ConcurrentQueue<PresenceChangedNotice>();
        var unlocks = new ConcurrentQueue<AchievementUnlockedNotice>();
        var friendsChanged = 0;
        listener.PresenceChanged += (_, n) => presence.Enqueue(n);
        listener.AchievementUnlocked += (_, n) => unlocks.Enqueue(n);
        listener.FriendsChanged += (_, _) => Interlocked.Increment(ref friendsChanged);
        await listener.StartAsync();
        // The listener must be connected before anything changes, or the notices sent before it
        // connected would not arrive.
        Assert.True(await listener.WaitUntilConnectedAsync(TimeSpan.FromSeconds(10)));

        var faySession = client.NewSession(new InMemoryTokenStore());
        Assert.True((await faySession.SignInAsync("fay@example.test", "fay-pass-1")).Succeeded);
        // Signing in and connecting a listener for this user is what changes her presence to
        // online.
        await using var fayListener = client.NewListener(faySession);
        await fayListener.StartAsync();
        await TestClient.WaitUntilAsync(() => presence.Any(p => p.UserId == "u-fay"));
        friends.ApplyPresence(presence.First(p => p.UserId == "u-fay"));
        // Once she is online she moves from second place to first, ahead of Ben.
        Assert.Equal("Fay", friends.Friends[0].DisplayName);
        Assert.Equal("Online", friends.Friends[0].PresenceText);

        await client.Api.SendFriendRequestAsync("Cy");
        // Sending a request also notifies the sender's listener that its friends changed.
        await TestClient.WaitUntilAsync(() => friendsChanged > 0);

        var details = new GameDetailsViewModel(client.Api, client.Images, client.Navigator, client.Installs);
        await details.LoadAsync("starfall");
        var launch = await client.Api.StartLaunchAsync(1);
        // This client sends no bearer token; the SDK unlock route checks only the launch token and
        // game id headers, which the launch of game 1 provides.
        using var game = new HttpClient { BaseAddress = client.Server.Address };
        using var unlock = new HttpRequestMessage(HttpMethod.Post, SdkRoutes.Unlock("first-steps"));
        unlock.Headers.Add(SdkRoutes.LaunchTokenHeader, launch!.LaunchToken);
        unlock.Headers.Add(SdkRoutes.GameIdHeader, "1");
        (await game.SendAsync(unlock)).EnsureSuccessStatusCode();
        await TestClient.WaitUntilAsync(() => !unlocks.IsEmpty);
        // The game id from the notice makes the page reload its achievements, and the count goes
        // from one to two unlocked.
        await details.OnAchievementUnlockedAsync(unlocks.Single().GameId);
        Assert.Equal("You have unlocked 2 of 4.", details.AchievementsNote);
    }

    [Fact]
    public void Settings_survive_a_new_store_and_fall_back_to_defaults()
    {
        var folder = Path.Combine(Path.GetTempPath(), "altetix-settings-" + Guid.NewGuid().ToString("N"));
        var file = Path.Combine(folder, "settings.json");
        // With no file yet, Load returns the defaults.
        Assert.Equal(new ClientSettings(), new SettingsStore(file).Load());

        new SettingsStore(file).Save(new ClientSettings { LibraryFolder = folder, MaxDownloadMbps = 40, AutoUpdateGames = true });
        // Each Load uses a new store, so the values come from the file and not from memory.
        Assert.Equal(40, new SettingsStore(file).Load().MaxDownloadMbps);
        Assert.True(new SettingsStore(file).Load().AutoUpdateGames);

        File.WriteAllText(file, "{ not json");
        // A file that is not valid JSON also gives the defaults instead of an exception.
        Assert.Equal(new ClientSettings(), new SettingsStore(file).Load());

        // A relative folder name gets an error message; a full path passes with null.
        Assert.NotNull(LibraryFolderCheck.Validate("Games"));
        Assert.Null(LibraryFolderCheck.Validate(Path.Combine(folder, "Games")));
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task Server_health_is_healthy_from_the_stand_in_and_unhealthy_where_nothing_listens()
    {
        await using var client = await TestClient.StartAsync();
        Assert.Equal(ServerHealth.Healthy, await client.Api.GetHealthAsync());
        // Where nothing listens, the result is Unhealthy rather than an exception.
        Assert.Equal(ServerHealth.Unhealthy, await client.ApiOn(TestClient.DeadAddress()).GetHealthAsync());
        Assert.Equal(ServerHealth.Degraded, ServerHealthParser.Parse("Degraded"));
    }
}
