using AlteTix.Games.Contracts;

namespace AlteTix.Games.Client.Core;

/// <summary>Reads the body of the server's /health answer.</summary>
public static class ServerHealthParser
{
    /// <summary>"Healthy" is <see cref="ServerHealth.Healthy"/>; any other answer means the server is up but not well.</summary>
    public static ServerHealth Parse(string body)
        => body.Trim() == "Healthy" ? ServerHealth.Healthy : ServerHealth.Degraded;
}
