namespace AlteTix.Games.Contracts;

/// <summary>
/// The hub a signed-in client holds open for server-pushed notifications. Achievements
/// are the first; friend requests, online status, and so on will travel the same wire.
/// </summary>
public static class NotificationHub
{
    /// <summary>
    /// Client and server must both use this path to reach the hub.
    /// </summary>
    public const string Path = "/hubs/notifications";

    // Method names the server invokes on the client.
    public const string AchievementUnlocked = "AchievementUnlocked";

    /// <summary>A friend's presence changed — payload is a <see cref="PresenceChangedNotice" />.</summary>
    public const string PresenceChanged = "PresenceChanged";

    /// <summary>
    /// Something about friends changed (a request arrived or was answered). Carries no payload on
    /// purpose: the client simply re-fetches its own, authorized list, and the notification never
    /// reveals another player's state.
    /// </summary>
    public const string FriendsChanged = "FriendsChanged";
}
