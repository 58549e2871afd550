using AlteTix.Games.Client.Core;
using AlteTix.Games.Client.Core.Installs;
using AlteTix.Games.Client.Core.Notifications;
using AlteTix.Games.Client.Core.ViewModels;
using AlteTix.Games.Client.Views;
using AlteTix.Games.Contracts;

namespace AlteTix.Games.Client.Services;

/// <summary>
/// Shows a toast for every unlocked achievement, stacked in the lowest free slot while earlier ones
/// are still visible, and refreshes the game page's gallery.
/// </summary>
public sealed class AchievementToasts
{
    private readonly ImageCache _images;
    private readonly GameDetailsViewModel _details;
    private readonly HashSet<int> _usedSlots = [];

    public AchievementToasts(NotificationListener notifications, ImageCache images, GameDetailsViewModel details, IUiDispatcher dispatcher)
    {
        _images = images;
        _details = details;
        notifications.AchievementUnlocked += (_, notice) => dispatcher.Post(() => _ = ShowAsync(notice));
    }

    private async Task ShowAsync(AchievementUnlockedNotice notice)
    {
        var toast = new AchievementToastWindow(notice, await _images.GetAsync(notice.IconUrl));
        var slot = 0;
        while (!_usedSlots.Add(slot)) slot++;
        toast.Closed += (_, _) => _usedSlots.Remove(slot);
        toast.ShowAt(slot);

        await _details.OnAchievementUnlockedAsync(notice.GameId);
    }
}
