/*
 * Hosts the main shell window, which wires up navigation and reacts to sign-in changes by starting
 * or stopping background services and showing either the library or the sign-in page. The saved
 * session is restored once on Loaded before the first routing. When the window is closed, it hides
 * to the tray if the CloseToTray setting is on, unless the close comes from the tray's Quit
 * command.
 */
using System.ComponentModel;
using System.Windows;
using AlteTix.Games.Client.Core.Auth;
using AlteTix.Games.Client.Core.Installs;
using AlteTix.Games.Client.Core.Notifications;
using AlteTix.Games.Client.Core.Settings;
using AlteTix.Games.Client.Services;
using AlteTix.Games.Client.ViewModels;
using AlteTix.Games.Client.Views;
using Wpf.Ui.Controls;

namespace AlteTix.Games.Client
{
    public partial class MainWindow : FluentWindow
    {
        private readonly AuthSession _session;
        private readonly ShellViewModel _shell;
        private readonly SettingsStore _settings;
        private readonly InstallManager _installs;
        private readonly GameUpdateWatcher _updateWatcher;
        private readonly NotificationListener _notifications;
        /// <summary>
        /// Set only by the tray's Quit command, so that OnClosing lets the close go through instead
        /// of hiding the window.
        /// </summary>
        private bool _quitting;

        public MainWindow(IServiceProvider services, AuthSession session, ShellViewModel shell, WpfNavigator navigator, SettingsStore settings, InstallManager installs, GameUpdateWatcher updateWatcher, NotificationListener notifications, AchievementToasts toasts, FriendUpdates friendUpdates)
        {
            _notifications = notifications;
            _session = session;
            _shell = shell;
            _settings = settings;
            _installs = installs;
            _updateWatcher = updateWatcher;
            DataContext = shell;
            InitializeComponent();

            RootNavigation.SetServiceProvider(services);
            navigator.Attach(RootNavigation);

            // The session may raise Changed from a background thread, so ShowCurrentState is
            // queued onto the UI dispatcher.
            _session.Changed += (_, _) => Dispatcher.InvokeAsync(ShowCurrentState);
            SourceInitialized += (_, _) => TrayIcon.Register();
            Loaded += async (_, _) =>
            {
                // Passes a default token, so the restore cannot be cancelled.
                await _session.TryRestoreAsync(default);
                ShowCurrentState();
                shell.Updates.Start();
            };
        }

        public void ShowFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Settings are loaded on each close attempt, so a change to CloseToTray takes effect
            // without a restart.
            if (!_quitting && _settings.Load().CloseToTray)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            TrayIcon.Dispose();
            base.OnClosed(e);
            // Shuts the whole application down, whatever other windows remain open.
            System.Windows.Application.Current.Shutdown();
        }

        private void ShowCurrentState()
        {
            _shell.Update();
            if (_session.IsSignedIn)
            {
                _installs.Start();
                _updateWatcher.Start();
                _notifications.StartAsync();
            }
            else
            {
                _notifications.StopAsync();
            }
            // Routes to LibraryPage when signed in and to SignInPage otherwise.
            RootNavigation.Navigate(_session.IsSignedIn ? typeof(LibraryPage) : typeof(SignInPage), null);
        }

        private void OnTrayLeftClick(object sender, RoutedEventArgs e)
        {
            ShowFromTray();
        }

        private void OnTrayOpen(object sender, RoutedEventArgs e)
        {
            ShowFromTray();
        }

        private void OnTrayQuit(object sender, RoutedEventArgs e)
        {
            // Must be set before Close, or OnClosing would cancel the close and hide the window to
            // the tray again.
            _quitting = true;
            Close();
        }
    }
}
