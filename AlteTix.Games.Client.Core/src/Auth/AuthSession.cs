using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using AlteTix.Games.Contracts;

namespace AlteTix.Games.Client.Core.Auth;

/// <summary>The result of a login attempt.</summary>
/// <param name="Status">The overall outcome.</param>
public sealed record class SignInResult(SignInStatus Status)
{
    /// <summary><see langword="true"/> when the user is signed in.</summary>
    public bool Succeeded => Status is SignInStatus.Succeeded;

    /// <summary>A short message suitable for display to the user.</summary>
    public string Message => Status switch
    {
        SignInStatus.Succeeded           => "Signed in.",
        SignInStatus.WrongCredentials    => "Wrong email, password or code.",
        SignInStatus.LockedOut           => "This account is locked. Wait 15 minutes, or ask an administrator if it stays locked.",
        SignInStatus.EmailNotConfirmed   => "Confirm your email address first: open the link in the email we sent you.",
        SignInStatus.TwoFactorRequired   => "Enter the 6-digit code from your authenticator app.",
        _                                => "The server could not be reached. Check your connection and try again.",
    };
}

/// <summary>
/// Signs the player in and out, keeps the access token fresh and decides when the user has
/// to sign in again.
///
/// <para>
/// Two tokens, only one of them exists for more than a few minutes. The <b>access token</b>
/// is a short-lived JWT sent on every request and kept <b>in memory only</b> &#x2013; losing
/// it on exit costs nothing. The <b>refresh token</b> is the long-lived one and the only
/// thing <see cref="TryRestoreAsync"/> needs to get the player back in tomorrow, so it goes
/// into the <see cref="ITokenStore"/>.
/// </para>
///
/// <para>
/// This class talks to the authentication host with a client that has no handler at all,
/// so it can never loop back into itself on a 401.
/// </para>
/// </summary>
/// <remarks>
/// CA1031 is suppressed because this is the single boundary between the API and the user
/// interface, and the contract is a result object rather than an exception.
/// </remarks>
[SuppressMessage("Design", "CA1031:Do not catch general exception types",
    Justification = "Sign-in and refresh must report a result object; any unexpected failure "
                  + "means stay signed out, never crash the launcher.")]
public sealed class AuthSession
{
    /// <summary>
    /// How long before its expiry an access token is already treated as expired, so a
    /// request on a slow connection does not arrive with a token that has just run out.
    /// </summary>
    static readonly TimeSpan ExpirySkew = TimeSpan.FromMinutes(1);

    private readonly HttpClient _authHttp;
    private readonly ITokenStore _tokenStore;
    private readonly TimeProvider _time;

    // Serialises refreshes. Two downloads waking up together must not send two refresh
    // tokens &#x2013; the server rotates them, so the second would be rejected and sign the
    // player out of a download that was running just fine.
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    private string? _accessToken;
    private DateTimeOffset _accessTokenExpires;

    /// <summary>
    /// <paramref name="authHttp"/> must be pinned to the authentication host and have no
    /// handler attached &#x2013; see the class remarks for why.
    /// </summary>
    public AuthSession(HttpClient authHttp, ITokenStore tokenStore, TimeProvider time)
    {
        _authHttp = authHttp;
        _tokenStore = tokenStore;
        _time = time;
    }

    /// <summary>Who is signed in now, or <see langword="null"/>. Loaded by signing in or restoring.</summary>
    public MeResponse? CurrentUser { get; private set; }

    /// <summary><see langword="true"/> once there is a known user.</summary>
    public bool IsSignedIn => CurrentUser is not null;

    /// <summary>Raised on the thread that caused the change. Marshal before touching the UI.</summary>
    public event EventHandler? Changed;

    /// <summary>Signs in with an email address and password, plus a code if two-factor is on.</summary>
    public async Task<SignInResult> SignInAsync(
        string email, string password, string? twoFactorCode = null,
        CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response;

        try
        {
            response = await _authHttp.PostAsJsonAsync(
                ApiRoutes.Login, new LoginRequest(email, password, twoFactorCode), cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
                                          && !cancellationToken.IsCancellationRequested)
        {
            return new SignInResult(SignInStatus.ServerUnavailable);
        }

        using (response)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A 401 from login carries its reason in the problem detail; anything not
                // recognised counts as wrong credentials.
                var detail = await TryReadProblemDetailAsync(response, cancellationToken);

                // The detail strings are matched exactly and are case-sensitive. A missing body,
                // or one that is not JSON, gives null and maps to WrongCredentials.
                var status = detail switch
                {
                    LoginFailureReasons.LockedOut         => SignInStatus.LockedOut,
                    LoginFailureReasons.NotAllowed        => SignInStatus.EmailNotConfirmed,
                    LoginFailureReasons.RequiresTwoFactor => SignInStatus.TwoFactorRequired,
                    _                                     => SignInStatus.WrongCredentials,
                };

                return new SignInResult(status);
            }

            if (!response.IsSuccessStatusCode)
                return new SignInResult(SignInStatus.ServerUnavailable);

            await AcceptTokensAsync(response, cancellationToken);
        }

        // Tokens are already stored at this point. If loading the profile fails, the result
        // reports ServerUnavailable, but the refresh token stays saved.
        return await LoadCurrentUserAsync(cancellationToken)
            ? new SignInResult(SignInStatus.Succeeded)
            : new SignInResult(SignInStatus.ServerUnavailable);
    }

    /// <summary>
    /// Tries to get signed back in from the saved refresh token. Called once at start-up.
    /// </summary>
    /// <returns><see langword="false"/> when there is nothing saved or it is no longer valid
    /// &#x2013; either way the right move is to show the sign-in screen.</returns>
    public async Task<bool> TryRestoreAsync(CancellationToken cancellationToken = default)
    {
        var refreshToken = await _tokenStore.LoadRefreshTokenAsync(cancellationToken);
        if (refreshToken is null)
            return false;

        // The stored token has already been checked here, but RefreshAsync loads it again under
        // the lock, because another caller may have rotated or cleared it in the meantime.
        if (!await RefreshAsync(cancellationToken))
            return false;

        return await LoadCurrentUserAsync(cancellationToken);
    }

    /// <summary>
    /// A fresh access token for the request about to be sent, or <see langword="null"/> when
    /// the user has to sign in again.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // The token counts as expired one minute early. With a 300-second lifetime issued at
        // 12:00:00, it is reused until 12:03:59 and refreshed from 12:04:00 onwards.
        if (_accessToken is not null && _time.GetUtcNow() < _accessTokenExpires - ExpirySkew)
            return _accessToken;

        // When the refresh fails, callers get null whatever the cause, so a network failure looks
        // the same to them as a rejected token. Only a 401 also clears the session.
        return await RefreshAsync(cancellationToken) ? _accessToken : null;
    }

    /// <summary>
    /// Gets a new access token from the refresh token. The server rotates the refresh token
    /// on every use, so a successful call also replaces the one in the store.
    /// </summary>
    /// <returns><see langword="false"/> when there is no refresh token, the server cannot be
    /// reached, or the server no longer accepts it &#x2013; in the last case the session has
    /// already been signed out.</returns>
    public async Task<bool> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Only one caller may refresh at a time. A caller that was waiting, or that was
        // about to start one of its own, may find another caller already succeeded. Its
        // snapshot was taken before this attempt, so the fresh token is what tells it no
        // new refresh is needed.
        var tokenBefore = _accessToken;

        // Waiting is cancellable. If the wait is cancelled it throws before the try block starts,
        // so the finally never releases a slot this caller never took.
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            // A different, non-null token means another caller refreshed while this one waited. A
            // null token never counts as fresh, so after a sign-out the refresh token is still
            // looked up.
            if (_accessToken is not null && _accessToken != tokenBefore)
                return true;

            var refreshToken = await _tokenStore.LoadRefreshTokenAsync(cancellationToken);
            if (refreshToken is null)
                return false;

            HttpResponseMessage response;

            try
            {
                response = await _authHttp.PostAsJsonAsync(
                    ApiRoutes.Refresh, new RefreshRequest(refreshToken), cancellationToken);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
                                              && !cancellationToken.IsCancellationRequested)
            {
                // No answer, not a bad token. Keep the stored refresh token and try again
                // next time.
                return false;
            }

            using (response)
            {
                // Only a 401 signs out. Other error statuses fall through to return false and keep
                // the stored token, so a server outage never discards a working refresh token.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Expired, revoked, or already used. There is nothing left to do with
                    // this refresh token, so sign out rather than keep trying.
                    await SignOutCoreAsync(cancellationToken);
                    return false;
                }

                if (!response.IsSuccessStatusCode)
                    return false;

                await AcceptTokensAsync(response, cancellationToken);
                return true;
            }
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>Signs out and forgets the saved refresh token.</summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        // Signing out takes the refresh lock, so it cannot interleave with a refresh that is about
        // to save a new refresh token after the store was cleared.
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            await SignOutCoreAsync(cancellationToken);
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private async Task SignOutCoreAsync(CancellationToken cancellationToken)
    {
        // The state is captured before clearing, so Changed fires only on a real transition from
        // signed in to signed out, and never for a session that was never signed in.
        var wasSignedIn = IsSignedIn;

        _accessToken = null;
        CurrentUser = null;
        await _tokenStore.ClearAsync(cancellationToken);

        if (wasSignedIn)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task AcceptTokensAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // A JSON body of null becomes an exception rather than a silent sign-in without tokens.
        // The exception propagates, because neither caller catches it.
        var tokens = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty token response.");

        _accessToken = tokens.AccessToken;
        // ExpiresIn is in seconds and is measured from when the response is read, not from when
        // the server issued the token. ExpirySkew absorbs the gap between the two.
        _accessTokenExpires = _time.GetUtcNow().AddSeconds(tokens.ExpiresIn);

        // The rotated refresh token is saved after the access token is set. If saving throws,
        // memory already holds the new access token while the store may still hold the old,
        // already used refresh token.
        await _tokenStore.SaveRefreshTokenAsync(tokens.RefreshToken, cancellationToken);
    }

    private async Task<bool> LoadCurrentUserAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ApiRoutes.Me);
            // The bearer header is set by hand, because this client has no handler that would add
            // it. This method relies on AcceptTokensAsync having just set _accessToken.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

            using var response = await _authHttp.SendAsync(request, cancellationToken);

            if (!response.IsSuccessStatusCode)
                return false;

            // A body of null leaves CurrentUser null, which makes the method return false even
            // though Changed is still raised below.
            CurrentUser = await response.Content.ReadFromJsonAsync<MeResponse>(cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
                                          && !cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return CurrentUser is not null;
    }

    /// <remarks>
    /// Reads only <c>detail</c>; every other field of the problem body is ignored.
    /// </remarks>
    private static async Task<string?> TryReadProblemDetailAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var problem = await response.Content.ReadFromJsonAsync<ProblemBody>(cancellationToken);
            return problem?.Detail;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record ProblemBody(string? Detail);
}
