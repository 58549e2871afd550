/*
 * Pairs one library entry with its install record for the library list. It exposes display strings
 * derived from the entry and a CoverPath that raises change notifications when set after
 * construction. Matches decides whether the entry passes the search filter.
 */
using AlteTix.Games.Client.Core.Installs;
using AlteTix.Games.Contracts;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AlteTix.Games.Client.Core.ViewModels;

/// <summary>An entry in the library list.</summary>
public sealed partial class LibraryGameItem : ObservableObject
{
    public LibraryGameItem(LibraryItem item, GameInstallInfo install)
    {
        Item    = item;
        Install = install;
    }

    public LibraryItem      Item    { get; }
    public GameInstallInfo  Install { get; }

    public int    GameId          => Item.GameId;
    public string Slug            => Item.Slug;
    public string Title           => Item.Title;
    public string Developer       => Item.DeveloperName is not null ? "by " + Item.DeveloperName : string.Empty;
    /// <summary>
    /// A released version with a null size is shown with the formatted value of zero bytes.
    /// </summary>
    public string VersionText     => Item.CurrentVersion is not null
                                        ? "Version " + Item.CurrentVersion + " · " + ByteFormat.Format(Item.CurrentSizeBytes ?? 0)
                                        : "No version released yet";
    public string PlaytimeText    => ByteFormat.Playtime(Item.PlaytimeSeconds);

    [ObservableProperty] public partial string? CoverPath { get; set; }

    /// <summary>
    /// A blank or whitespace search matches every entry. Otherwise the trimmed text is looked for,
    /// ignoring case, in the title and in the developer name if there is one, so "  knight "
    /// matches the title "Hollow Knight".
    /// </summary>
    public bool Matches(string search)
        => string.IsNullOrWhiteSpace(search)
            || Title.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
            || Item.DeveloperName?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) == true;
}
