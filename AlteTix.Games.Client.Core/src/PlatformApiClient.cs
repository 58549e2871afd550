using System.Net;
using System.Net.Http.Json;

using AlteTix.Games.Contracts;

namespace AlteTix.Games.Client.Core;

/// <summary>
///     Talking to the platform server: library, game details, download manifests, launch sessions. One instance per
///     connected server — the token handler keeps it logged in.
/// </summary>
public sealed class PlatformApiClient
{
    private readonly HttpClient http;

    /// <summary>
    /// The handler must set BaseAddress; ServerAddress and WebPage dereference it with the
    /// null-forgiving operator and would fail on null.
    /// </summary>
    public PlatformApiClient( HttpClient http )
    {
        this.http = http;
    }

    /// <summary>
    ///     The server this client is bound to — the base address of <c>HttpClient</c>.
    /// </summary>
    public Uri ServerAddress => this.http.BaseAddress!;

    /// <summary>
    ///     Checks whether the server answers and reports an understood protocol version. Never throws on an unreachable
    ///     server: a dead address or a timed-out request is reported as <see cref="ServerHealth.Unhealthy"/>.
    /// </summary>
    public async Task<ServerHealth> GetHealthAsync( CancellationToken cancellationToken = default )
    {
        try
        {
            using HttpResponseMessage response = await this.http.GetAsync( new Uri( ApiRoutes.Health, UriKind.Relative ), cancellationToken );
            // The body is read whatever the status code, so a non-success answer still goes to the
            // parser rather than throwing here.
            string body = await response.Content.ReadAsStringAsync( cancellationToken );

            return ServerHealthParser.Parse( body );
        }
        catch( HttpRequestException )
        {
            // Connection refused, DNS failure, TLS trouble... — exactly the "can't reach it" case.
            return ServerHealth.Unhealthy;
        }
        catch( TaskCanceledException ) when( !cancellationToken.IsCancellationRequested )
        {
            // The handler's timeout killed the request; the caller's own cancellation still propagates.
            return ServerHealth.Unhealthy;
        }
    }

    /// <summary>
    /// An empty JSON null body becomes an empty list, so callers never see null.
    /// </summary>
    public async Task<IReadOnlyList<LibraryItem>> GetLibraryAsync( CancellationToken cancellationToken = default )
    {
        return await this.http.GetFromJsonAsync<List<LibraryItem>>( ApiRoutes.Library, cancellationToken ) ?? [ ];
    }

    /// <summary>
    ///     Null when the game doesn't exist.
    /// </summary>
    public async Task<GameDetails?> GetGameAsync( string slug, CancellationToken cancellationToken = default )
    {
        using HttpResponseMessage response = await this.http.GetAsync( ApiRoutes.CatalogueGame( slug ), cancellationToken );
        // A 404 is checked before EnsureSuccessStatusCode, which would otherwise throw for it; any
        // other non-success status still throws.
        if( response.StatusCode == HttpStatusCode.NotFound )
            return null;

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<GameDetails>( cancellationToken );
    }

    /// <summary>
    ///     Null when the game has no current version — it can't be installed yet.
    /// </summary>
    public async Task<SignedManifest?> GetCurrentManifestAsync( int gameId, CancellationToken cancellationToken = default )
    {
        using HttpResponseMessage response = await this.http.GetAsync( ApiRoutes.CurrentManifest( gameId ), cancellationToken );
        // Only 404 maps to null; other failures throw, so callers can tell "nothing to install"
        // apart from a broken request.
        if( response.StatusCode == HttpStatusCode.NotFound )
            return null;

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SignedManifest>( cancellationToken );
    }

    /// <summary>
    ///     Null when the game isn't installed yet.
    /// </summary>
    public async Task<LaunchResponse?> StartLaunchAsync( int gameId, CancellationToken cancellationToken = default )
    {
        using HttpResponseMessage response = await this.http.PostAsync( ApiRoutes.Launch( gameId ), content: null, cancellationToken );
        // 404 must be tested first, because EnsureSuccessStatusCode below would turn it into an
        // HttpRequestException.
        if( response.StatusCode == HttpStatusCode.NotFound )
            return null;

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<LaunchResponse>( cancellationToken );
    }

    /// <summary>
    ///     Null when the session is unknown or isn't yours.
    /// </summary>
    public async Task<EndSessionResponse?> EndSessionAsync( string sessionId, CancellationToken cancellationToken = default )
    {
        using HttpResponseMessage response = await this.http.PostAsync( ApiRoutes.EndSession( sessionId ), content: null, cancellationToken );
        // Only 404 becomes null; a 401 or 5xx still throws below.
        if( response.StatusCode == HttpStatusCode.NotFound )
            return null;

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<EndSessionResponse>( cancellationToken );
    }

    /// <summary>
    ///     The achievement gallery of a game — already shaped for display (rarity, locked-hidden marks, unlock dates). Empty
    ///     means the game has no achievements or you don't own it.
    /// </summary>
    public async Task<IReadOnlyList<AchievementView>> GetAchievementsAsync( int gameId, CancellationToken cancellationToken = default )
    {
        using HttpResponseMessage response = await this.http.GetAsync( ApiRoutes.GameAchievements( gameId ), cancellationToken );
        // 404 yields an empty gallery rather than an exception, the same as a game with no
        // achievements.
        if( response.StatusCode == HttpStatusCode.NotFound )
            return [ ];

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<AchievementView>>( cancellationToken ) ?? [ ];
    }

    /// <summary>
    ///     Your friends, who asked you, who you asked — one round trip for all three lists.
    /// </summary>
    public async Task<FriendsResponse> GetFriendsAsync( CancellationToken cancellationToken = default )
        => await this.http.GetFromJsonAsync<FriendsResponse>( ApiRoutes.Friends, cancellationToken ) ?? new FriendsResponse( [ ], [ ], [ ] );

    /// <summary>
    ///     Asks another player to be friends.
    /// </summary>
    public Task<FriendActionResult> SendFriendRequestAsync( string displayName, CancellationToken cancellationToken = default )
        => FriendActionAsync( this.http.PostAsJsonAsync( ApiRoutes.FriendRequests, new SendFriendRequest( displayName ), cancellationToken ), cancellationToken );

    public Task<FriendActionResult> AcceptFriendAsync( string userId, CancellationToken cancellationToken = default )
        => FriendActionAsync( this.http.PostAsync( ApiRoutes.AcceptFriend( userId ), content: null, cancellationToken ), cancellationToken );

    public Task<FriendActionResult> DeclineFriendAsync( string userId, CancellationToken cancellationToken = default )
        => FriendActionAsync( this.http.PostAsync( ApiRoutes.DeclineFriend( userId ), content: null, cancellationToken ), cancellationToken );

    public Task<FriendActionResult> RemoveFriendAsync( string userId, CancellationToken cancellationToken = default )
        => FriendActionAsync( this.http.DeleteAsync( ApiRoutes.Friend( userId ), cancellationToken ), cancellationToken );

    /// <summary>
    ///     A friend action always gets a <see cref="FriendActionResult"/> back, even on a refusal (400).
    /// </summary>
    private static async Task<FriendActionResult> FriendActionAsync( Task<HttpResponseMessage> send, CancellationToken cancellationToken )
    {
        using HttpResponseMessage response = await send;

        // 400 carries a FriendActionResult body just like 200, so a refusal is read as data rather
        // than thrown; a null body still becomes a failed result.
        if( response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.BadRequest )
            return await response.Content.ReadFromJsonAsync<FriendActionResult>( cancellationToken ) ?? new FriendActionResult( false, "The server sent no answer." );

        // Any other success code, such as 204, passes this check and falls through to the generic
        // failure result.
        response.EnsureSuccessStatusCode();     // a 401/5xx is a real failure
        return new FriendActionResult( false, "The server sent an unexpected answer." );
    }

    /// <summary>
    ///     A page of the web platform, opened in the user's browser by the shell. Pure address arithmetic — no request.
    /// </summary>
    public Uri WebPage( string relativePath )
        => new( this.http.BaseAddress!, relativePath );
}
