/*
 * Posts an analysis request as JSON with a bearer token when one is available, and turns the reply
 * into an `AnalyzeResult`. A non-success status becomes a failed result carrying the server's
 * error text and status code. A success whose body deserializes to null also fails. Timeouts and
 * network errors propagate as exceptions.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace VallaTec.Ai;

/// <summary>
/// Client for the cloud page analysis (<c>POST /v1/analyze</c>) on the same server as the licence API.
/// A refusal from the server is a result with <see cref="AnalyzeResult.Success"/> false and the server's detail;
/// network faults stay exceptions.
/// </summary>
public sealed class AnalyzeApiClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly Func<string?> _accessToken;

    public AnalyzeApiClient(string baseUrl, Func<string?> accessToken)
    {
        // The 120-second timeout covers the whole call; exceeding it throws rather than returning
        // a failed result.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromSeconds(120),
        };
        _accessToken = accessToken;
    }

    public async Task<AnalyzeResult> AnalyzeAsync(AnalyzeRequest request, CancellationToken cancellationToken = default)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Post, "/v1/analyze")
        {
            Content = JsonContent.Create(request),
        };
        // The token is fetched on every request, so a refreshed token takes effect at once; a null
        // or empty token sends no Authorization header.
        var token = _accessToken();
        if (!string.IsNullOrEmpty(token))
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var resp = await _http.SendAsync(msg, cancellationToken).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // The error text is the server's `detail` string, else the trimmed body, else a status
            // line. For example, a 429 with a blank body gives "HTTP 429".
            return new AnalyzeResult(false, null, DetailOf(body) ?? $"HTTP {(int)resp.StatusCode}", (int)resp.StatusCode);
        }

        var response = await resp.Content.ReadFromJsonAsync<AnalyzeResponse>(cancellationToken).ConfigureAwait(false);
        // A success status whose JSON body is `null` still counts as a failure.
        return response is null
            ? new AnalyzeResult(false, null, "empty response", (int)resp.StatusCode)
            : new AnalyzeResult(true, response, null, (int)resp.StatusCode);
    }

    private static string? DetailOf(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("detail", out var detail)
                && detail.ValueKind == JsonValueKind.String)
                return detail.GetString();
        }
        catch (JsonException)
        {
        }
        // A body that is not JSON, or has no string `detail` property, is returned trimmed as the
        // error text.
        return body.Trim();
    }

    /// <summary>
    /// `StatusCode` holds the HTTP status of the reply, for success and failure alike.
    /// </summary>
    public sealed record AnalyzeResult(bool Success, AnalyzeResponse? Response, string? Error, int StatusCode = 0);

    public void Dispose() => _http.Dispose();
}
