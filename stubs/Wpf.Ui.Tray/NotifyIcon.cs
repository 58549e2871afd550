// Stand-in for WPF-UI's tray icon: Windows Forms' NotifyIcon does the work of showing it in the
// tray. Not the real library: only what the client's main window uses.
using System.Windows;

namespace Wpf.Ui.Tray.Controls;

/// <summary>An icon in the notification area, with a left-click event and a context menu.</summary>
public class NotifyIcon : FrameworkElement, IDisposable
{
    public static readonly RoutedEvent LeftClickEvent = EventManager.RegisterRoutedEvent(
        nameof(LeftClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NotifyIcon));

    private System.Windows.Forms.NotifyIcon? icon;

    public NotifyIcon() => Visibility = Visibility.Collapsed;

    public event RoutedEventHandler LeftClick
    {
        add => AddHandler(LeftClickEvent, value);
        remove => RemoveHandler(LeftClickEvent, value);
    }

    /// <summary>Opened by a right click on the icon.</summary>
    public System.Windows.Controls.ContextMenu? Menu { get; set; }

    /// <summary>Shows the icon in the tray; needs the window's handle, so call it from SourceInitialized on.</summary>
    public void Register()
    {
        if (icon is not null) return;
        icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = Window.GetWindow(this)?.Title ?? string.Empty,
            Visible = true,
        };
        icon.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
                RaiseEvent(new RoutedEventArgs(LeftClickEvent, this));
            else if (e.Button == System.Windows.Forms.MouseButtons.Right && Menu is not null)
                Menu.IsOpen = true;
        };
    }

    public void Dispose()
    {
        icon?.Dispose();
        icon = null;
        GC.SuppressFinalize(this);
    }
}
