/*
 * Reads a site's cookies through the WebView2 cookie manager and its localStorage through a
 * script, and serializes both as Playwright storage-state JSON with a single origin.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace VallaTec.App.Services;

/// <summary>
/// The WebView2 cookies and localStorage of a site as Playwright storage-state JSON
/// (<c>{"cookies":[…],"origins":[{"origin":…,"localStorage":[…]}]}</c>), which SessionStore keeps and
/// PlaywrightHost.ImportStorageState takes.
/// </summary>
public static class WebView2StorageExporter
{
    public static async Task<string> ExportStorageStateJsonAsync(CoreWebView2 core, string url)
    {
        var cookies = await core.CookieManager.GetCookiesAsync(url);
        // The script yields `[key, value]` pairs, or an empty array when reading localStorage
        // throws.
        var localStorageJson = await core.ExecuteScriptAsync(
            "(function(){ try { return JSON.stringify(Object.entries(window.localStorage)); } catch (e) { return '[]'; } })()");
        // `ExecuteScriptAsync` returns the script's result JSON-encoded, so the string returned by
        // `JSON.stringify` is decoded once to a string and then again to the list of pairs.
        var entries = JsonSerializer.Deserialize<List<List<string>>>(JsonSerializer.Deserialize<string>(localStorageJson) ?? "[]") ?? [];

        // Session cookies get expires -1, and the others get Unix seconds in UTC. Any SameSite
        // value other than Strict or Lax is written as "None", and localStorage entries that are
        // not exactly two items are dropped.
        var state = new
        {
            cookies = cookies.Select(c => new
            {
                name = c.Name,
                value = c.Value,
                domain = c.Domain,
                path = c.Path,
                expires = c.IsSession ? -1 : new DateTimeOffset(c.Expires.ToUniversalTime()).ToUnixTimeSeconds(),
                httpOnly = c.IsHttpOnly,
                secure = c.IsSecure,
                sameSite = c.SameSite switch
                {
                    CoreWebView2CookieSameSiteKind.Strict => "Strict",
                    CoreWebView2CookieSameSiteKind.Lax => "Lax",
                    _ => "None",
                },
            }).ToList(),
            origins = new[]
            {
                new
                {
                    // The origin keeps only the scheme, host and port of the URL, so all
                    // localStorage entries are filed under that one origin.
                    origin = new Uri(url).GetLeftPart(UriPartial.Authority),
                    localStorage = entries.Where(e => e.Count == 2).Select(e => new { name = e[0], value = e[1] }).ToList(),
                },
            },
        };
        return JsonSerializer.Serialize(state);
    }
}
