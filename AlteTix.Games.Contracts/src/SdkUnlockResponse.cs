namespace AlteTix.Games.Contracts
{
    /// <summary>Response from a single unlock or progress call of the SDK API.</summary>
    public sealed record SdkUnlockResponse(
        string ApiName,
        bool Unlocked,
        bool NewlyUnlocked,
        int Progress,
        int? ProgressMax);
}
