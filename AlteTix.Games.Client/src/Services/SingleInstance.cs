namespace AlteTix.Games.Client.Services;

/// <summary>One running client per user: a later start signals the first one and ends.</summary>
public static class SingleInstance
{
    private const string MutexName = @"Local\AlteTixGames.Client";
    private const string SignalName = @"Local\AlteTixGames.Client.Activate";

    /// <summary>
    /// The first instance gets a handle to keep while it runs, and <paramref name="onSecondLaunch"/>
    /// runs each time the program is started again; a later instance signals the first and gets null.
    /// </summary>
    public static IDisposable? TryAcquire(Action onSecondLaunch)
    {
        var mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            using var first = EventWaitHandle.OpenExisting(SignalName);
            first.Set();
            return null;
        }

        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, SignalName);
        var stop = new ManualResetEvent(false);
        var listener = new Thread(() =>
        {
            while (WaitHandle.WaitAny([signal, stop]) == 0)
                onSecondLaunch();
        }) { IsBackground = true, Name = "Second launch listener" };
        listener.Start();
        return new Instance(mutex, signal, stop, listener);
    }

    private sealed class Instance(Mutex mutex, EventWaitHandle signal, ManualResetEvent stop, Thread listener) : IDisposable
    {
        public void Dispose()
        {
            stop.Set();
            listener.Join();
            signal.Dispose();
            stop.Dispose();
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
