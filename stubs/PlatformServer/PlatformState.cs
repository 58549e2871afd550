// Stand-in for the platform server: the accounts, games, friends, sessions and achievements it
// serves, read from data/seed.json at start and kept in memory while it runs.
using System.Security.Cryptography;
using System.Text.Json;
using AlteTix.Games.Contracts;
using Microsoft.AspNetCore.SignalR;

namespace AlteTix.Games.PlatformServer;

public sealed record SeedUser(
    string Id, string Email, string Password, string DisplayName, string? AvatarUrl,
    string? TwoFactorCode, bool LockedOut, bool EmailConfirmed, List<string> Roles);

public sealed record SeedAchievement(
    string ApiName, string DisplayName, string Description, string? IconUrl, bool Hidden, int? ProgressMax);

public sealed record SeedGame(
    int Id, string Slug, string Title, string ShortDescription, string Description, string DeveloperName,
    string? CoverUrl, List<string> ScreenshotUrls, List<string> Tags, DateTime? PublishedUtc,
    List<SeedAchievement> Achievements);

public sealed record Ownership(string UserId, int GameId, DateTime AddedUtc);

public sealed class Friendship
{
    public required string From { get; init; }
    public required string To { get; init; }
    public bool Accepted { get; set; }
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
}

public sealed class AchievementState
{
    public required string UserId { get; init; }
    public required int GameId { get; init; }
    public required string ApiName { get; init; }
    public int Progress { get; set; }
    public DateTime? UnlockedUtc { get; set; }
}

public sealed class Session
{
    public string Id { get; init; } = PlatformState.NewToken();
    public required string UserId { get; init; }
    public required int GameId { get; init; }
    public int ReleaseId { get; init; }
    public string LaunchToken { get; init; } = PlatformState.NewToken();
    public required DateTime StartedUtc { get; init; }
    public DateTime? EndedUtc { get; set; }

    /// <summary>Whole seconds played, rounded up, so any session adds to the playtime.</summary>
    public long Seconds => EndedUtc is { } ended ? (long)Math.Ceiling((ended - StartedUtc).TotalSeconds) : 0;
}

public sealed record Seed(
    List<SeedUser> Users, List<SeedGame> Games, List<Ownership> Library, List<Friendship> Friendships,
    List<AchievementState> Achievements, List<Session> Sessions);

public sealed class PlatformState
{
    public static readonly JsonSerializerOptions SeedOptions = new(JsonSerializerOptions.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    private readonly object gate = new();
    private readonly Seed seed;
    private readonly IHubContext<NotificationsHub> hub;
    private readonly TimeSpan accessTokenLife;
    private readonly Dictionary<string, (string UserId, DateTime ExpiresUtc)> accessTokens = new();
    private readonly Dictionary<string, string> refreshTokens = new();
    private readonly Dictionary<string, int> connections = new();

    public PlatformState(string dataFolder, int accessTokenSeconds, IHubContext<NotificationsHub> hub)
    {
        seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(dataFolder, "seed.json")), SeedOptions)!;
        accessTokenLife = TimeSpan.FromSeconds(accessTokenSeconds);
        this.hub = hub;
    }

    public static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    // ---- Accounts -----------------------------------------------------------------------------

    /// <summary>The tokens for a sign-in, or the LoginFailureReasons value that refuses it.</summary>
    public (TokenResponse? Tokens, string? Refusal) Login(LoginRequest request)
    {
        var user = seed.Users.FirstOrDefault(u => string.Equals(u.Email, request.Email, StringComparison.OrdinalIgnoreCase));
        if (user is null || user.Password != request.Password) return (null, LoginFailureReasons.Failed);
        if (!user.EmailConfirmed) return (null, LoginFailureReasons.NotAllowed);
        if (user.LockedOut) return (null, LoginFailureReasons.LockedOut);
        if (user.TwoFactorCode is not null)
        {
            if (string.IsNullOrEmpty(request.TwoFactorCode)) return (null, LoginFailureReasons.RequiresTwoFactor);
            if (request.TwoFactorCode != user.TwoFactorCode) return (null, LoginFailureReasons.Failed);
        }
        return (Issue(user.Id), null);
    }

    /// <summary>New tokens for a refresh token, which stops working; null for an unknown or used one.</summary>
    public TokenResponse? Refresh(string refreshToken)
    {
        lock (gate)
        {
            if (!refreshTokens.Remove(refreshToken, out var userId)) return null;
            return Issue(userId);
        }
    }

    private TokenResponse Issue(string userId)
    {
        var access = NewToken();
        var refresh = NewToken();
        lock (gate)
        {
            accessTokens[access] = (userId, DateTime.UtcNow + accessTokenLife);
            refreshTokens[refresh] = userId;
        }
        return new TokenResponse("Bearer", access, (long)accessTokenLife.TotalSeconds, refresh);
    }

    /// <summary>The user of a live access token, or null for a missing, unknown or expired one.</summary>
    public SeedUser? UserForAccessToken(string? token)
    {
        lock (gate)
        {
            if (token is null || !accessTokens.TryGetValue(token, out var entry) || entry.ExpiresUtc <= DateTime.UtcNow)
                return null;
            return User(entry.UserId);
        }
    }

    public SeedUser? User(string userId) => seed.Users.FirstOrDefault(u => u.Id == userId);

    public MeResponse Me(SeedUser user) => new(user.Id, user.DisplayName, user.Email, user.AvatarUrl, user.Roles);

    // ---- Games --------------------------------------------------------------------------------

    public SeedGame? Game(int gameId) => seed.Games.FirstOrDefault(g => g.Id == gameId);

    public SeedGame? Game(string slug) => seed.Games.FirstOrDefault(g => g.Slug == slug);

    public bool Owns(string userId, int gameId) => seed.Library.Any(o => o.UserId == userId && o.GameId == gameId);

    public IReadOnlyList<LibraryItem> Library(string userId, Releases releases)
    {
        lock (gate)
        {
            return seed.Library.Where(o => o.UserId == userId).Select(o =>
            {
                var game = Game(o.GameId)!;
                var release = releases.Newest(game.Id);
                var played = seed.Sessions.Where(s => s.UserId == userId && s.GameId == game.Id && s.EndedUtc is not null).ToList();
                return new LibraryItem(game.Id, game.Slug, game.Title, game.CoverUrl, o.AddedUtc,
                    played.Sum(s => s.Seconds), played.Max(s => s.EndedUtc),
                    release?.Version, release?.TotalBytes, game.DeveloperName, game.ShortDescription, release?.ReleaseId);
            }).ToList();
        }
    }

    // ---- Sessions -----------------------------------------------------------------------------

    public async Task<LaunchResponse> LaunchAsync(string userId, int gameId, int releaseId)
    {
        var session = new Session { UserId = userId, GameId = gameId, ReleaseId = releaseId, StartedUtc = DateTime.UtcNow };
        lock (gate) seed.Sessions.Add(session);
        await PushPresenceAsync(userId);
        return new LaunchResponse(session.Id, session.LaunchToken, session.StartedUtc.AddHours(24), releaseId);
    }

    /// <summary>Null for an unknown session or another player's.</summary>
    public async Task<EndSessionResponse?> EndSessionAsync(string userId, string sessionId)
    {
        Session? session;
        long total;
        lock (gate)
        {
            session = seed.Sessions.FirstOrDefault(s => s.Id == sessionId && s.UserId == userId);
            if (session is null) return null;
            session.EndedUtc ??= DateTime.UtcNow;
            total = seed.Sessions.Where(s => s.UserId == userId && s.GameId == session.GameId).Sum(s => s.Seconds);
        }
        await PushPresenceAsync(userId);
        return new EndSessionResponse(session.Seconds, total);
    }

    /// <summary>The open session a game's launch token stands for, or null.</summary>
    public Session? SessionForLaunchToken(string? token, int gameId)
    {
        lock (gate)
        {
            return seed.Sessions.FirstOrDefault(s => s.LaunchToken == token && s.GameId == gameId
                                                     && s.EndedUtc is null && s.StartedUtc.AddHours(24) > DateTime.UtcNow);
        }
    }

    // ---- Achievements -------------------------------------------------------------------------

    public IReadOnlyList<AchievementView> Achievements(string userId, SeedGame game)
    {
        lock (gate)
        {
            var owners = seed.Library.Where(o => o.GameId == game.Id).Select(o => o.UserId).ToList();
            return game.Achievements.Select(a =>
            {
                var mine = State(userId, game.Id, a.ApiName);
                var unlockedBy = owners.Count(o => State(o, game.Id, a.ApiName)?.UnlockedUtc is not null);
                var unlocked = mine?.UnlockedUtc is not null;
                return new AchievementView(a.ApiName, a.DisplayName,
                    a.Hidden && !unlocked ? "Hidden until unlocked." : a.Description,
                    a.IconUrl, a.Hidden, unlocked, mine?.UnlockedUtc, mine?.Progress ?? 0, a.ProgressMax,
                    owners.Count == 0 ? 0 : unlockedBy * 100.0 / owners.Count);
            }).ToList();
        }
    }

    /// <summary>Unlocks for the player; a first unlock is pushed to their notification connections.</summary>
    public async Task<SdkUnlockResponse> UnlockAsync(string userId, SeedGame game, SeedAchievement achievement)
    {
        AchievementState state;
        bool newly;
        lock (gate)
        {
            state = State(userId, game.Id, achievement.ApiName)
                    ?? new AchievementState { UserId = userId, GameId = game.Id, ApiName = achievement.ApiName };
            if (!seed.Achievements.Contains(state)) seed.Achievements.Add(state);
            newly = state.UnlockedUtc is null;
            state.UnlockedUtc ??= DateTime.UtcNow;
            state.Progress = achievement.ProgressMax ?? state.Progress;
        }

        if (newly)
        {
            await hub.Clients.User(userId).SendAsync(NotificationHub.AchievementUnlocked, new AchievementUnlockedNotice(
                game.Id, game.Title, achievement.ApiName, achievement.DisplayName, achievement.Description,
                achievement.IconUrl, state.UnlockedUtc!.Value));
        }
        return new SdkUnlockResponse(achievement.ApiName, true, newly, state.Progress, achievement.ProgressMax);
    }

    private AchievementState? State(string userId, int gameId, string apiName)
        => seed.Achievements.FirstOrDefault(s => s.UserId == userId && s.GameId == gameId && s.ApiName == apiName);

    // ---- Friends and presence -----------------------------------------------------------------

    public FriendsResponse Friends(string userId)
    {
        lock (gate)
        {
            FriendRequestView Request(Friendship f, string other) =>
                new(other, User(other)!.DisplayName, User(other)!.AvatarUrl, f.CreatedUtc);
            return new FriendsResponse(
                FriendIds(userId).Select(id => new FriendView(id, User(id)!.DisplayName, User(id)!.AvatarUrl, PresenceOf(id))).ToList(),
                seed.Friendships.Where(f => !f.Accepted && f.To == userId).Select(f => Request(f, f.From)).ToList(),
                seed.Friendships.Where(f => !f.Accepted && f.From == userId).Select(f => Request(f, f.To)).ToList());
        }
    }

    /// <summary>Sends a request by exact display name; a refusal carries a message the player can read.</summary>
    public async Task<FriendActionResult> SendRequestAsync(string userId, string displayName)
    {
        SeedUser? other;
        lock (gate)
        {
            other = seed.Users.FirstOrDefault(u => u.DisplayName == displayName);
            if (other is null) return new(false, $"No player is called \"{displayName}\".");
            if (other.Id == userId) return new(false, "You cannot add yourself as a friend.");
            var existing = Between(userId, other.Id);
            if (existing is { Accepted: true }) return new(false, $"You and {other.DisplayName} are already friends.");
            if (existing is not null) return new(false, $"A friend request between you and {other.DisplayName} is already waiting.");
            seed.Friendships.Add(new Friendship { From = userId, To = other.Id });
        }
        await PushFriendsChangedAsync(userId, other.Id);
        return new(true, $"Friend request sent to {other.DisplayName}.");
    }

    /// <summary>Accepts (or, with accept false, declines) the request the other player sent.</summary>
    public async Task<FriendActionResult> AnswerRequestAsync(string userId, string otherId, bool accept)
    {
        lock (gate)
        {
            var request = seed.Friendships.FirstOrDefault(f => !f.Accepted && f.From == otherId && f.To == userId);
            if (request is null) return new(false, "That friend request no longer exists.");
            if (accept) request.Accepted = true;
            else seed.Friendships.Remove(request);
        }
        await PushFriendsChangedAsync(userId, otherId);
        var name = User(otherId)!.DisplayName;
        return new(true, accept ? $"You and {name} are now friends." : $"You declined {name}'s request.");
    }

    public async Task<FriendActionResult> RemoveFriendAsync(string userId, string otherId)
    {
        lock (gate)
        {
            var friendship = Between(userId, otherId);
            if (friendship is not { Accepted: true }) return new(false, "That player is not your friend.");
            seed.Friendships.Remove(friendship);
        }
        await PushFriendsChangedAsync(userId, otherId);
        return new(true, $"{User(otherId)!.DisplayName} was removed from your friends.");
    }

    public async Task ConnectedAsync(string userId)
    {
        lock (gate) connections[userId] = connections.GetValueOrDefault(userId) + 1;
        await PushPresenceAsync(userId);
    }

    public async Task DisconnectedAsync(string userId)
    {
        lock (gate)
        {
            if (--connections[userId] == 0) connections.Remove(userId);
        }
        await PushPresenceAsync(userId);
    }

    private Presence PresenceOf(string userId)
    {
        var playing = seed.Sessions.LastOrDefault(s => s.UserId == userId && s.EndedUtc is null);
        if (playing is not null) return new Presence(PresenceState.InGame, playing.GameId, Game(playing.GameId)?.Title);
        return connections.ContainsKey(userId) ? new Presence(PresenceState.Online, null, null) : Presence.Offline;
    }

    private List<string> FriendIds(string userId) => seed.Friendships
        .Where(f => f.Accepted && (f.From == userId || f.To == userId))
        .Select(f => f.From == userId ? f.To : f.From).ToList();

    private Friendship? Between(string a, string b) => seed.Friendships
        .FirstOrDefault(f => (f.From == a && f.To == b) || (f.From == b && f.To == a));

    private async Task PushPresenceAsync(string userId)
    {
        PresenceChangedNotice notice;
        List<string> friends;
        lock (gate)
        {
            notice = new PresenceChangedNotice(userId, PresenceOf(userId));
            friends = FriendIds(userId);
        }
        await hub.Clients.Users(friends).SendAsync(NotificationHub.PresenceChanged, notice);
    }

    private Task PushFriendsChangedAsync(string a, string b)
        => hub.Clients.Users([a, b]).SendAsync(NotificationHub.FriendsChanged);
}
