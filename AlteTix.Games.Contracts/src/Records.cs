namespace AlteTix.Games.Contracts;

/// <summary>A player's presence. <see cref="PresenceState.Offline" /> is the default.</summary>
public sealed record Presence(PresenceState State, int? GameId, string? GameTitle)
{
    /// <summary>
    /// Shared instance for the default presence, so callers can use it instead of building a new
    /// one each time; records compare by value, so it still equals any other offline presence.
    /// </summary>
    public static readonly Presence Offline = new(PresenceState.Offline, null, null);

    /// <summary>
    /// Any state other than Online or InGame reads as "Offline". An InGame presence with a null
    /// GameTitle renders as "Playing " with nothing after it.
    /// </summary>
    public string Text => State switch
    {
        PresenceState.Online => "Online",
        PresenceState.InGame => $"Playing {GameTitle}",
        _ => "Offline"
    };
}

/// <summary>One accepted friend.</summary>
public sealed record FriendView(string UserId, string DisplayName, string? AvatarUrl, Presence Presence);

/// <summary>A pending friend request.</summary>
public sealed record FriendRequestView(string UserId, string DisplayName, string? AvatarUrl, DateTime CreatedUtc);

/// <summary>Everything the friends panel shows: the accepted list plus both request directions.</summary>
public sealed record FriendsResponse(
    IReadOnlyList<FriendView> Friends,
    IReadOnlyList<FriendRequestView> Incoming,
    IReadOnlyList<FriendRequestView> Outgoing);

/// <summary>Add a friend by their exact display name.</summary>
public sealed record SendFriendRequest(string DisplayName);

/// <summary>The outcome of a friend action. Failures carry a message the player can read.</summary>
public sealed record FriendActionResult(bool Succeeded, string? Message);

/// <summary>Pushed over SignalR when a friend's presence changes.</summary>
public sealed record PresenceChangedNotice(string UserId, Presence Presence);

public enum PresenceState
{
    /// <summary>
    /// First member, so a default PresenceState is Offline; reordering would change what an unset
    /// value means.
    /// </summary>
    Offline,
    Online,
    /// <summary>Running a game — shown as "Playing …".</summary>
    InGame
}
