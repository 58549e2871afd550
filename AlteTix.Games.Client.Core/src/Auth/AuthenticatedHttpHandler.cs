using System.Net;
using System.Net.Http.Headers;

namespace AlteTix.Games.Client.Core.Auth;

/// <summary>
/// Signs requests with the session's bearer token and, on an expired token,
/// refreshes once and retries.
///
/// If the retry also fails the session has genuinely ended, and the 401 is
/// handed to the caller as-is.
/// </summary>
public sealed class AuthenticatedHttpHandler : DelegatingHandler
{
    private readonly AuthSession _session;

    public AuthenticatedHttpHandler(AuthSession session)
    {
        _session = session;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A null token sends the request unauthenticated and disables the retry below.
        string? token = await _session.GetAccessTokenAsync(cancellationToken);
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        HttpResponseMessage response = await base.SendAsync(request, cancellationToken);

        // Retry only on 401 for a request that carried a token and whose body can be replayed;
        // anything else is returned untouched.
        if (response.StatusCode is not HttpStatusCode.Unauthorized
            || token is null
            || !CanRetry(request))
            return response;

        // A failed refresh hands back the original 401 so the caller sees the session has ended.
        if (!await _session.RefreshAsync(cancellationToken))
            return response;

        string? fresh = await _session.GetAccessTokenAsync(cancellationToken);
        if (fresh is null)
            return response;

        // The first response is disposed only once a retry is certain; on every earlier exit it is
        // still returned to the caller.
        response.Dispose();

        using HttpRequestMessage retry = await CloneAsync(request, cancellationToken);
        retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", fresh);
        // The retried response is returned as-is with no second refresh, so a repeated 401 ends
        // it.
        return await base.SendAsync(retry, cancellationToken);
    }

    // Retry only what can be retried faithfully: no body, or a body we already
    // hold in memory. A streamed body (a large upload) cannot be replayed.
    private static bool CanRetry(HttpRequestMessage request) =>
        request.Content is null or ByteArrayContent;

    private static async Task<HttpRequestMessage> CloneAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A sent HttpRequestMessage cannot be sent again, so the retry needs a fresh copy.
        var clone = new HttpRequestMessage(request.Method, request.RequestUri) { Version = request.Version };

        foreach (var header in request.Headers)
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);

        if (request.Content is not null)
        {
            // Safe to read again only because CanRetry allowed just ByteArrayContent, which holds
            // its bytes in memory.
            byte[] bytes = await request.Content.ReadAsByteArrayAsync(cancellationToken);
            clone.Content = new ByteArrayContent(bytes);
            foreach (var header in request.Content.Headers)
                clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        return clone;
    }
}
