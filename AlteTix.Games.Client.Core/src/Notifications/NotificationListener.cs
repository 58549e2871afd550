using AlteTix.Games.Contracts;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;

namespace AlteTix.Games.Client.Core.Notifications;

// The client's live link to the platform: reconnects on its own and keeps asking for a fresh token,
// so a link that outlives a session does not go stale. Credentials never touch this class.
public sealed class NotificationListener : IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Uri serverAddress;
    private readonly Func<Task<string?>> accessToken;
    private readonly Action<HttpConnectionOptions>? configure;

    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30),
    ];

    public NotificationListener(Uri serverAddress,
        Func<Task<string?>> accessToken,
        Action<HttpConnectionOptions>? configure = null)
    {
        this.serverAddress = serverAddress;
        this.accessToken = accessToken;
        this.configure = configure;
    }

    private HubConnection? _connection;
    private CancellationTokenSource? _stop;

    // Raised for each notice the hub pushes.
    public event EventHandler<AchievementUnlockedNotice>? AchievementUnlocked;
    public event EventHandler<PresenceChangedNotice>? PresenceChanged;
    public event EventHandler? FriendsChanged;

    // Raised on every connection, including the first: sessions and requests made while this
    // client was not listening must not be missed.
    public event EventHandler? Connected;

    /// <summary>
    /// False while the connection is reconnecting or connecting, not only once it has stopped for
    /// good.
    /// </summary>
    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    public async Task StartAsync()
    {
        // The gate keeps StartAsync and StopAsync from interleaving, so at most one connection and
        // one retry loop exist at a time.
        await _gate.WaitAsync();
        try
        {
            // A second StartAsync has no effect until StopAsync has cleared the connection.
            if (_connection is not null)
            {
                return;
            }

            _stop = new CancellationTokenSource();
            // The token is captured per connection, so the Closed handler of an old connection
            // still sees its own cancellation after a restart.
            var stop = _stop.Token;
            var connection = new HubConnectionBuilder()
                .WithUrl(new Uri(serverAddress, "hubs/notifications"), options =>
                {
                    // The provider is called on every connect and reconnect, which is how each
                    // attempt gets a fresh token.
                    options.AccessTokenProvider = accessToken;

                    // Lets the caller adjust the connection, for example its HTTP handler.
                    configure?.Invoke(options);
                })
                .WithAutomaticReconnect(new ForeverRetryPolicy())
                .Build();

            connection.On<AchievementUnlockedNotice>(NotificationHub.AchievementUnlocked, n => AchievementUnlocked?.Invoke(this, n));
            connection.On<PresenceChangedNotice>(NotificationHub.PresenceChanged, n => PresenceChanged?.Invoke(this, n));
            connection.On(NotificationHub.FriendsChanged, () => FriendsChanged?.Invoke(this, EventArgs.Empty));
            // Reconnected fires only after automatic recovery; first starts and restarts after
            // Closed raise Connected from ConnectLoopAsync instead.
            connection.Reconnected += _ =>
            {
                Connected?.Invoke(this, EventArgs.Empty);
                return Task.CompletedTask;
            };

            // A closed connection is no longer retried automatically, so keep trying until
            // StopAsync is called.
            connection.Closed += error =>
            {
                if (!stop.IsCancellationRequested)
                {
                    // Starting at attempt 1 gives a 2 second delay first, so a server that drops
                    // connections at once is not hammered in a tight loop.
                    _ = Task.Run(() => ConnectLoopAsync(connection, stop, firstAttempt: 1));
                }

                return Task.CompletedTask;
            };

            _connection = connection;
            // The loop is not awaited, so StartAsync returns before any handshake; failures are
            // retried inside the loop, never thrown to the caller.
            _ = ConnectLoopAsync(connection, stop, firstAttempt: 0);
        }
        finally
        {
            _gate.Release();
        }
    }

    // StartAsync returns before the handshake completes, so a caller that asks for data right after
    // would race the connection and silently get nothing.
    public async Task<bool> WaitUntilConnectedAsync(TimeSpan timeout)
    {
        // This polls every 50 ms, so it can return up to about 50 ms after the timeout, with the
        // final state.
        var until = DateTime.UtcNow + timeout;
        while (!IsConnected && DateTime.UtcNow < until)
        {
            await Task.Delay(50);
        }
        return IsConnected;
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Cancelling first stops the Closed handler and any retry loop from starting the
            // connection again while it is being disposed.
            _stop?.Cancel();
            if (_connection is not null)
            {
                await _connection.DisposeAsync();
            }

            _connection = null;
            _stop?.Dispose();
            _stop = null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private sealed class ForeverRetryPolicy : IRetryPolicy
    {
        public TimeSpan? NextRetryDelay(RetryContext retryContext)
            => RetryDelays[(int)Math.Min(retryContext.PreviousRetryCount, RetryDelays.Length - 1)]
               + TimeSpan.FromMilliseconds(Random.Shared.Next(0, 1000));
    }

    // Plain start attempts with growing delays, on top of what SignalR does when the whole
    // connection drops.
    private async Task ConnectLoopAsync(HubConnection connection, CancellationToken stop, int firstAttempt)
    {
        var attempt = firstAttempt;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(RetryDelays[Math.Min(attempt, RetryDelays.Length - 1)], stop);
                // Another loop, or SignalR's own reconnect, may already have started this
                // connection; StartAsync throws unless the state is Disconnected.
                if (connection.State != HubConnectionState.Disconnected)
                {
                    return;
                }

                await connection.StartAsync(stop);
                Connected?.Invoke(this, EventArgs.Empty);
                return;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (ObjectDisposedException) { return; }
            catch (Exception) { attempt++; }
        }
    }
}
