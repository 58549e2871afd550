using AlteTix.Games.Contracts;

using CommunityToolkit.Mvvm.ComponentModel;

namespace AlteTix.Games.Client.Core.ViewModels;

/// <summary>
///     One friend row: who and what they are playing, if anything (presence arrives live from the hub).
/// </summary>
public sealed partial class FriendItem : ObservableObject
{
    public FriendItem( string userId, string displayName, string? avatarUrl )
    {
        this.UserId = userId;
        this.DisplayName = displayName;
        this.AvatarUrl = avatarUrl;
        // The backing field is set directly, so no change notification is raised during
        // construction.
        this.presence = Presence.Offline;       // the snapshot says otherwise once the hub connects
    }

    public string UserId { get; }

    public string DisplayName { get; }

    /// <summary>
    ///     First letter for the avatar placeholder.
    /// </summary>
    public string Initial => this.DisplayName.Length == 0 ? "?" : this.DisplayName[ ..1 ].ToUpperInvariant();

    public string? AvatarUrl { get; }

    /// <summary>
    /// Each derived property below reads Presence, so it is listed here to be refreshed whenever
    /// Presence changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor( nameof( PresenceText ) )]
    [NotifyPropertyChangedFor( nameof( IsOnline ) )]
    [NotifyPropertyChangedFor( nameof( IsInGame ) )]
    private Presence presence;

    public string PresenceText => this.Presence.Text;

    public bool IsOnline => this.Presence.State == PresenceState.Online;

    public bool IsInGame => this.Presence.State == PresenceState.InGame;
}
