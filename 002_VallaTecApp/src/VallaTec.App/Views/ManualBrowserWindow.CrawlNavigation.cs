/*
 * Drives pagination and detail capture inside the embedded WebView2 browser by running scripts
 * against window.__ECPicker in the list or detail frame and by sending DevTools Protocol mouse and
 * key events. A page change scrolls the pager into view and clicks its centre through DevTools,
 * with a script click as the fallback. WaitForPaginationAdvanceAsync then polls the active page
 * number, the top-level URL and a list fingerprint until the new page has settled and items are
 * present. Detail rows are read either by navigating to a detail URL or by clicking a row link,
 * and the listing can afterwards be brought back to a given page by clicking or by rebuilding the
 * URL. The crawl fields (_itemSelector, _nextSelector, _crawlPaginationMode, _urlPattern) are read
 * by all these helpers, and BuildSelection packages the captured rows with the list and detail
 * column specs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using VallaTec.App.Services;
using VallaTec.App.ViewModels;

namespace VallaTec.App.Views;

public partial class ManualBrowserWindow : Window
{
    /// <summary>
    /// Reports whether a click was made, not whether the page actually changed, so the advance must
    /// be confirmed separately. selectorJson must already be a JavaScript literal because it is
    /// spliced into the scripts unchanged.
    /// </summary>
    private async Task<bool> TryInvokePaginationClickAsync(
        string selectorJson,
        int targetPage,
        CancellationToken token)
    {
        // Without an initialised WebView core no script can run, so this counts as no click.
        if (Browser.CoreWebView2 is null)
        {
            return false;
        }

        // Scroll the pagination control into view, then try a trusted DevTools click at its
        // centre before falling back to a script click.
        try
        {
            // The scroll result is ignored. A missing __ECPicker makes the && expression falsy,
            // and an error inside the script is caught there, so neither stops the click attempts
            // below.
            await ExecuteOnListFrameAsync(
                $$"""(function(){ try { return window.__ECPicker && window.__ECPicker.scrollPaginationIntoView({{selectorJson}}); } catch(e) { return false; } })()""")
                .ConfigureAwait(true);
        }
        catch
        {
            // Best effort only.
        }

        // Short pause so the scrolled layout settles before the centre is read. Cancellation
        // throws here instead of returning false.
        await Task.Delay(80, token).ConfigureAwait(true);

        // Success here skips the script path entirely, so the page never receives both clicks.
        if (await TryDevToolsClickPaginationAsync(selectorJson, targetPage, token).ConfigureAwait(true))
        {
            return true;
        }

        var jsResult = await ExecuteOnListFrameAsync(
            $$"""(function(){ try { return window.__ECPicker && window.__ECPicker.clickNext({{selectorJson}}, {{targetPage}}); } catch(e) { return false; } })()""")
            .ConfigureAwait(true);
        // The script yields false when __ECPicker is absent or clickNext throws, so any result
        // other than true means no click.
        return ParseWebViewScriptBoolean(jsResult);
    }

    /// <summary>
    /// Dispatches mousePressed + mouseReleased at the center of the resolved
    /// pagination target via the DevTools Protocol.
    /// </summary>
    private async Task<bool> TryDevToolsClickPaginationAsync(
        string selectorJson,
        int targetPage,
        CancellationToken token)
    {
        if (Browser.CoreWebView2 is null)
        {
            return false;
        }

        try
        {
            // The centre is double-encoded. The script returns a JSON.stringify string, and
            // ExecuteScript-style results are themselves JSON, so the raw value is the JSON of
            // that string.
            var centerJson = await ExecuteOnListFrameAsync(
                $$"""(function(){ try { var c = window.__ECPicker && window.__ECPicker.getClickTargetCenter({{selectorJson}}, {{targetPage}}); return c ? JSON.stringify(c) : null; } catch(e) { return null; } })()""")
                .ConfigureAwait(true);

            // A null returned by the script reaches C# as the literal text null.
            if (string.IsNullOrWhiteSpace(centerJson) || centerJson == "null")
            {
                return false;
            }

            // First unwrap the outer string, for example the quoted JSON string holding
            // {"x":120,"y":48} becomes that object text, and then parse it as the point.
            var centerStr = JsonSerializer.Deserialize<string>(centerJson);
            if (string.IsNullOrWhiteSpace(centerStr))
            {
                return false;
            }

            using var doc = JsonDocument.Parse(centerStr);
            if (!doc.RootElement.TryGetProperty("x", out var xEl) ||
                !doc.RootElement.TryGetProperty("y", out var yEl))
            {
                return false;
            }

            // The coordinates are passed unchanged to Input.dispatchMouseEvent.
            var x = xEl.GetDouble();
            var y = yEl.GetDouble();

            await DispatchDevToolsClickAtAsync(x, y, token).ConfigureAwait(true);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Bad JSON, missing or non-numeric coordinates, or a failing DevTools call all count
            // as no click, so the script fallback can still run. Cancellation is not caught here.
            return false;
        }
    }

    /// <summary>
    /// Both events use the left button and clickCount 1, so the page sees a single click at (x, y).
    /// </summary>
    private async Task DispatchDevToolsClickAtAsync(double x, double y, CancellationToken token)
    {
        if (Browser.CoreWebView2 is null)
        {
            return;
        }

        // Press, short pause, release — like a real user click.
        var pressParams = JsonSerializer.Serialize(new
        {
            type = "mousePressed",
            x,
            y,
            button = "left",
            clickCount = 1,
        });
        var releaseParams = JsonSerializer.Serialize(new
        {
            type = "mouseReleased",
            x,
            y,
            button = "left",
            clickCount = 1,
        });

        // The press is sent before the try block, so if it fails, no release is attempted.
        await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync(
            "Input.dispatchMouseEvent",
            pressParams)
            .ConfigureAwait(true);

        // The release sits in finally, so a cancelled delay still lets the button up before the
        // cancellation propagates.
        try
        {
            await Task.Delay(80, token).ConfigureAwait(true);
        }
        finally
        {
            await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                releaseParams)
                .ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Polls every 120 ms until timeoutMs and returns true on the first of four signals: the active
    /// page equals targetPage; the page number jumped past beforeActive to at least targetPage; the
    /// top-level URL changed and a list fingerprint exists; or the fingerprint differs from
    /// beforeFp once at least 350 ms have passed. Every success first waits for a quiet DOM and for
    /// items to reappear. It returns false on timeout, and cancellation throws.
    /// </summary>
    private async Task<bool> WaitForPaginationAdvanceAsync(
        int targetPage,
        string beforeUrl,
        string beforeFp,
        int? beforeActive,
        CancellationToken token,
        int timeoutMs = 10000)
    {
        // elapsed counts only the 120 ms sleeps, not time spent in scripts, so wall time can
        // exceed timeoutMs.
        var elapsed = 0;
        string? settledFp = null;
        var fpStableTicks = 0;

        while (elapsed < timeoutMs)
        {
            token.ThrowIfCancellationRequested();

            var activePage = await ReadActivePaginationPageAsync().ConfigureAwait(true);

            // A null reading never equals targetPage, so this branch needs a readable pager.
            if (activePage == targetPage)
            {
                // Give the page a beat, then confirm row markup is back before crawling the next page.
                await Task.Delay(180, token).ConfigureAwait(true);
                // The list frame is resolved again here instead of being reused from before the
                // click.
                var listframeAfterActivePage = await ResolveListFrameAsync().ConfigureAwait(true);
                await WaitForQuietDomAsync(listframeAfterActivePage, token, 500, 8000).ConfigureAwait(true);
                await EnsureItemsAvailableAsync(4500, token).ConfigureAwait(true);
                return true;
            }

            // Accepts a pager that skips ahead. With beforeActive 3 and targetPage 4, a reading of
            // 5 passes (5 > 3 and 5 >= 4), while a reading of 3 keeps waiting.
            if (beforeActive is int priorPage && activePage is int nextPage && nextPage > priorPage && nextPage >= targetPage)
            {
                await Task.Delay(180, token).ConfigureAwait(true);
                var listframeAfterPageJump = await ResolveListFrameAsync().ConfigureAwait(true);
                await WaitForQuietDomAsync(listframeAfterPageJump, token, 500, 8000).ConfigureAwait(true);
                await EnsureItemsAvailableAsync(4500, token).ConfigureAwait(true);
                return true;
            }

            // A null core compares as an empty string. After a URL change, the method returns only
            // once a non-empty fingerprint shows a list; otherwise polling continues.
            if (!string.Equals(Browser.CoreWebView2?.Source ?? string.Empty, beforeUrl, StringComparison.Ordinal))
            {
                var listSlotAfterUrlChange = await ResolveListFrameAsync().ConfigureAwait(true);
                await WaitForQuietDomAsync(listSlotAfterUrlChange, token, 500, 8000).ConfigureAwait(true);
                await EnsureItemsAvailableAsync(4500, token).ConfigureAwait(true);
                if (!string.IsNullOrEmpty(await GetListFingerprintAsync().ConfigureAwait(true)))
                {
                    return true;
                }
            }

            // Fallback for lists replaced in place, with no change to the URL or the page number.
            var afterFp = await GetListFingerprintAsync().ConfigureAwait(true);
            if (!string.Equals(afterFp, beforeFp, StringComparison.Ordinal) && !string.IsNullOrEmpty(afterFp))
            {
                // settledFp holds the latest differing fingerprint, and a new value resets the
                // count to 1.
                if (string.Equals(afterFp, settledFp, StringComparison.Ordinal))
                {
                    fpStableTicks++;
                }
                else
                {
                    settledFp = afterFp;
                    fpStableTicks = 1;
                }

                // The count is at least 1 whenever this line is reached, so the deciding condition
                // is elapsed >= 350. With elapsed at 0, 120, 240 and 360, that is first met on the
                // fourth pass.
                if (fpStableTicks >= 1 && elapsed >= 350)
                {
                    await Task.Delay(150, token).ConfigureAwait(true);
                    var listerAfterFp = await ResolveListFrameAsync().ConfigureAwait(true);
                    await WaitForQuietDomAsync(listerAfterFp, token, 500, 8000).ConfigureAwait(true);
                    await EnsureItemsAvailableAsync(4000, token).ConfigureAwait(true);
                    return true;
                }
            }

            await Task.Delay(120, token).ConfigureAwait(true);
            elapsed += 120;
        }

        return false;
    }

    /// <summary>
    /// Watches only the active page number, checking every 200 ms, so the default 12000 ms allows
    /// up to 60 checks. A null reading, as when _nextSelector is empty, never matches, so that case
    /// runs to timeout and returns false.
    /// </summary>
    private async Task<bool> WaitForPaginationPageAsync(int targetPage, CancellationToken token, int timeoutMs = 12000)
    {
        var elapsed = 0;
        while (elapsed < timeoutMs)
        {
            token.ThrowIfCancellationRequested();
            var active = await ReadActivePaginationPageAsync().ConfigureAwait(true);
            if (active == targetPage)
            {
                return true;
            }

            await Task.Delay(200, token).ConfigureAwait(true);
            elapsed += 200;
        }

        return false;
    }

    /// <summary>
    /// After an in-page detail drill-down, the listing WebView may still be on a different
    /// pagination page. Click back to <paramref name="listPage"/> before the next page-crawl click.
    /// See also <see cref="ReturnToListPageAfterLoginAsync"/>.
    /// </summary>
    private async Task RestoreListPageAfterDetailAsync(int listPage, CancellationToken token)
    {
        // A listPage of 1 or less, or a missing core, returns at once.
        if (listPage <= 1 || Browser.CoreWebView2 is null)
        {
            return;
        }

        // Without a pager selector, the active page can be neither read nor clicked.
        if (string.IsNullOrEmpty(_nextSelector))
        {
            return;
        }

        // Only click-based "next" schemes can return via clicks.
        if (!string.Equals(_crawlPaginationMode, "next", StringComparison.Ordinal))
        {
            return;
        }

        // Serialising turns the selector into a quoted, escaped JavaScript string literal.
        var selectorLiteral = JsonSerializer.Serialize(_nextSelector);

        try
        {
            // Fast path: click the page-bar entry directly.
            var direct = await ExecuteOnListFrameAsync(
                $$"""(function(){ try { return window.__ECPicker && window.__ECPicker.clickPaginationToPage({{selectorLiteral}}, {{listPage}}); } catch(e) { return false; } })()""")
                .ConfigureAwait(true);
            // Even a successful direct click is confirmed. If listPage is not active within 5 s,
            // the Next walk below runs from whatever page is current.
            if (ParseWebViewScriptBoolean(direct))
            {
                await Task.Delay(400, token).ConfigureAwait(true);
                await EnsureItemsAvailableAsync(12000, token).ConfigureAwait(true);
                if (await WaitForPaginationPageAsync(listPage, token, timeoutMs: 5000).ConfigureAwait(true))
                {
                    return;
                }
            }

            // Slow fallback: walk Next until we hit the target page.
            for (var guard = 0; guard < listPage + 2; guard++)
            {
                // The loop allows at most listPage + 2 passes, for example 7 for page 5. Reaching
                // listPage or a click that reports false ends it earlier.
                token.ThrowIfCancellationRequested();
                var currentPage = await ReadActivePaginationPageAsync().ConfigureAwait(true);
                // >= accepts overshooting the target. An unreadable page number keeps the loop
                // clicking.
                if (currentPage is int cp && cp >= listPage)
                {
                    return;
                }

                var clickScript =
                    $$"""(function(){ try { return window.__ECPicker && window.__ECPicker.clickNext({{selectorLiteral}}, {{listPage}}); } catch(e) { return false; } })()""";
                var clicked = await ExecuteOnListFrameAsync(clickScript).ConfigureAwait(true);
                if (!ParseWebViewScriptBoolean(clicked))
                {
                    break;
                }

                await Task.Delay(500, token).ConfigureAwait(true);
                await EnsureItemsAvailableAsync(8000, token).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the crawl stops. Any other failure leaves the list on
            // whatever page it reached.
            throw;
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>
    /// After an in-site login dialog, return to the list (page <paramref name="listPage"/>) by
    /// URL rebuild when possible, otherwise by the pagination baseline or list page URL.
    /// </summary>
    private async Task ReturnToListPageAfterLoginAsync(int listPage, CancellationToken token)
    {
        if (Browser.CoreWebView2 is null)
        {
            return;
        }

        string? navTarget = null;

        // In url mode the address is rebuilt from the pattern. For example, list?p={page} with
        // listPage 3 gives list?p=3, which is resolved against the current address.
        if (string.Equals(_crawlPaginationMode, "url", StringComparison.Ordinal)
            && !string.IsNullOrEmpty(_urlPattern)
            && _urlPattern.Contains("{page}", StringComparison.Ordinal))
        {
            var pagedPath = _urlPattern.Replace("{page}", listPage.ToString(), StringComparison.Ordinal);
            var currentSource = Browser.CoreWebView2.Source ?? "";
            navTarget = ResolvePaginationUrl(currentSource, pagedPath);
            if (string.IsNullOrEmpty(navTarget))
            {
                // Used when ResolvePaginationUrl yields nothing, making the paged path absolute
                // against the current source.
                navTarget = MakeAbsolute(pagedPath, currentSource);
            }
        }

        if (string.IsNullOrEmpty(navTarget))
        {
            // Falls back to the pagination baseline, then to the list page URL. These reach the
            // listing but not necessarily listPage, which the restore call further down attempts
            // in next mode.
            navTarget = _paginationBaselineUrl ?? _listPageUrl;
        }

        // With no target at all, the browser is left where it is.
        if (string.IsNullOrEmpty(navTarget))
        {
            return;
        }

        try
        {
            // The waiter is created before Navigate so a fast completion is not missed. Navigation
            // gets at most 15 s; on timeout or cancellation the code simply moves on, and
            // cancellation then surfaces from the next awaited call.
            using var navWait = WaitForTopFrameNavigation();
            Browser.CoreWebView2.Navigate(navTarget);
            await Task.WhenAny(navWait.Completion, Task.Delay(15000, token)).ConfigureAwait(true);
            await EnsureItemsAvailableAsync(12000, token).ConfigureAwait(true);
            // In url mode this returns at once because it acts only in next mode. In next mode it
            // clicks from the reloaded listing to listPage.
            await RestoreListPageAfterDetailAsync(listPage, token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Best effort.
        }
    }

    /// <summary>
    /// A row counts as empty when it is null, has no entries, or every value is null, empty or
    /// whitespace.
    /// </summary>
    private static bool DetailRowLooksEmpty(Dictionary<string, string>? detailRow)
    {
        if (detailRow is null || detailRow.Count == 0)
        {
            return true;
        }

        return detailRow.Values.All(string.IsNullOrWhiteSpace);
    }

    /// <summary>
    /// Returns the page number the pager marks as active, or null when there is no core, no
    /// selector, a script error or a non-numeric result.
    /// </summary>
    private async Task<int?> ReadActivePaginationPageAsync()
    {
        if (Browser.CoreWebView2 is null || string.IsNullOrEmpty(_nextSelector))
        {
            return null;
        }

        var selectorJson = JsonSerializer.Serialize(_nextSelector);
        try
        {
            var raw = await ExecuteOnListFrameAsync(
                $$"""(function(){ try { var n = window.__ECPicker && window.__ECPicker.readActivePaginationPage({{selectorJson}}); return n == null ? null : n; } catch(e) { return null; } })()""")
                .ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(raw)
                || string.Equals(raw.Trim(), "null", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw.Trim(), "undefined", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The number may arrive bare or quoted, for example "4", so the quotes are trimmed
            // before parsing.
            var trimmed = raw.Trim().Trim('"');
            return int.TryParse(trimmed, out var n) ? n : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Callers in this class compare this value before and after a click and treat an empty result
    /// as no signal. The item selector is passed wrapped in an object, not as a bare string.
    /// </summary>
    private async Task<string> GetListFingerprintAsync()
    {
        if (Browser.CoreWebView2 is null || string.IsNullOrEmpty(_itemSelector))
        {
            return string.Empty;
        }

        var itemSelectorJson = JsonSerializer.Serialize(new { itemSelector = _itemSelector });
        try
        {
            var raw = await ExecuteOnListFrameAsync(
                $"JSON.stringify(window.__ECPicker ? window.__ECPicker.listFingerprint({itemSelectorJson}) : '')")
                .ConfigureAwait(true);

            // Undoes the outer JSON.stringify. A JSON null maps to an empty string, and a result
            // that is not a JSON string lands in the catch.
            return JsonSerializer.Deserialize<string>(raw) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns both when a change is seen and when the timeout passes, so callers cannot tell the
    /// two apart. A URL change counts immediately; a fingerprint change counts only if the new
    /// value is non-empty.
    /// </summary>
    private async Task WaitForListChangeAsync(
        string? beforeUrl,
        string beforeFp,
        CancellationToken token,
        int timeoutMs = 9000)
    {
        var elapsed = 0;
        while (elapsed < timeoutMs)
        {
            token.ThrowIfCancellationRequested();

            if (!string.Equals(Browser.CoreWebView2?.Source ?? string.Empty, beforeUrl, StringComparison.Ordinal))
            {
                return;
            }

            var afterFp = await GetListFingerprintAsync().ConfigureAwait(true);
            if (!string.Equals(afterFp, beforeFp, StringComparison.Ordinal)
                && !string.IsNullOrEmpty(afterFp))
            {
                return;
            }

            await Task.Delay(250, token).ConfigureAwait(true);
            elapsed += 250;
        }
    }

    /// <summary>
    /// Creates a waiter whose completion signals a navigation of the top frame, used to
    /// confirm that a click triggered an actual page transition.
    /// </summary>
    private NavigationWaiter WaitForTopFrameNavigation()
    {
        // Callers in this class check CoreWebView2 before creating a waiter and dispose it through
        // using.
        return new NavigationWaiter(Browser.CoreWebView2!);
    }

    private async Task<int> GetListItemCountAsync()
    {
        if (string.IsNullOrEmpty(_itemSelector))
        {
            return 0;
        }

        // Uses __ECPicker.queryCount when it is present, otherwise a plain querySelectorAll count.
        // A thrown error inside the script gives 0.
        var script =
            $@"
            (() => {{
                try {{ return window.__ECPicker ? window.__ECPicker.queryCount({JsonSerializer.Serialize(_itemSelector)}) : document.querySelectorAll({JsonSerializer.Serialize(_itemSelector)}).length; }}
                catch (_) {{ return 0; }}
            }})()";

        try
        {
            var raw = await ExecuteOnListFrameAsync(script).ConfigureAwait(true);
            var trimmed = raw.Trim().Trim('"');
            // Quotes are trimmed as with the page number, and unparsable text or a script failure
            // counts as 0 items.
            return int.TryParse(trimmed, out var count) ? count : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Polls every 100 ms until at least one item matches or timeoutMs passes. It returns either
    /// way, so it waits for items but does not guarantee them. An empty item selector returns
    /// immediately.
    /// </summary>
    private async Task EnsureItemsAvailableAsync(int timeoutMs, CancellationToken token)
    {
        if (string.IsNullOrEmpty(_itemSelector))
        {
            return;
        }

        var elapsed = 0;
        while (elapsed < timeoutMs)
        {
            token.ThrowIfCancellationRequested();

            if (await GetListItemCountAsync().ConfigureAwait(true) > 0)
            {
                return;
            }

            await Task.Delay(100, token).ConfigureAwait(true);
            elapsed += 100;
        }
    }

    private async Task<Dictionary<string, string>?> NavigateAndExtractDetailAsync(
        string url,
        CancellationToken token)
    {
        // A non-null rewrite replaces the URL; otherwise the URL is used as given.
        url = ManualStartUrlRewrite.TryRewriteDetailUrl(url) ?? url;

        // The cached detail frame state is cleared before a new document loads.
        _detailFrame = null;
        _detailFrameScope = null;

        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // WebView event callback.
        var tcs = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        EventHandler<CoreWebView2NavigationCompletedEventArgs>? handler = null;
        // The handler completes the task on the first NavigationCompleted of any navigation and
        // then unsubscribes itself.
        handler = (_, _) =>
        {
            try
            {
                tcs.TrySetResult(true);
            }
            finally
            {
                Browser.CoreWebView2.NavigationCompleted -= handler;
            }
        };

        Browser.CoreWebView2.NavigationCompleted += handler;
        Browser.CoreWebView2.Navigate(url);

        var sentinel = tcs.Task;

        var done = await Task.WhenAny(sentinel, Task.Delay(15000, token)).ConfigureAwait(true);
        // On timeout or cancellation the handler never fired, so it is removed here instead.
        if (done != sentinel)
        {
            Browser.CoreWebView2.NavigationCompleted -= handler;
        }

        // Wait until the detail document is quiet, not merely until the navigation event fired.
        await WaitForQuietDomAsync(null, token, 500, 8000).ConfigureAwait(true);

        return await ExtractCurrentDetailAsync(token).ConfigureAwait(true);
    }

    /// <summary>
    /// Waits up to 6 s, in 300 ms steps, for the first non-blank detail selector to match in its
    /// frame. It then runs extractDetailFromCurrentDocument over every detail column and parses the
    /// returned object into a name-to-value dictionary.
    /// </summary>
    private async Task<Dictionary<string, string>> ExtractCurrentDetailAsync(CancellationToken token)
    {
        // Detail wrappers can mount asynchronously after the item key changes. Wait for the
        // first detail selector to appear before reading.
        var firstDetailSelector = DetailColumnRows
            .Select(c => c.Selector)
            .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));

        // Without any usable detail selector, the wait is skipped and extraction runs at once.
        if (!string.IsNullOrWhiteSpace(firstDetailSelector))
        {
            var selJson = JsonSerializer.Serialize(firstDetailSelector);
            var detailFrame = await ResolveDetailFrameAsync(firstDetailSelector).ConfigureAwait(true);
            var waited = 0;
            while (waited < 6000)
            {
                token.ThrowIfCancellationRequested();
                string? present = null;
                try
                {
                    present = await ExecuteOnFrameAsync(
                        detailFrame,
                        $"(function(){{ try {{ return window.__ECPicker ? window.__ECPicker.queryCount({selJson}) > 0 : !!document.querySelector({selJson}); }} catch(e) {{ return false; }} }})()").ConfigureAwait(true);
                }
                catch
                {
                    // A failing presence script ends the wait early, and extraction is still
                    // attempted.
                    break;
                }

                if (ParseWebViewScriptBoolean(present))
                {
                    break;
                }

                await Task.Delay(300, token).ConfigureAwait(true);
                waited += 300;
            }
        }

        // Each column carries its position as index; for example, the third detail column is sent
        // as index 2.
        var detailOpts = JsonSerializer.Serialize(new
        {
            columns = DetailColumnRows.Select((row, i) => new
            {
                index = i,
                name = row.Name,
                selector = row.Selector,
                attribute = row.Attribute,
            }).ToArray(),
        });

        var detailFrameForRead = await ResolveDetailFrameAsync(firstDetailSelector).ConfigureAwait(true);
        var detailScript =
            $"JSON.stringify(window.__ECPicker ? window.__ECPicker.extractDetailFromCurrentDocument({detailOpts}) : {{}})";

        var raw = await ExecuteOnFrameAsync(detailFrameForRead, detailScript).ConfigureAwait(true);
        // Same double decoding as the other scripts. A missing __ECPicker yields {}, which becomes
        // an empty row.
        var rawJson = JsonSerializer.Deserialize<string>(raw) ?? "{}";
        using var doc = JsonDocument.Parse(rawJson);
        return VallaTec.App.Services.RowDataHelper.ParseJsonRow(doc.RootElement);
    }

    /// <summary>
    /// Clicks the detail link of row rowIndex with a DevTools mouse event and waits for navigation
    /// and a quiet DOM. It then checks that the first detail selector matches, extracts the row,
    /// and sends Escape when the URL did not change. Returns null whenever a step cannot proceed.
    /// </summary>
    private async Task<Dictionary<string, string>?> TryClickAndExtractDetailAsync(
        int rowIndex,
        CancellationToken token)
    {
        if (Browser.CoreWebView2 is null
            || string.IsNullOrWhiteSpace(_itemSelector)
            || string.IsNullOrWhiteSpace(_detailLinkSelector))
        {
            return null;
        }

        var itemSelectorLiteral = JsonSerializer.Serialize(_itemSelector);
        var detailSelectorLiteral = JsonSerializer.Serialize(_detailLinkSelector);

        var centerResult = await ExecuteOnListFrameAsync(
            $$"""
            (function(){
              try {
                var c = window.__ECPicker && window.__ECPicker.getDetailClickCenter({{itemSelectorLiteral}}, {{detailSelectorLiteral}}, {{rowIndex}});
                return c ? JSON.stringify(c) : null;
              } catch(e) { return null; }
            })()
            """)
            .ConfigureAwait(true);

        if (string.IsNullOrWhiteSpace(centerResult) || centerResult == "null")
        {
            return null;
        }

        var centerJson = JsonSerializer.Deserialize<string>(centerResult);
        if (string.IsNullOrWhiteSpace(centerJson))
        {
            return null;
        }

        using var centerDoc = JsonDocument.Parse(centerJson);
        if (!centerDoc.RootElement.TryGetProperty("x", out var xEl) ||
            !centerDoc.RootElement.TryGetProperty("y", out var yEl))
        {
            return null;
        }

        var x = xEl.GetDouble();
        var y = yEl.GetDouble();
        // Captured before the click so that a real navigation can later be told apart from an
        // in-page panel.
        var beforeUrl = Browser.CoreWebView2!.Source;

        using var navWait = WaitForTopFrameNavigation();
        await DispatchDevToolsClickAtAsync(x, y, token).ConfigureAwait(true);
        // Only 2.5 s is allowed because the click may not navigate at all, and the code continues
        // either way.
        await Task.WhenAny(navWait.Completion, Task.Delay(2500, token)).ConfigureAwait(true);
        await WaitForQuietDomAsync(null, token, 500, 8000).ConfigureAwait(true);

        var firstDetailSelector = DetailColumnRows
            .Select(c => c.Selector)
            .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
        if (string.IsNullOrWhiteSpace(firstDetailSelector))
        {
            return null;
        }

        var detailSelectorJson = JsonSerializer.Serialize(firstDetailSelector);
        var detailFrame = await ResolveDetailFrameAsync(firstDetailSelector).ConfigureAwait(true);
        var present = await ExecuteOnFrameAsync(
            detailFrame,
            $"(function(){{ try {{ return window.__ECPicker ? window.__ECPicker.queryCount({detailSelectorJson}) > 0 : !!document.querySelector({detailSelectorJson}); }} catch(e) {{ return false; }} }})()").ConfigureAwait(true);

        // One check with no polling decides whether a detail view opened. The 6 s wait inside
        // ExtractCurrentDetailAsync runs only after this check passes.
        if (!ParseWebViewScriptBoolean(present))
        {
            return null;
        }

        var row = await ExtractCurrentDetailAsync(token).ConfigureAwait(true);

        // Close any overlay the site opens (Escape fires document keydown handlers; modals
        // and route-based panels tend to respond. Harmless if nothing's open.)
        if (string.Equals(beforeUrl, Browser.CoreWebView2.Source, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync(
                    "Input.dispatchKeyEvent",
                    JsonSerializer.Serialize(new { type = "keyDown", key = "Escape", code = "Escape", windowsVirtualKeyCode = 27 }))
                    .ConfigureAwait(true);
                await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync(
                    "Input.dispatchKeyEvent",
                    JsonSerializer.Serialize(new { type = "keyUp", key = "Escape", code = "Escape", windowsVirtualKeyCode = 27 }))
                    .ConfigureAwait(true);
            }
            catch
            {
            }
        }

        return row;
    }

    /// <summary>
    /// Packs the current selectors, pagination settings, pages visited and captured rows into a
    /// ManualSelection. List columns are added first, then detail columns, each indexed within its
    /// own group, so Index values repeat across the two Source values, for example list 0 and 1 and
    /// detail 0.
    /// </summary>
    private ManualSelection BuildSelection(
        List<Dictionary<string, string>> rows)
    {
        RebuildCrawlColumnSpecs();
        var selection = new ManualSelection
        {
            ItemSelector = _itemSelector ?? string.Empty,
            ItemCount = rows.Count,
            Columns = new List<ManualColumn>(),
            DetailLinkSelector = _detailLinkSelector,
            PaginationMode = ResolveCrawlPaginationMode(),
            NextSelector = _nextSelector,
            UrlPattern = _urlPattern ?? UrlPatternText?.Text?.Trim(),
            PagesCrawled = _crawlPagesVisited,
        };

        for (var i = 0; i < ColumnRows.Count; i++)
        {
            var row = ColumnRows[i];
            selection.Columns.Add(new ManualColumn
            {
                Index = i,
                Name = row.Name,
                Selector = row.Selector,
                Attribute = row.Attribute,
                Source = "list",
            });
        }

        for (var i = 0; i < DetailColumnRows.Count; i++)
        {
            var row = DetailColumnRows[i];
            selection.Columns.Add(new ManualColumn
            {
                Index = i,
                Name = row.Name,
                Selector = row.Selector,
                Attribute = row.Attribute,
                Source = "detail",
            });
        }

        RebuildCrawlColumnSpecs();

        // Pairs each column name with a flag, false for list and true for detail, in the same
        // order as Columns. Null names become empty strings.
        var captureSpecs = ColumnRows.Select(c => (false, c.Name ?? "")).Concat(
            DetailColumnRows.Select(c => (true, c.Name ?? ""))).ToList();

        // The preview rows are the sanitised copy, not the rows passed in.
        selection.PreviewRows = VallaTec.App.Services.RowDataHelper.SanitizeManualRowsForImport(rows, captureSpecs);

        return selection;
    }

    private void OnUseResults(object sender, RoutedEventArgs e)
    {
        // Without a captured selection, the button does nothing and the window stays open.
        if (CapturedSelection is null)
        {
            return;
        }

        DialogResult = true;
        Close();
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        var core = Browser.CoreWebView2;
        if (core?.CanGoBack == true)
        {
            core.GoBack();
        }
    }

    private void OnForward(object sender, RoutedEventArgs e)
    {
        var core = Browser.CoreWebView2;
        if (core?.CanGoForward == true)
        {
            core.GoForward();
        }
    }

    private void OnReload(object sender, RoutedEventArgs e)
    {
        Browser.CoreWebView2?.Reload();
    }

    private void OnUrlKeyDown(object sender, KeyEventArgs e)
    {
        // Keys other than Enter are ignored, and a blank address is ignored as well.
        if (e.Key != Key.Enter)
        {
            return;
        }

        var url = (UrlBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(url))
        {
            return;
        }

        if (!url.Contains("://", StringComparison.Ordinal))
        {
            url = "https://" + url;
        }

        var startTarget = ManualStartUrlRewrite.TryRewrite(url) ?? url;

        try
        {
            Browser.CoreWebView2?.Navigate(startTarget);
        }
        catch
        {
            // If Navigate throws, a status message is shown and both _listPageUrl and the box text
            // stay unchanged.
            ManualAiStatusText.Visibility = Visibility.Visible;
            ManualAiStatusText.Text = "이 주소는 열 수 없어요. 주소를 다시 확인해 주세요.";
            return;
        }

        // The navigated address becomes the list page URL, which ReturnToListPageAfterLoginAsync
        // falls back to when no baseline exists.
        _listPageUrl = startTarget;
        UrlBox.Text = startTarget;
    }
}
