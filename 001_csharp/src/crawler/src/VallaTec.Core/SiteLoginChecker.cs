/*
 * Guesses whether the current page is a sign-in screen. Any password input decides it at once;
 * otherwise the URL must contain a login-style path and the page must hold a form. Playwright
 * errors yield false.
 */
using Microsoft.Playwright;
using VallaTec.Session;

namespace VallaTec.Core;

public static class SiteLoginChecker
{
    public static async Task<bool> PageLooksLikeLoginAsync(IPage page)
    {
        try
        {
            if (await page.Locator("input[type=password]").CountAsync().ConfigureAwait(false) > 0)
            {
                return true;
            }

            var u = page.Url ?? string.Empty;
            // The substring test ignores case, so "/Login" and "/signin?next=x" both match.
            if ((u.Contains("/login", StringComparison.OrdinalIgnoreCase) ||
                 u.Contains("/signin", StringComparison.OrdinalIgnoreCase) ||
                 u.Contains("/sign-in", StringComparison.OrdinalIgnoreCase)) &&
                await page.Locator("form").CountAsync().ConfigureAwait(false) > 0)
            {
                return true;
            }
        }
        catch (PlaywrightException) { }
        return false;
    }
}
