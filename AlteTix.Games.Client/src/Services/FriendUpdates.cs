using AlteTix.Games.Client.Core.Installs;
using AlteTix.Games.Client.Core.Notifications;
using AlteTix.Games.Client.Core.ViewModels;

namespace AlteTix.Games.Client.Services;

/// <summary>Keeps the friends list live: presence is applied, other changes reload it, on the UI thread.</summary>
public sealed class FriendUpdates
{
    public FriendUpdates(NotificationListener notifications, FriendsViewModel friends, IUiDispatcher dispatcher)
    {
        notifications.PresenceChanged += (_, notice) => dispatcher.Post(() => friends.ApplyPresence(notice));
        // A reconnect may have missed changes, so it reloads like a change does.
        notifications.FriendsChanged += (_, _) => dispatcher.Post(() => _ = friends.LoadAsync());
        notifications.Connected += (_, _) => dispatcher.Post(() => _ = friends.LoadAsync());
    }
}
