using System.Globalization;

using AlteTix.Games.Contracts;

using CommunityToolkit.Mvvm.ComponentModel;

namespace AlteTix.Games.Client.Core.ViewModels;

/// <summary>
///     One achievement of the gallery, already shaped for display: rarity, hidden-and-locked marks, unlock date, progress
///     percentage. Built from a <see cref="AchievementView"/> the server did all the secret-keeping for.
/// </summary>
public sealed partial class AchievementItem : ObservableObject
{
    public AchievementItem( AchievementView view )
    {
        this.View = view;
    }

    public AchievementView View { get; }

    public string DisplayName => this.View.DisplayName;

    public string Description => this.View.Description;

    public bool Unlocked => this.View.Unlocked;

    /// <summary>
    ///     A hidden achievement nobody has earned yet — the description field already holds a hint (or nothing); the card
    ///     labels it as the secret it is.
    /// </summary>
    public bool IsLockedHidden => this.View.Hidden && !this.View.Unlocked;

    /// <summary>
    ///     Counter achievements — still locked, but with a known target.
    /// </summary>
    public bool HasProgress => !this.View.Unlocked && this.View.ProgressMax is > 0;

    /// <summary>
    ///     0–100, ready for a progress bar.
    /// </summary>
    public double ProgressPercent => this.View.ProgressMax is > 0 and var max ? this.View.Progress * 100.0 / max : 0.0;

    /// <summary>
    /// Unlike HasProgress, this shows text for any non-null max, including 0 and unlocked
    /// achievements, e.g. "12 / 12".
    /// </summary>
    public string ProgressText => this.View.ProgressMax is { } max ? $"{this.View.Progress} / {max}" : string.Empty;

    /// <summary>
    /// The unlock time is converted to local time before formatting with the current culture, so
    /// the shown date can differ from the UTC date.
    /// </summary>
    public string StatusText => this.View.UnlockedUtc is { } at ? "Unlocked " + at.ToLocalTime().ToString( "d MMM yyyy", CultureInfo.CurrentCulture ) : "Locked";

    public string RarityText => $"{this.View.RarityPercent.ToString( "0.0", CultureInfo.CurrentCulture )}% of players";

    /// <summary>
    ///     Path of the icon shown for this achievement. Null when there is none.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor( nameof( HasIcon ) )]
    private string? iconPath;

    /// <summary>
    /// Changes to IconPath also raise a change for HasIcon through the generated setter.
    /// </summary>
    public bool HasIcon => this.IconPath is not null;
}
