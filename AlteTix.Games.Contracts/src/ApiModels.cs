/*
 * Immutable request and response records exchanged with the authentication, profile and catalogue
 * endpoints; as positional records they compare by value and expose init-only properties.
 */
namespace AlteTix.Games.Contracts
{
    /// <summary>
    /// TwoFactorCode defaults to null, so callers can omit it when no second factor is needed.
    /// </summary>
    public sealed record LoginRequest(string Email, string Password, string? TwoFactorCode = null);
    public sealed record RefreshRequest(string RefreshToken);
    public sealed record TokenResponse(string TokenType, string AccessToken, long ExpiresIn, string RefreshToken);
    public sealed record MeResponse(string UserId, string DisplayName, string? Email, string? AvatarUrl, IReadOnlyList<string> Roles);
    public sealed record CatalogueItem(
        int Id, string Slug, string Title, string ShortDescription,
        string? CoverUrl, IReadOnlyList<string> Tags, string DeveloperName);
}
