using System.Diagnostics;

namespace AlteTix.Games.Client.Core.Installs;

// Caps how fast a download may read, in megabits per second (0 means unlimited). A limiter shared
// by several streams caps them together.
public sealed class BandwidthLimiter
{
    private readonly object _gate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _bytesPerSecond;
    private double _allowance;
    private double _lastSeconds;

    public BandwidthLimiter(int megabitsPerSecond = 0) => SetLimit(megabitsPerSecond);

    public void SetLimit(int megabitsPerSecond)
    {
        lock (_gate)
        {
            // For example, 100 Mbps becomes 12,500,000 bytes per second. The long arithmetic keeps
            // large limits from overflowing int.
            _bytesPerSecond = megabitsPerSecond <= 0 ? 0 : megabitsPerSecond * 1_000_000L / 8;
            // Changing the limit refills the bucket, so the first second after a change runs at
            // full speed.
            _allowance = _bytesPerSecond;
        }
    }

    // Returns once the requested bytes may be read. Unlimited returns immediately.
    public async Task WaitAsync(int bytes, CancellationToken cancellationToken)
    {
        while (true)
        {
            TimeSpan wait;
            lock (_gate)
            {
                if (_bytesPerSecond == 0) return;

                var now = _clock.Elapsed.TotalSeconds;
                // The allowance refills in proportion to elapsed time and is capped at one
                // second's worth, so an idle period cannot build up a burst larger than that.
                _allowance = Math.Min(_bytesPerSecond, _allowance + (now - _lastSeconds) * _bytesPerSecond);
                _lastSeconds = now;

                // A read larger than one second's worth goes ahead once the allowance is full and
                // is paid back as debt.
                if (_allowance >= bytes || _allowance >= _bytesPerSecond)
                {
                    // This can drive the allowance negative, and later reads then wait until that
                    // debt refills.
                    _allowance -= bytes;
                    return;
                }

                // Wait just long enough for the deficit to refill, then re-check.
                wait = TimeSpan.FromSeconds((bytes - _allowance) / _bytesPerSecond);
            }

            await Task.Delay(wait, cancellationToken);
        }
    }
}
