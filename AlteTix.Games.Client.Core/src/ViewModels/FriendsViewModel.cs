/*
 * Loads the accepted friends, incoming requests and outgoing requests from the platform API and
 * keeps them in three bound collections whose contents are replaced in place. Each friend action
 * runs through RunAsync, which shows the server's message and then reloads every list through
 * LoadAsync. Presence notices update one friend and re-sort the friend list. The computed flags
 * and header read collection counts, so NotifyLists raises their change events by hand after each
 * reload or re-sort.
 */
using System.Collections.ObjectModel;
using AlteTix.Games.Contracts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AlteTix.Games.Client.Core.ViewModels;

/// <summary>
/// The Friends window: the accepted friend list with live presence, the
/// incoming and outgoing requests, and a box to send a new request.
/// </summary>
/// <remarks>
/// Presence is kept live through <see cref="ApplyPresence"/>.
/// Every mutation goes through an HTTP call and reloads the lists afterwards.
/// </remarks>
public sealed partial class FriendsViewModel : ObservableObject
{
    private readonly PlatformApiClient _api;
    private readonly IClientNavigator _navigator;

    public FriendsViewModel(PlatformApiClient api, IClientNavigator navigator)
    {
        _api = api;
        _navigator = navigator;
        // The collections are created once and never reassigned, so views stay bound to the same
        // instances while Replace swaps their contents.
        Friends = [];
        Incoming = [];
        Outgoing = [];
    }

    /// <summary>Accepted friends.</summary>
    public ObservableCollection<FriendItem> Friends { get; }

    /// <summary>Requests other people sent this user.</summary>
    public ObservableCollection<FriendItem> Incoming { get; }

    /// <summary>Requests this user sent, still waiting for an answer.</summary>
    public ObservableCollection<FriendItem> Outgoing { get; }

    /// <summary>
    /// Raising CanExecuteChanged on each edit makes the send button re-check CanSend as the user
    /// types.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendRequestCommand))]
    private string _newFriendName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage))]
    private string? _message;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;

    public bool HasMessage => Message is not null;

    public bool HasError => ErrorMessage is not null;

    public bool HasIncoming => Incoming.Count > 0;

    public bool HasOutgoing => Outgoing.Count > 0;

    /// <summary>True when loading finished without an error and there are no friends.</summary>
    public bool HasNoFriends => !IsLoading && ErrorMessage is null && Friends.Count == 0;

    /// <summary>Header text with the total and the number currently online.</summary>
    public string FriendsHeader =>
        $"Friends ({Friends.Count}) · {Friends.Count(f => f.Presence.State != PresenceState.Offline)} online";

    /// <summary>Loads all three lists from the server.</summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var response = await _api.GetFriendsAsync();
            // Only accepted friends carry presence from the response; request entries keep
            // whatever Presence FriendItem starts with.
            Replace(Friends, response.Friends.Select(f => new FriendItem(f.UserId, f.DisplayName, f.AvatarUrl) { Presence = f.Presence }));
            Replace(Incoming, response.Incoming.Select(r => new FriendItem(r.UserId, r.DisplayName, r.AvatarUrl)));
            Replace(Outgoing, response.Outgoing.Select(r => new FriendItem(r.UserId, r.DisplayName, r.AvatarUrl)));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ErrorMessage = "Friends could not be loaded. Check your connection and try again.";
        }
        finally
        {
            IsLoading = false;
            // Runs on success and on failure, so the flags and the header match the lists in both
            // cases.
            NotifyLists();
        }
    }

    /// <summary>Reorders the list when a friend comes online or goes offline.</summary>
    public void ApplyPresence(PresenceChangedNotice notice)
    {
        // Notices for users who are not accepted friends, such as pending requests, are ignored.
        var item = Friends.FirstOrDefault(f => f.UserId == notice.UserId);
        if (item is null)
        {
            return;
        }

        item.Presence = notice.Presence;
        // Higher PresenceState values come first, then names in case-insensitive order, so "alice"
        // sorts before "Bob" within the same state.
        var sorted = Friends
            .OrderByDescending(f => f.Presence.State)
            .ThenBy(f => f.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        Replace(Friends, sorted);
        NotifyLists();
    }

    private bool CanSend => !string.IsNullOrWhiteSpace(NewFriendName);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendRequestAsync()
    {
        // CanSend has already rejected blank input, so the trimmed name is never empty.
        var target = NewFriendName.Trim();
        // The box is cleared only when the server reports success, so a rejected name stays in the
        // box for correction.
        if (await RunAsync(() => _api.SendFriendRequestAsync(target)))
        {
            NewFriendName = string.Empty;
        }
    }

    [RelayCommand]
    private Task AcceptAsync(FriendItem item) => RunAsync(() => _api.AcceptFriendAsync(item.UserId));

    [RelayCommand]
    private Task DeclineAsync(FriendItem item) => RunAsync(() => _api.DeclineFriendAsync(item.UserId));

    [RelayCommand]
    private async Task RemoveAsync(FriendItem item)
    {
        // If the user cancels the dialog, no request is sent and the lists are not reloaded.
        if (await _navigator.ConfirmAsync(
                "Remove friend", $"Remove {item.DisplayName} from your friends?", "Remove"))
        {
            await RunAsync(() => _api.RemoveFriendAsync(item.UserId));
        }
    }

    [RelayCommand]
    private void OpenProfile(FriendItem item) =>
        _navigator.OpenInBrowser(_api.WebPage("u/" + Uri.EscapeDataString(item.DisplayName)));

    [RelayCommand]
    private void OpenFriendsPage() => _navigator.OpenInBrowser(_api.WebPage("friends"));

    /// <summary>
    /// Returns the server's Succeeded flag and reloads the lists even when that flag is false. On a
    /// connection failure it returns false without reloading.
    /// </summary>
    private async Task<bool> RunAsync(Func<Task<FriendActionResult>> action)
    {
        try
        {
            var result = await action();
            Message = result.Message;
            await LoadAsync();
            return result.Succeeded;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Action feedback goes to Message, while load failures go to ErrorMessage, so the two
            // can be shown at the same time.
            Message = "The server could not be reached. Try again in a moment.";
            return false;
        }
    }

    private void NotifyLists()
    {
        OnPropertyChanged(nameof(HasIncoming));
        OnPropertyChanged(nameof(HasOutgoing));
        OnPropertyChanged(nameof(HasNoFriends));
        OnPropertyChanged(nameof(FriendsHeader));
    }

    private static void Replace(ObservableCollection<FriendItem> target, IEnumerable<FriendItem> items)
    {
        // The items are copied before Clear because ApplyPresence can pass a sequence built from
        // target itself; clearing first would lose those items.
        var list = items.ToList();
        target.Clear();
        foreach (var item in list)
        {
            target.Add(item);
        }
    }
}
