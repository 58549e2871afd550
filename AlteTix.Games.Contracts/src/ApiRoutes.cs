/*
 * Builds relative API paths: constants cover fixed endpoints, and helper methods insert a slug,
 * numeric id, hash or user id into a route template. Each result begins with a slash and has no
 * host.
 */
namespace AlteTix.Games.Contracts
{
    /// <summary>
    /// Known Distribution and Launcher API paths.
    /// </summary>
    public static class ApiRoutes
    {
        public const string Health = "/health";
        public const string Login = "/api/auth/login";
        public const string Refresh = "/api/auth/refresh";
        public const string Me = "/api/v1/me";
        public const string Catalogue = "/api/v1/catalogue";
        public const string Library = "/api/v1/library";
        public const string Friends = "/api/v1/friends";
        public const string FriendRequests = "/api/v1/friends/requests";
        public const string ManifestKey = "/manifest-key.pem";
        public const string Uploads = "/dev-api/uploads";

        /// <summary>
        /// The slug passes through Uri.EscapeDataString, so reserved characters cannot split the
        /// path; for example "my game" gives "/api/v1/catalogue/my%20game".
        /// </summary>
        public static string CatalogueGame(string slug)
            => $"{Catalogue}/{Uri.EscapeDataString(slug)}";

        /// <summary>
        /// Integer ids format as plain digits, so they need no escaping.
        /// </summary>
        public static string CurrentManifest(int gameId)
            => $"/api/v1/games/{gameId}/releases/current/manifest";

        public static string Blob(string sha256)
            => $"/api/v1/blobs/{sha256}";

        public static string Launch(int gameId)
            => $"/api/v1/games/{gameId}/launch";

        public static string EndSession(string sessionId)
            => $"/api/v1/sessions/{Uri.EscapeDataString(sessionId)}/end";

        public static string GameAchievements(int gameId)
            => $"/api/v1/games/{gameId}/achievements";

        /// <summary>
        /// Accept and decline share the FriendRequests prefix; user "a b" gives
        /// "/api/v1/friends/requests/a%20b/accept".
        /// </summary>
        public static string AcceptFriend(string userId)
            => $"{FriendRequests}/{Uri.EscapeDataString(userId)}/accept";

        public static string DeclineFriend(string userId)
            => $"{FriendRequests}/{Uri.EscapeDataString(userId)}/decline";

        public static string Friend(string userId)
            => $"{Friends}/{Uri.EscapeDataString(userId)}";
    }
}
