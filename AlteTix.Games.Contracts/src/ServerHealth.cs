namespace AlteTix.Games.Contracts;

/// <summary>
/// The client's own health, derived from the most recent HTTP call — there is no separate
/// timer, so the signal is free: any request the hub already makes (<c>/me</c>,
/// <c>/me/launch</c>, and so on) doubles as a liveness probe.
/// </summary>
public enum ServerHealth
{
    /// <summary>Setup is still in progress, or the app has been signed out.</summary>
    Offline,

    /// <summary>
    /// The last call couldn't reach the server at all — no HTTP response. Transport
    /// distress only; the session state behind it is still being worked out.
    /// </summary>
    Unhealthy,

    /// <summary>The server is reachable but the session behind the app isn't usable.</summary>
    Degraded,

    /// <summary>The last call succeeded — the server is reachable and this session works.</summary>
    Healthy
}
