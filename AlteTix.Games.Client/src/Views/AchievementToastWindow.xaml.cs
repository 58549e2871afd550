using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using AlteTix.Games.Contracts;

namespace AlteTix.Games.Client.Views;

/// <summary>
/// The desktop toast shown for an <see cref="AchievementUnlockedNotice"/>, built on a
/// plain <see cref="System.Windows.Window"/>: it dismisses itself after
/// <see cref="VisibleFor"/>, never blocks, and several can be shown at once.
/// Positioned and animated in code-behind, since a screen-relative toast is computed
/// from the runtime work-area bounds rather than declarable at design time.
/// </summary>
public partial class AchievementToastWindow
{
    /// <summary>
    /// How long a toast stays on screen before it fades out.
    /// </summary>
    public static readonly TimeSpan VisibleFor = TimeSpan.FromSeconds(6);

    /// <summary>
    /// The icon is optional; with no path, or one that fails to load, the trophy symbol stays
    /// visible.
    /// </summary>
    public AchievementToastWindow(AchievementUnlockedNotice notice, string? iconPath)
    {
        InitializeComponent();

        NameText.Text = notice.DisplayName;
        GameText.Text = notice.GameTitle;
        AutomationProperties.SetName(this, $"Achievement unlocked: {notice.DisplayName}");

        if (iconPath is not null)
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the file fully during EndInit, so the file is not held open and
                // read errors surface inside this try.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = 112; // decoded at display size, not full resolution
                image.UriSource = new Uri(iconPath);
                image.EndInit();
                IconImage.Source = image;
                // Only hidden after EndInit succeeds, so a failed decode leaves the trophy in
                // place.
                TrophyIcon.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException or FileFormatException)
            {
                // Decoding failed (corrupt/empty file, missing file) -- keep the vector
                // fallback instead of a broken/empty image control.
            }
        }
    }

    /// <summary>
    /// Stacks upward from the bottom-right corner, one slot per still-visible toast,
    /// so several unlocks at once don't land on top of each other.
    /// </summary>
    public void ShowAt(int slot)
    {
        // Shown first because ActualWidth and ActualHeight are zero until the window is laid out,
        // and the position below needs them.
        Show();

        var workArea = SystemParameters.WorkArea;
        Left = workArea.Right - ActualWidth - 8;
        // Each slot is one toast height plus a 4-pixel gap; for example, a 80-pixel toast in slot
        // 1 sits at Bottom - 168 - 8.
        Top = workArea.Bottom - (ActualHeight + 4) * (slot + 1) - 8;

        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));

        // One timer per toast, so each fades on its own schedule; Close runs only after the 400 ms
        // fade ends.
        var timer = new DispatcherTimer { Interval = VisibleFor };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
            fade.Completed += (_, _) => Close();
            BeginAnimation(OpacityProperty, fade);
        };
        timer.Start();
    }
}
