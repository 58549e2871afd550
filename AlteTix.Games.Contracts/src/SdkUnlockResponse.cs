namespace AlteTix.Games.Contracts
{
    // ── Achievements SDK ──────────────────────────────────────────────

    /// <summary>Response from a single hit / progress API call.</summary>
    public sealed record SdkUnlockResponse(
        string ApiName,
        bool Unlocked,
        bool NewlyUnlocked,
        int Progress,
        int? ProgressMax);
}
