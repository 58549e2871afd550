// Stand-in for the platform server: the notification hub. Connecting makes the player Online for
// their friends; the last connection closing makes them Offline.
using Microsoft.AspNetCore.SignalR;

namespace AlteTix.Games.PlatformServer;

public sealed class NotificationsHub(PlatformState state) : Hub
{
    public override Task OnConnectedAsync() => state.ConnectedAsync(Context.UserIdentifier!);

    public override Task OnDisconnectedAsync(Exception? exception) => state.DisconnectedAsync(Context.UserIdentifier!);
}
