using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Playwright;
using VallaTec.Ai;

namespace VallaTec.Core;

/// <summary>
/// Executes a <see cref="AnalyzeResponse"/> against a live DOM: paginate, expand details, and stream
/// rows back through <see cref="Progress"/>.
/// </summary>
public sealed class CrawlEngine
{
    /// <summary>
    /// After this many detail-page open failures in a row the engine gives up on detail expansion for the
    /// rest of the run (list-only), rather than burning a timeout per row on a dead site.
    /// </summary>
    private const int DetailConsecutiveFailureLimit = 10;

    private readonly ILogger _log;

    /// <summary>
    /// Safer automation shaping: a fixed pause before each next-page navigation. Null = 1s default.
    /// </summary>
    private readonly ICrawlPace? _pace;

    /// <summary>
    /// The same gap is used before each next-page step and after every detail fetch, whether that
    /// fetch succeeded or failed.
    /// </summary>
    private TimeSpan PageGap => _pace?.BetweenPages ?? TimeSpan.FromSeconds(CrawlPaceDefaults.DefaultPageDelaySeconds);

    public CrawlEngine(ILogger? log = null, ICrawlPace? pace = null)
    {
        _log = log ?? NullLogger.Instance;
        _pace = pace;
    }

    /// <summary>
    /// Rewrites legacy <c>&gt;&gt;&gt;</c> shadow-piercing combinators in every selector of the rule set.
    /// </summary>
    private static void NormalizeLegacyShadowSelectors(AnalyzeResponse rules)
    {
        // NormalizeShadowSelector returns null only for null input, so the fallback keeps the
        // existing value.
        rules.ItemContainerSelector = NormalizeShadowSelector(rules.ItemContainerSelector) ?? rules.ItemContainerSelector;

        foreach (var field in rules.Fields)
        {
            field.Selector = NormalizeShadowSelector(field.Selector) ?? field.Selector;
        }

        rules.Pagination.NextSelector = NormalizeShadowSelector(rules.Pagination.NextSelector);

        rules.DetailPage.LinkSelector = NormalizeShadowSelector(rules.DetailPage.LinkSelector);

        foreach (var field in rules.DetailPage.Fields)
        {
            field.Selector = NormalizeShadowSelector(field.Selector) ?? field.Selector;
        }
    }

    /// <param name="loginWallCheck">
    /// Optional probe run on the crawl page right after the first navigation and after each page turn
    /// (e.g. <c>SiteLoginChecker.PageLooksLikeLoginAsync</c>). When it returns true the run aborts with
    /// <see cref="SiteLoginRequiredException"/>.
    /// </param>
    public async Task<List<Dictionary<string, string?>>> RunAsync(
        IBrowserContext ctx,
        AnalyzeResponse rules,
        string startUrl,
        int? maxPagesOverride,
        bool followDetailPages,
        IProgress<Progress> progress,
        CancellationToken cancel,
        Func<IPage, Task<bool>>? loginWallCheck = null)
    {
        // This rewrites the caller's rules object in place, so the caller sees the normalized
        // selectors after the run.
        NormalizeLegacyShadowSelectors(rules);

        var rows = new List<Dictionary<string, string?>>();
        var seenRowKeys = new HashSet<string>(StringComparer.Ordinal);
        var detailFailures = 0; // sticky: accumulates across the whole run, survives cancel
        var detailState = new DetailExpandState();
        var detailBreakerNoteSent = false;

        // The list page belongs to this run and is closed in the finally block. Detail fetches use
        // their own tab so that the list DOM, and the item locators built from it, stay in place.
        var page = await ctx.NewPageAsync();
        var lastPage = 0; // sticky: last page reached, for the cancelled exit
        var lastMainStatus = 0; // HTTP status of the last main-frame document navigation (for block detection)
        // Only main-frame document navigations update the status, so a failing image, script or
        // XHR never marks the page as blocked. lastMainStatus is written from this event and read
        // at the top of each page loop, and 0 means nothing has been seen yet. Reading a
        // Playwright property is guarded so the handler itself never throws.
        page.Response += (_, r) =>
        {
            try
            {
                if (r.Request.IsNavigationRequest &&
                    string.Equals(r.Request.ResourceType, "document", StringComparison.OrdinalIgnoreCase) &&
                    ReferenceEquals(r.Frame, page.MainFrame))
                    lastMainStatus = r.Status;
            }
            catch (PlaywrightException)
            {
            }
        };

        try
        {
            var gotoResult = await page.GotoAsync(startUrl, new PageGotoOptions
            {
                WaitUntil = WaitUntilState.DOMContentLoaded,
                Timeout = 30000,
            });

            // Sites (esp. ones behind Cloudflare/WAF) often answer the first direct navigation with a
            // transient 4xx/5xx; a short backoff + reload before judging it a block avoids false
            // "blocked" results and reduces the chance of tripping the block.
            var attempt = 0;
            // At most two retries are made, after 3s and then 6s. A null response is never treated
            // as a block. Navigation errors other than cancellation propagate to the caller.
            while (attempt < 2 && gotoResult is not null && gotoResult.Status >= 400)
            {
                _log.LogWarning("crawl: start page returned HTTP {Status}; retry {Attempt}", gotoResult.Status, attempt + 1);
                await Task.Delay(TimeSpan.FromSeconds(3 * (attempt + 1)), cancel).ConfigureAwait(false);
                gotoResult = await page.GotoAsync(startUrl, new PageGotoOptions
                {
                    WaitUntil = WaitUntilState.DOMContentLoaded,
                    Timeout = 30000,
                });
                attempt++;
            }

            if (gotoResult is not null && gotoResult.Status >= 400)
            {
                progress?.Report(new Progress(
                    Stage: "blocked", Page: 0, RowsAccumulated: 0, Message: "blocked at start",
                    RowsSnapshot: rows, DetailFailures: detailFailures,
                    UserNote: $"사이트가 요청을 차단했어요 (HTTP {gotoResult.Status}). 잠시 후 다시 시도하거나 수동 모드를 이용해 주세요."));
                return rows;
            }

            // Before any brittle wait_for_selector: the page shell may be the site's login form while the
            // predicted row marker still looks plausible. Do not wait multi-seconds on a container guess
            // when we already know this is a login wall.
            await ThrowIfLoginWallAsync(page, loginWallCheck).ConfigureAwait(false);

            await ApplyWaitPolicyAsync(page, rules);

            // Some sites serve a soft CAPTCHA screen at the start URL: the browser gets a plain 200 while
            // the page shows "자동등록방지" / reCAPTCHA (same family as /ui/system/captcha). Without this
            // the run sails through and profiles screenshot the captcha image. Only a few visual pieces of
            // evidence count — never `AnalyzeResponse.CaptchaSuspected`, whose keyword net over the whole
            // body also matches ordinary forms.
            if (await LooksLikeCaptchaPageAsync(page))
            {
                progress?.Report(new Progress(
                    Stage: "captcha", Page: 0, RowsAccumulated: 0, Message: "captcha at start",
                    RowsSnapshot: rows, DetailFailures: detailFailures,
                    UserNote: "사이트가 보안문자(CAPTCHA) 확인을 요구하고 있어요. 수동 모드에서 직접 통과한 뒤 수집해 주세요."));
                return rows;
            }

            // The override wins, then the rule set's own limit, then 20. A value of 0 or less
            // skips the loop, so the run returns no rows and sends no "done" report.
            var maxPages = maxPagesOverride ?? (rules.Pagination.MaxPages ?? 20);
            var consecutiveEmptyPages = 0;

            // lastPage is assigned before the cancellation check so that the outer cancelled
            // report names the page the run was on.
            for (var pageNum = 1; pageNum <= maxPages; pageNum++)
            {
                lastPage = pageNum;
                cancel.ThrowIfCancellationRequested();
                progress?.Report(new Progress("collecting", pageNum, rows.Count));

                // A page whose status came back 4xx/5xx is a block (often a transient Cloudflare/WAF
                // challenge): back off briefly, reload once, and if it is still blocked end the run with
                // what we have instead of logging an empty/error page as silent failure.
                if (lastMainStatus >= 400)
                {
                    var blocked = lastMainStatus;
                    // There are at most two reloads, after 4s and then 8s. A failed reload is
                    // ignored because the status check after the loop decides the outcome.
                    for (var retry = 0; retry < 2 && lastMainStatus >= 400; retry++)
                    {
                        _log.LogWarning("crawl: page {Page} blocked with HTTP {Status}; backoff retry {Retry}",
                            pageNum, lastMainStatus, retry + 1);
                        await Task.Delay(TimeSpan.FromSeconds(4 * (retry + 1)), cancel).ConfigureAwait(false);
                        try
                        {
                            await page.ReloadAsync(new PageReloadOptions
                            {
                                WaitUntil = WaitUntilState.DOMContentLoaded,
                                Timeout = 30000,
                            });
                        }
                        catch (PlaywrightException)
                        {
                        }

                        await ApplyWaitPolicyAsync(page, rules);
                    }

                    if (lastMainStatus >= 400)
                    {
                        blocked = lastMainStatus;
                        progress?.Report(new Progress(
                            Stage: "blocked", Page: pageNum, RowsAccumulated: rows.Count, Message: "blocked mid-crawl",
                            RowsSnapshot: rows, DetailFailures: detailFailures,
                            UserNote: $"사이트가 요청을 차단해(HTTP {blocked}) {pageNum}페이지에서 멈췄어요. 지금까지 모은 데이터는 유지됩니다."));
                        return rows;
                    }
                }

                // Some sites swap the list for a CAPTCHA mid-run (antibot); without this the crawl keeps
                // churning empty pages until maxPages. Keep the accumulated rows and say what happened.
                if (await LooksLikeCaptchaPageAsync(page))
                {
                    progress?.Report(new Progress(
                        Stage: "captcha", Page: pageNum, RowsAccumulated: rows.Count, Message: "captcha mid-crawl",
                        RowsSnapshot: rows, DetailFailures: detailFailures,
                        UserNote: $"보안문자(CAPTCHA)가 나타나 {pageNum}페이지에서 멈췄어요. 지금까지 모은 데이터는 유지됩니다. 수동 모드에서 직접 통과한 뒤 이어서 수집해 주세요."));
                    return rows;
                }

                var pageRows = new List<Dictionary<string, string?>>();
                var detailPending = new List<int>();
                var extractedOnPage = 0;
                // Partial-page window: a cancel arriving during extract/detail-fetch must still merge
                // every row already computed (detail resolution writes back into pageRows before its
                // own delay, so the snapshot is exact).
                try
                {
                    var pageRowsRaw = await ExtractRowsAsync(page, rules);
                    extractedOnPage = pageRowsRaw.Count;

                    for (var i = 0; i < pageRowsRaw.Count; i++)
                    {
                        var fp = RowFingerprint(pageRowsRaw[i]);
                        if (!seenRowKeys.Add(fp))
                            continue; // same logical row already in this run — skip dup fetch / duplicate output
                        // This stores the index of the item on the page, not the position in
                        // pageRows; the two differ once duplicates are dropped. For example, with
                        // items 0, 1 and 2 where item 1 was already seen, pageRows holds items 0
                        // and 2 and detailPending holds [0, 2].
                        detailPending.Add(i); // page item index of the emitted row
                        pageRows.Add(pageRowsRaw[i]);
                    }

                    if (followDetailPages && rules.DetailPage.Enabled && !string.IsNullOrEmpty(rules.DetailPage.LinkSelector))
                    {
                        detailFailures += await ExpandDetailAsync(ctx, pageRows, detailPending, rules, page, detailState, cancel);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Rows already extracted on this page, including any detail columns already
                    // written into them, are kept. This cancelled report carries no
                    // DetailFailures.
                    if (pageRows.Count > 0)
                        rows.AddRange(pageRows);

                    progress?.Report(new Progress(
                        Stage: "cancelled", Page: pageNum, RowsAccumulated: rows.Count, Message: "user cancelled",
                        RowsSnapshot: rows));
                    return rows;
                }

                rows.AddRange(pageRows);

                // This report gets a copy because rows keeps growing afterwards. The terminal
                // reports pass rows itself, since nothing is added after them.
                progress?.Report(new Progress(
                    "collecting", pageNum, rows.Count,
                    DetailFailures: detailFailures, RowsSnapshot: rows.ToList()));

                // This note is sent once per run. DetailExpandState.Disabled is never cleared, so
                // detail expansion stays off for the remaining pages.
                if (detailState.Disabled && !detailBreakerNoteSent)
                {
                    detailBreakerNoteSent = true;
                    progress?.Report(new Progress(
                        Stage: "collecting", Page: pageNum, RowsAccumulated: rows.Count, Message: "detail circuit breaker",
                        DetailFailures: detailFailures,
                        UserNote: $"상세 페이지 열기가 연속 {DetailConsecutiveFailureLimit}회 실패해 상세 수집을 멈추고 목록만 이어서 수집해요."));
                }

                // When the first page yields nothing, look for an internal frame (the single most common
                // reason the whole list reads as empty).
                if (pageNum == 1 && extractedOnPage == 0 && !string.IsNullOrEmpty(rules.ItemContainerSelector))
                {
                    var frameUrl = await FindFrameContainingItemsAsync(page, rules.ItemContainerSelector);
                    if (frameUrl is not null)
                    {
                        // Items live in an internal frame: stop (never wander into further pages) and tell
                        // the user instead of paginating indefinitely with empty pages.
                        progress?.Report(new Progress(
                            Stage: "done", Page: pageNum, RowsAccumulated: rows.Count, Message: "items are inside an iframe",
                            RowsSnapshot: rows, DetailFailures: detailFailures,
                            UserNote: "목록이 페이지 안의 내부 프레임(iframe)에 있어 자동 재수집이 항목을 읽지 못했어요. 시작 주소를 프레임 주소(" + frameUrl +
                                      ")로 바꾸거나 수동 모드로 수집해 주세요."));
                        return rows;
                    }
                }

                // An empty page (page 2+): stop only after two in a row, otherwise a transient render miss
                // loses the rest of the crawl.
                if (extractedOnPage == 0 && pageNum > 1)
                {
                    consecutiveEmptyPages++;
                    if (consecutiveEmptyPages >= 2)
                    {
                        _log.LogInformation("crawl: {Count} consecutive empty pages at page {Page}; stopping.", consecutiveEmptyPages, pageNum);
                        progress?.Report(new Progress(
                            Stage: "done", Page: pageNum, RowsAccumulated: rows.Count, Message: BuildDoneMessage("empty pages", detailFailures),
                            RowsSnapshot: rows, DetailFailures: detailFailures,
                            UserNote: $"{pageNum}페이지 이후 항목이 없어 종료했어요."));
                        return rows;
                    }
                }
                else
                {
                    consecutiveEmptyPages = 0;
                }

                // Pagination safety: a page whose rows all dedupe away (frozen DOM / repeated fallback HTML)
                // would re-fetch details page by page forever; stop once the loop has clearly stopped advancing.
                if (pageNum > 1 && extractedOnPage > 0 && pageRows.Count == 0)
                {
                    _log.LogInformation("crawl: page {Page} returned only duplicate rows; stopping pagination.", pageNum);
                    progress?.Report(new Progress(
                        Stage: "done", Page: pageNum, RowsAccumulated: rows.Count, Message: BuildDoneMessage("no new rows", detailFailures),
                        RowsSnapshot: rows, DetailFailures: detailFailures));
                    return rows;
                }

                // The limit is checked before GotoNextAsync, so no click or navigation goes beyond
                // maxPages.
                if (pageNum >= maxPages)
                {
                    progress?.Report(new Progress(
                        Stage: "done", Page: pageNum, RowsAccumulated: rows.Count, Message: BuildDoneMessage("max pages reached", detailFailures),
                        RowsSnapshot: rows, DetailFailures: detailFailures));
                    break;
                }

                if (!await GotoNextAsync(page, rules.Pagination, pageNum, rules))
                {
                    progress?.Report(new Progress(
                        Stage: "done", Page: pageNum, RowsAccumulated: rows.Count, Message: BuildDoneMessage("no more pages", detailFailures),
                        RowsSnapshot: rows, DetailFailures: detailFailures));
                    break;
                }

                // The login probe runs before the pause, so a login wall ends the run without
                // waiting out PageGap. SiteLoginRequiredException is not caught here; it
                // propagates to the caller after the finally block closes the page.
                await ThrowIfLoginWallAsync(page, loginWallCheck).ConfigureAwait(false);

                // Cancellation during this pause lands in the outer handler, which reports
                // lastPage.
                await Task.Delay(PageGap, cancel).ConfigureAwait(false);
                await ApplyWaitPolicyAsync(page, rules); // let the next page hydrate so extraction sees real items
            }

            return rows;
        }
        catch (OperationCanceledException)
        {
            progress?.Report(new Progress(
                Stage: "cancelled", Page: lastPage, RowsAccumulated: rows.Count, Message: "user cancelled",
                RowsSnapshot: rows));
            return rows;
        }
        finally
        {
            try
            {
                await page.CloseAsync();
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "crawl: list page CloseAsync ignored");
            }
        }
    }

    /// <summary>
    /// The main frame is skipped because its empty result is why this is called. The URL of the
    /// first child frame holding a match is returned. Frames that throw, for example because they
    /// detached, are passed over.
    /// </summary>
    private static async Task<string?> FindFrameContainingItemsAsync(IPage page, string itemSelector)
    {
        foreach (var frame in page.Frames)
        {
            if (ReferenceEquals(frame, page.MainFrame))
                continue;

            try
            {
                if (await frame.Locator(itemSelector).CountAsync() > 0)
                    return frame.Url;
            }
            catch (PlaywrightException)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Does the current page look like a soft CAPTCHA / bot screen rather than the expected data page?
    /// Checks the URL (<c>captcha</c> / <c>/challenge</c>) plus visible captcha widgets and wording inside
    /// the body — deliberately NOT `AnalyzeResponse.CaptchaSuspected`, whose naive keyword net also matches
    /// ordinary data sites.
    /// </summary>
    private static async Task<bool> LooksLikeCaptchaPageAsync(IPage page)
    {
        // "captcha" may appear anywhere in the URL, including the query string, while "challenge"
        // must follow a slash. When evaluation throws, the page counts as not a CAPTCHA and the
        // run continues.
        try
        {
            var url = page.Url ?? string.Empty;
            if (url.Contains("captcha", StringComparison.OrdinalIgnoreCase) ||
                url.Contains("/challenge", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Widgets must render larger than 10x10 px, so hidden or zero-size placeholders do not
            // count. Only the first 4000 characters of body text are scanned for wording.
            return await page.EvaluateAsync<bool>(
                @"() => {
    const visible = (sel) => {
        for (const el of document.querySelectorAll(sel)) {
            const r = el.getBoundingClientRect();
            if (r.width > 10 && r.height > 10) return true;
        }
        return false;
    };
    if (visible(""iframe[src*='recaptcha'], iframe[src*='hcaptcha'], iframe[src*='turnstile'], iframe[src*='challenges.cloudflare.com']"")) return true;
    if (visible("".g-recaptcha, .h-captcha, #challenge-form, #cf-challenge-running, #challenge-running"")) return true;
    const t = ((document.body && document.body.innerText) || '').slice(0, 4000);
    return /자동 ?등록 ?방지|자동입력 ?방지|보안문자를 입력|verify you are human|checking if the site connection is secure|사람인지 확인/i.test(t);
}").ConfigureAwait(false);
        }
        catch (PlaywrightException)
        {
            return false;
        }
    }

    private static async Task ThrowIfLoginWallAsync(IPage page, Func<IPage, Task<bool>>? loginWallCheck)
    {
        if (loginWallCheck is null)
            return;

        if (await loginWallCheck(page).ConfigureAwait(false))
            throw new SiteLoginRequiredException();
    }

    /// <summary>
    /// The worst case is 8s for the container plus 5s for network idle, and both timeouts are
    /// swallowed. On the network-idle wait, only a timeout is caught.
    /// </summary>
    private static async Task ApplyWaitPolicyAsync(IPage page, AnalyzeResponse rules)
    {
        if (!string.IsNullOrEmpty(rules.ItemContainerSelector))
        {
            try
            {
                await page.WaitForSelectorAsync(rules.ItemContainerSelector, new PageWaitForSelectorOptions
                {
                    Timeout = 8000,
                });
            }
            catch (TimeoutException)
            {
            }
            catch (PlaywrightException)
            {
            }
        }

        try
        {
            await page.WaitForLoadStateAsync(LoadState.NetworkIdle, new PageWaitForLoadStateOptions
            {
                Timeout = 5000,
            });
        }
        catch (TimeoutException)
        {
        }
    }

    private static async Task<List<Dictionary<string, string?>>> ExtractRowsAsync(IPage page, AnalyzeResponse rules)
    {
        var rows = new List<Dictionary<string, string?>>();
        if (string.IsNullOrEmpty(rules.ItemContainerSelector))
            return rows;

        var pageUrl = page.Url;
        var items = page.Locator(rules.ItemContainerSelector);
        var count = await items.CountAsync();

        for (var i = 0; i < count; i++)
        {
            var row = new Dictionary<string, string?>();
            var item = items.Nth(i);

            // Columns are keyed by field position, not by name, so reordering rules.Fields changes
            // which key holds which value. Every row gets every key, null when there is no match,
            // which keeps the key sets uniform for RowFingerprint.
            for (var fi = 0; fi < rules.Fields.Count; fi++)
            {
                var f = rules.Fields[fi];
                var storageKey = RowStorageKeys.ListColumn(fi);
                try
                {
                    var loc = item.Locator(f.Selector);
                    var matchCount = await loc.CountAsync();
                    if (matchCount == 0)
                    {
                        row[storageKey] = null;
                        continue;
                    }

                    // Every match is kept and joined with a newline, so side-by-side cells are not fused
                    // together without a boundary.
                    var values = new List<string>(matchCount);
                    // A match that throws is skipped, and values that are empty after the
                    // transform are dropped. For example, matches "A", "" and "B" become "A\nB".
                    // When no match survives, the cell is null.
                    for (var j = 0; j < matchCount; j++)
                    {
                        var l = loc.Nth(j);
                        string? value;
                        try
                        {
                            if (!string.IsNullOrEmpty(f.Attribute))
                            {
                                value = await l.GetAttributeAsync(f.Attribute);
                                value = MaybeAbsoluteUrl(value, f.Attribute, pageUrl);
                            }
                            else
                            {
                                value = (await l.InnerTextAsync())?.Trim();
                            }
                        }
                        catch (PlaywrightException)
                        {
                            continue;
                        }

                        var transformed = ApplyTransform(value, f.Transform);
                        if (!string.IsNullOrEmpty(transformed))
                            values.Add(transformed);
                    }

                    row[storageKey] = values.Count == 0 ? null : string.Join("\n", values);
                }
                catch (PlaywrightException)
                {
                    row[storageKey] = null;
                }
            }

            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Resolve a relative href/src against the page it came from. Without this the detail fetch
    /// (and the final data) carried e.g. "glAnlSctlstView.do?..." instead of the clickable URL.
    /// </summary>
    private static string? MaybeAbsoluteUrl(string? value, string attr, string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(value))
            return value;

        if (attr is not ("href" or "src" or "data-href" or "data-src" or "action"))
            return value;

        // On non-Windows platforms .NET parses a root-relative path such as "/view.do" as an
        // absolute file URI. The IsFile test lets that path fall through and be resolved against
        // the page URL.
        if (Uri.TryCreate(value, UriKind.Absolute, out var given) && !given.IsFile)
            return value;

        if (Uri.TryCreate(new Uri(baseUrl), value, out var abs))
            return abs.ToString();

        return value;
    }

    private async Task<int> ExpandDetailAsync(
        IBrowserContext ctx,
        List<Dictionary<string, string?>> baseRows,
        IReadOnlyList<int> itemIndexes,
        AnalyzeResponse rules,
        IPage listPage,
        DetailExpandState state,
        CancellationToken cancel)
    {
        // itemIndexes[k] is the page item the k'th result row was extracted from. These diverge once
        // duplicate rows were dropped.
        if (rules.DetailPage.LinkSelector is not { } linkSel)
            return 0;
        if (state.Disabled)
            return 0;

        var failures = 0;
        // The list URL is captured once, before the detail tab opens, so every relative href on
        // this page resolves against the same base.
        var listBase = new Uri(listPage.Url);

        var items = listPage.Locator(rules.ItemContainerSelector!);
        var count = await items.CountAsync();

        var detailPage = await ctx.NewPageAsync();
        try
        {
            for (var k = 0; k < baseRows.Count && k < itemIndexes.Count; k++)
            {
                var itemIndex = itemIndexes[k];
                if (itemIndex >= count)
                    continue;

                cancel.ThrowIfCancellationRequested();

                // Only the first link match inside the item is used.
                var link = items.Nth(itemIndex).Locator(linkSel).First;
                if (await link.CountAsync() == 0)
                    continue;

                var href = await ResolveHrefAsync(link);
                if (string.IsNullOrWhiteSpace(href))
                    continue;

                // The relative detail URL must be resolved against the *list page*, not the
                // detail page currently open (which may be a different URL).
                var absHref = href;
                // The same file-URI rule applies here: a root-relative href is resolved against
                // listBase, which was captured before the detail tab navigated anywhere.
                if ((!Uri.TryCreate(href, UriKind.Absolute, out var given) || given.IsFile) && Uri.TryCreate(listBase, href, out var abs))
                    absHref = abs.ToString();

                try
                {
                    await detailPage.GotoAsync(absHref, new PageGotoOptions
                    {
                        WaitUntil = WaitUntilState.DOMContentLoaded,
                        Timeout = 30000,
                    });

                    await WaitForDetailReadyAsync(detailPage, rules);

                    var detailUrl = detailPage.Url;
                    // A detail field with no match leaves its key absent. A list field with no
                    // match is stored as null instead.
                    for (var fi = 0; fi < rules.DetailPage.Fields.Count; fi++)
                    {
                        var f = rules.DetailPage.Fields[fi];
                        var detailKey = RowStorageKeys.DetailColumn(fi);
                        var loc = detailPage.Locator(f.Selector).First;
                        if (await loc.CountAsync() == 0)
                            continue;

                        string? value;
                        if (!string.IsNullOrEmpty(f.Attribute))
                        {
                            value = await loc.GetAttributeAsync(f.Attribute);
                            value = MaybeAbsoluteUrl(value, f.Attribute, detailUrl);
                        }
                        else
                        {
                            value = (await loc.InnerTextAsync())?.Trim();
                        }

                        // This writes into the same dictionary that sits in pageRows, so a
                        // cancellation after this point still keeps the value.
                        baseRows[k][detailKey] = ApplyTransform(value, f.Transform);
                    }

                    // Any successful row resets the run-wide streak. The failures counter returned
                    // to the caller is not reset.
                    state.ConsecutiveFailures = 0;
                }
                catch (OperationCanceledException)
                {
                    // Let the caller's partial-page window snapshot everything merged so far; this
                    // row's own detail fetch is the one casualty.
                    throw;
                }
                catch (Exception ex)
                {
                    failures++;
                    state.ConsecutiveFailures++;
                    _log.LogWarning(ex, "detail page failed: {Href}", absHref);
                }

                // The pause runs after both success and failure, and cancellation during it
                // propagates to the caller's partial-page handler.
                await Task.Delay(PageGap, cancel).ConfigureAwait(false);

                // The limit is checked after the pause. On break, the remaining rows on the page
                // keep their list columns only, and the next call returns 0 at once.
                if (state.ConsecutiveFailures >= DetailConsecutiveFailureLimit)
                {
                    state.Disabled = true;
                    _log.LogWarning(
                        "detail expansion disabled after {Count} consecutive failures",
                        state.ConsecutiveFailures);
                    break;
                }
            }

            return failures;
        }
        finally
        {
            try
            {
                await detailPage.CloseAsync();
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "crawl: detail tab CloseAsync ignored");
            }
        }
    }

    /// <summary>
    /// Detail markup often lags the container's `networkidle`. Prefer waiting on the first mapped field's
    /// selector (the rule set we recorded), then fall back to a cheap document settle.
    /// </summary>
    private static async Task WaitForDetailReadyAsync(IPage detailPage, AnalyzeResponse rules)
    {
        // Only the first detail field is awaited, and only until it is attached, not visible. If
        // it never appears, the code waits up to 5s for network idle and then extracts whatever is
        // present.
        var firstSel = rules.DetailPage.Fields.Count > 0 ? rules.DetailPage.Fields[0].Selector : null;
        if (!string.IsNullOrEmpty(firstSel))
        {
            try
            {
                await detailPage.WaitForSelectorAsync(firstSel, new PageWaitForSelectorOptions
                {
                    State = WaitForSelectorState.Attached,
                    Timeout = 8000,
                }).ConfigureAwait(false);
                return;
            }
            catch (TimeoutException)
            {
            }
            catch (PlaywrightException)
            {
            }
        }

        try
        {
            await detailPage.WaitForLoadStateAsync(LoadState.NetworkIdle, new PageWaitForLoadStateOptions
            {
                Timeout = 5000,
            }).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            /* optional: extract whatever the DOM has now */
        }
        catch (PlaywrightException)
        {
        }
    }

    /// <summary>
    /// Href target without forcing the main view to navigate — a plain click often spawns a popup or a
    /// cross-origin navigation we cannot intercept reliably in a single persistent context.
    /// </summary>
    private static async Task<string?> ResolveHrefAsync(ILocator loc)
    {
        try
        {
            // The raw attribute is preferred over the property. When the attribute is missing or
            // empty, the browser-resolved a.href is used instead. If evaluation throws, only the
            // element's own href is read, without looking for an enclosing anchor.
            return await loc.EvaluateAsync<string?>(
                "(el) => { const a = el instanceof HTMLAnchorElement ? el : el.closest('a'); return a ? (a.getAttribute('href') || a.href) : null; }");
        }
        catch (PlaywrightException)
        {
            return await loc.GetAttributeAsync("href");
        }
    }

    private async Task<bool> GotoNextAsync(IPage page, PaginationStrategy s, int currentPage, AnalyzeResponse rules)
    {
        // This baseline is taken before any primary attempt. The fallback takes its own fresh
        // baseline, so it measures against the page as the primary attempt left it.
        var beforeUrl = page.Url;
        var beforeFp = await GetListFingerprintCompositeAsync(page, rules.ItemContainerSelector);

        if (await GotoNextPrimaryAsync(page, s, currentPage, rules, beforeUrl, beforeFp, _log))
            return true;

        // Hybrid safety net: when the analyzed primary strategy yields no progress (missing/detached
        // "next" element, an unlearned site-specific control string, a hand-written XPath locator in the
        // selector, or simply `None`), retry with universal next-page detection before ending a long run.
        if (await TryFallbackPaginationAsync(page, s, rules, _log))
        {
            _log.LogInformation(
                "pagination: used fallback after primary strategy ({Kind}) failed or was none",
                s.Kind);
            return true;
        }

        return false;
    }

    /// <summary>
    /// First row text and last row text, concatenated — catches append-only lists that keep the same row
    /// count and first row while new content grows below (infinite scroll). A lone container keeps the
    /// single signal.
    /// </summary>
    private static async Task<string?> GetListFingerprintCompositeAsync(IPage page, string? itemContainerSelector)
    {
        if (string.IsNullOrEmpty(itemContainerSelector))
            return null;

        try
        {
            var items = page.Locator(itemContainerSelector);
            var n = await items.CountAsync();
            if (n == 0)
                return null;

            // The fingerprint is null when there are no items, the selector is empty, or every
            // probed row has no text. A null fingerprint makes NavigationLooksSuccessful depend on
            // the URL alone. For example, rows "Row A" and "Row Z" give "Row A||Row Z".
            var head = NormalizeFingerprintProbeText(await items.First.InnerTextAsync());
            if (n == 1)
                return string.IsNullOrEmpty(head) ? null : head;

            var tail = NormalizeFingerprintProbeText(
                await items.Nth(n - 1).InnerTextAsync());

            if (string.IsNullOrEmpty(head) && string.IsNullOrEmpty(tail))
                return null;

            return head + "||" + tail;
        }
        catch (PlaywrightException)
        {
            return null;
        }
    }

    /// <summary>
    /// Page-level movement counts as success; otherwise the same logical page must change enough to
    /// say "we advanced" (a plain N→N dead button stays a stop).
    /// </summary>
    private static bool NavigationLooksSuccessful(
        string beforeUrl, string afterUrl, string? beforeFp, string? afterFp)
    {
        // This is an ordinal comparison, so a change only in the fragment or in letter case counts
        // as movement.
        if (!string.Equals(beforeUrl, afterUrl, StringComparison.Ordinal))
            return true;

        // Same URL (SPA / next button): only a change between two non-empty list fingerprints counts.
        if (string.IsNullOrEmpty(beforeFp) || string.IsNullOrEmpty(afterFp))
            return false;

        return !string.Equals(beforeFp, afterFp, StringComparison.Ordinal);
    }

    /// <summary>
    /// Provider sites often paginate with an element that only updates the UI (`href="#"` anchors, or
    /// handlers without a distinct document URL). After a native click this checks — bounded in time —
    /// whether the URL changed or the list fingerprint advanced. Href/attribute fallbacks are handled
    /// elsewhere in <see cref="TryFallbackPaginationAsync"/>.
    /// </summary>
    private static async Task<bool> ConfirmClickPaginationAsync(
        IPage page,
        string beforeUrl,
        string? beforeFp,
        string? itemContainerSelector,
        ILogger log)
    {
        async Task<string?> ListFp()
        {
            return await GetListFingerprintCompositeAsync(page, itemContainerSelector);
        }

        // Imperva / Incapsula (and similar) serve an interstitial that redirects into the target page a few
        // seconds after the first DOMContentLoaded. A single post-click probe would then see `url unchanged &&
        // fingerprint unchanged` and wrongly treat the click as a dead control, so probe again after pauses.
        await WaitDomStableAsync(page, itemContainerSelector);
        // The worst case for the whole confirmation is three settles of up to about 25.6s each,
        // plus 4.5s of fixed pauses. A plain dead button costs that full window before it is
        // reported as the last page.
        if (NavigationLooksSuccessful(beforeUrl, page.Url, beforeFp, await ListFp()))
            return true;

        await Task.Delay(1000);
        await WaitDomStableAsync(page, itemContainerSelector);
        if (NavigationLooksSuccessful(beforeUrl, page.Url, beforeFp, await ListFp()))
            return true;

        // SPA and doc-cookie based WAF challenges sometimes wait out longer before revealing the
        // rendered list. Another bounded window keeps the fallback quiet on plain dead buttons while
        // tolerating those late-hydrated pages.
        if (!string.Equals(beforeUrl, page.Url, StringComparison.Ordinal))
            return true;

        await Task.Delay(3500);
        await WaitDomStableAsync(page, itemContainerSelector);
        if (NavigationLooksSuccessful(beforeUrl, page.Url, beforeFp, await ListFp()))
            return true;

        log.LogInformation(
            "pagination: next click did not change URL or list fingerprint; treating as last page.");
        return false;
    }

    /// <summary>
    /// Settle the DOM after a navigation-driven click. Plain `wait_for_load_state(DOMCONTENTLOADED)` during
    /// Incapsula/anti-bot challenge pages often returned the pre-challenge interstitial. After "domcontentloaded"
    /// wait for the structured list shell (`item_container_selector`) to exist — bounded — then a short
    /// extra networkidle so challenge XHRs settle before the crawler reads `page.Url` / fingerprints.
    /// </summary>
    private static async Task WaitDomStableAsync(IPage page, string? waitForItemContainerSelector = null)
    {
        try
        {
            await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded, new PageWaitForLoadStateOptions
            {
                Timeout = 12_000,
            });
        }
        catch (TimeoutException)
        {
        }
        catch (PlaywrightException)
        {
        }

        if (!string.IsNullOrEmpty(waitForItemContainerSelector))
        {
            try
            {
                await page.WaitForSelectorAsync(waitForItemContainerSelector, new PageWaitForSelectorOptions
                {
                    State = WaitForSelectorState.Attached,
                    Timeout = 10_000,
                });
            }
            catch (TimeoutException)
            {
            }
            catch (PlaywrightException)
            {
            }
        }

        try
        {
            await page.WaitForLoadStateAsync(LoadState.NetworkIdle, new PageWaitForLoadStateOptions
            {
                Timeout = 3_000,
            });
        }
        catch (TimeoutException)
        {
        }
        catch (PlaywrightException)
        {
        }

        // This fixed 600ms pause runs on every settle, and the timeouts above add up to about
        // 25.6s at most.
        await Task.Delay(600);
    }

    private static async Task<bool> TryClickLocatorAsync(
        IPage page,
        ILocator btn,
        string beforeUrl,
        string? beforeFp,
        string? itemSel,
        ILogger log)
    {
        // If reading the disabled state fails, the click is still attempted. A click that throws
        // returns false without waiting for confirmation.
        if (await btn.CountAsync() == 0)
            return false;

        try
        {
            if (await btn.IsDisabledAsync())
                return false;
        }
        catch (PlaywrightException)
        {
        }

        try
        {
            await btn.ScrollIntoViewIfNeededAsync(new LocatorScrollIntoViewIfNeededOptions { Timeout = 5000 });
            await btn.ClickAsync(new LocatorClickOptions { Timeout = 8000 });
        }
        catch (PlaywrightException)
        {
            return false;
        }

        return await ConfirmClickPaginationAsync(page, beforeUrl, beforeFp, itemSel, log);
    }

    /// <summary>
    /// Site-agnostic smart pagination: looks for the next page control in common pagination containers
    /// (class contains "Pagination"/"pagination"/"paging"/"pager"), either the exact page-number button
    /// or a next-style arrow.
    /// </summary>
    private static async Task<bool> TrySmartContainerPaginationAsync(
        IPage page,
        string containerSelector,
        int targetPage,
        string beforeUrl,
        string? beforeFp,
        string? itemSel,
        ILogger log)
    {
        var targetText = targetPage.ToString(CultureInfo.InvariantCulture);
        // The analyzed next selector is tried first as a container scope, followed by the common
        // pager classes, with exact duplicates removed.
        var containerSelectors = new List<string> { containerSelector };
        foreach (var sel in new[]
                 {
                     ".Pagination",
                     ".pagination",
                     "[class*='Pagination']",
                     "[class*='pagination' i]",
                     "[class*='paging' i]",
                     "[class*='pager' i]",
                 })
        {
            if (!containerSelectors.Contains(sel, StringComparer.Ordinal))
                containerSelectors.Add(sel);
        }

        foreach (var scope in containerSelectors)
        {
            ILocator container;
            try
            {
                container = page.Locator(scope).First;
            }
            catch (PlaywrightException)
            {
                continue;
            }

            if (await container.CountAsync() == 0)
                continue;

            // The role lookups match the accessible name exactly and come first. The HasText
            // filter is a substring match, so target 2 can also hit a "12" button, and only its
            // first match is clicked.
            ILocator[] pageNumberCandidates =
            [
                container.GetByRole(AriaRole.Button, new LocatorGetByRoleOptions { Name = targetText, Exact = true }),
                container.GetByRole(AriaRole.Link, new LocatorGetByRoleOptions { Name = targetText, Exact = true }),
                container
                    .Locator("button, a, [role=button]")
                    .Filter(new LocatorFilterOptions { HasText = targetText }),
            ];

            foreach (var candidate in pageNumberCandidates)
            {
                if (await candidate.CountAsync() == 0)
                    continue;

                if (await TryClickLocatorAsync(page, candidate.First, beforeUrl, beforeFp, itemSel, log))
                {
                    log.LogInformation(
                        "pagination: smart container click page {Page} via {Scope}",
                        targetPage,
                        scope);
                    return true;
                }
            }

            // The arrow selectors are tried inside each container in turn. TryClickLocatorAsync
            // returns false for an arrow that is absent.
            string[] nextArrowSelectors =
            [
                "button[aria-label*='다음' i]",
                "button.type_next",
                "button.btn.type_next",
                "a[rel=next]",
                "button[aria-label*='next' i]",
            ];

            foreach (var arrowSel in nextArrowSelectors)
            {
                var arrow = container.Locator(arrowSel).First;
                if (await TryClickLocatorAsync(page, arrow, beforeUrl, beforeFp, itemSel, log))
                {
                    log.LogInformation(
                        "pagination: smart container «next» via {Scope}/{ArrowSel}",
                        scope,
                        arrowSel);
                    return true;
                }
            }
        }

        return false;
    }

    private static async Task<bool> GotoNextPrimaryAsync(
        IPage page,
        PaginationStrategy s,
        int currentPage,
        AnalyzeResponse rules,
        string beforeUrl,
        string? beforeFp,
        ILogger log)
    {
        var itemSel = rules.ItemContainerSelector;

        switch (s.Kind)
        {
            // When the selector is empty, there is no primary attempt and the decision passes to
            // the fallback.
            case "next_button" when string.IsNullOrEmpty(s.NextSelector):
                return false;
            case "next_button":
            {
                var next = page.Locator(s.NextSelector!).First;
                if (await TryClickLocatorAsync(page, next, beforeUrl, beforeFp, itemSel, log))
                    return true;

                // Provider markup variation is common (`.type_next` vs `button.btn.type_next` vs an equivalent);
                // try the same smart-container discovery before declaring the chain dead.
                if (await TrySmartContainerPaginationAsync(
                        page, s.NextSelector!, currentPage + 1, beforeUrl, beforeFp, itemSel, log))
                    return true;

                return false;
            }
            case "url_template" when string.IsNullOrEmpty(s.UrlTemplate):
                return false;
            case "url_template":
            {
                // Every "{page}" occurrence is replaced by the next page number, and a relative
                // result is resolved against the current URL. For example, "list?page={page}" on
                // page 2 becomes "list?page=3".
                var nextUrl = s.UrlTemplate!.Replace("{page}", (currentPage + 1).ToString(CultureInfo.InvariantCulture));
                var resolved = ResolveAgainstCurrentUrl(page.Url, nextUrl);
                if (string.IsNullOrEmpty(resolved))
                    return false;

                try
                {
                    await page.GotoAsync(resolved, new PageGotoOptions
                    {
                        WaitUntil = WaitUntilState.DOMContentLoaded,
                        Timeout = 30000,
                    });
                }
                catch (PlaywrightException)
                {
                    // This catch also covers navigation timeouts, since Playwright's
                    // TimeoutException derives from PlaywrightException.
                    return false;
                }

                await WaitDomStableAsync(page, itemSel);
                var afterFp = await GetListFingerprintCompositeAsync(page, itemSel);
                if (NavigationLooksSuccessful(beforeUrl, page.Url, beforeFp, afterFp))
                    return true;

                // Some apps keep the xhr family in-flight across a bit more time; a second bounded
                // observation window prevents false HALT on legitimate page turns while still not
                // waiting for the entire budget on a dead link.
                await Task.Delay(900);
                await WaitDomStableAsync(page, itemSel);
                var afterFp2 = await GetListFingerprintCompositeAsync(page, itemSel);
                return NavigationLooksSuccessful(beforeUrl, page.Url, beforeFp, afterFp2);
            }
            case "infinite_scroll":
            {
                var countBefore = 0;
                if (!string.IsNullOrEmpty(itemSel))
                {
                    try
                    {
                        countBefore = await page.Locator(itemSel).CountAsync();
                    }
                    catch (PlaywrightException)
                    {
                    }
                }

                var before = await page.EvaluateAsync<int>("document.body.scrollHeight");
                await ScrollListToBottomAsync(page, rules.ItemContainerSelector);
                var pause = s.ScrollPauseMs ?? 1200;
                await Task.Delay(pause);
                var after = await page.EvaluateAsync<int>("document.body.scrollHeight");
                await WaitDomStableAsync(page, itemSel);
                var afterFp = await GetListFingerprintCompositeAsync(page, itemSel);
                var countAfter = countBefore;
                if (!string.IsNullOrEmpty(itemSel))
                {
                    try
                    {
                        countAfter = await page.Locator(itemSel).CountAsync();
                    }
                    catch (PlaywrightException)
                    {
                    }
                }

                // More items, a new URL, or a changed fingerprint all count as progress.
                if (countAfter > countBefore
                    || NavigationLooksSuccessful(beforeUrl, page.Url, beforeFp, afterFp))
                    return true;

                // When the page height did not grow, nothing is loading, so the extra settle
                // window is skipped.
                if (after <= before)
                    return false;

                // Page height grew, but the rows are still lazy-rendering. One more bounded settle
                // window — cheaper than a false HALT.
                await Task.Delay(Math.Max(800, pause));
                await WaitDomStableAsync(page, itemSel);
                var countRetry = countAfter;
                if (!string.IsNullOrEmpty(itemSel))
                {
                    try
                    {
                        countRetry = await page.Locator(itemSel).CountAsync();
                    }
                    catch (PlaywrightException)
                    {
                    }
                }

                var afterFpRetry = await GetListFingerprintCompositeAsync(
                    page, itemSel);

                return countRetry > countBefore
                    || NavigationLooksSuccessful(beforeUrl, page.Url, beforeFp, afterFpRetry);
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Try universal, label- and attribute-driven next-page detection in priority order and **only**
    /// return true when the list visibly advanced (URL change and/or list fingerprint change — same
    /// rule as learned pagination). A failed probe simply returns false into the outer `break` for
    /// "no more pages." Intentionally returns false on total probe exhaustion rather than guessing.
    /// </summary>
    private static async Task<bool> TryFallbackPaginationAsync(IPage page, PaginationStrategy s, AnalyzeResponse rules, ILogger log)
    {
        // Every probe below compares against this one baseline. A click that changed nothing
        // leaves the next probe judged against the same state.
        var beforeUrl = page.Url;
        var itemSel = rules.ItemContainerSelector;
        var beforeFp = await GetListFingerprintCompositeAsync(page, itemSel);
        var rowsBefore = 0;
        try
        {
            if (!string.IsNullOrEmpty(itemSel))
                rowsBefore = await page.Locator(itemSel).CountAsync();
        }
        catch (PlaywrightException)
        {
        }

        // Ordinary `<a rel="next">` / `link[rel=next]` list controls.
        foreach (var sel in new[]
                 {
                     "a[rel='next'], link[rel='next']",
                     "a[rel=\"next\"]",
                 })
        {
            // This only reports that a click was dispatched. Whether the list moved is decided by
            // ConfirmClickPaginationAsync.
            if (!await TryClickSelectorWhenEnabledAsync(page, sel))
                continue;
            if (await ConfirmClickPaginationAsync(
                    page, beforeUrl, beforeFp, itemSel, log))
                return true;
        }

        // URL-first: match a standard query page/offset (page, p, pageindex, offset, …)
        // and move next one step (an offset by the rows this page showed).
        if (TryIncrementPageQuery(beforeUrl, rowsBefore, out var pageUrl))
        {
            try
            {
                await page.GotoAsync(pageUrl!, new PageGotoOptions
                {
                    WaitUntil = WaitUntilState.DOMContentLoaded,
                    Timeout = 30000,
                });
                async Task<bool> Settle()
                {
                    await WaitDomStableAsync(page, itemSel);
                    var f = await GetListFingerprintCompositeAsync(
                        page, itemSel);
                    if (NavigationLooksSuccessful(beforeUrl, page.Url, beforeFp, f))
                        return true;

                    // One extra dwell matches plain SPAs that swap rows without a document bump.
                    await Task.Delay(900);
                    await WaitDomStableAsync(page, itemSel);
                    var f2 = await GetListFingerprintCompositeAsync(
                        page, itemSel);
                    return NavigationLooksSuccessful(beforeUrl, page.Url, beforeFp, f2);
                }

                if (await Settle())
                    return true;
            }
            catch (PlaywrightException)
            {
            }
        }

        // Site pagers obvious to a human reviewing the list (text-labeled next).
        foreach (var sel in new[]
                 {
                     ".pagination a.next",
                     ".paging a.next",
                     "a.page-next",
                     "#paging a.next",
                     ".page_navi a.next",
                     "nav.pagination a[aria-label*='next' i]",
                 })
        {
            if (!await TryClickSelectorWhenEnabledAsync(page, sel))
                continue;
            if (await ConfirmClickPaginationAsync(
                    page, beforeUrl, beforeFp, itemSel, log))
                return true;
        }

        foreach (var containerSel in new[]
                 {
                     ".Pagination",
                     ".pagination",
                     "#paging",
                     ".paging",
                     ".page_navi",
                     "nav[aria-label*='page' i]",
                     "[class*='Pagination']",
                 })
        {
            var bar = page.Locator(containerSel).First;
            if (await bar.CountAsync() == 0)
                continue;

            // Labels are matched as substrings of the control text, and the first match per tag is
            // tried. A disabled or failing control moves on to the next candidate.
            foreach (var label in new[] { "다음", "Next", ">", "›", "»" })
            {
                foreach (var tag in new[] { "a", "button", "[role=button]" })
                {
                    var link = bar.Locator(tag).Filter(new LocatorFilterOptions { HasText = label }).First;
                    if (await link.CountAsync() == 0)
                        continue;
                    try
                    {
                        if (await link.IsDisabledAsync())
                            continue;
                    }
                    catch (PlaywrightException)
                    {
                    }

                    try
                    {
                        await link.ScrollIntoViewIfNeededAsync(new LocatorScrollIntoViewIfNeededOptions { Timeout = 4000 });
                        await link.ClickAsync(new LocatorClickOptions { Timeout = 5000 });
                        if (await ConfirmClickPaginationAsync(
                                page, beforeUrl, beforeFp, itemSel, log))
                            return true;
                    }
                    catch (PlaywrightException)
                    {
                    }
                }
            }
        }

        // Infinite scroll: no explicit next link; bump the list with a bounded bottom scroll, then
        // a short DOM settle, then compare row cardinality and the list fingerprint.
        var countBefore = 0;
        if (!string.IsNullOrEmpty(itemSel))
        {
            try
            {
                countBefore = await page.Locator(itemSel).CountAsync();
            }
            catch (PlaywrightException)
            {
            }
        }

        // The bottom scroll is the last resort because it can only detect appended rows or a
        // changed fingerprint.
        await ScrollListToBottomAsync(page, itemSel);
        await Task.Delay(s.ScrollPauseMs ?? 1200);
        await WaitDomStableAsync(page, itemSel);
        var countAfter = countBefore;
        if (!string.IsNullOrEmpty(itemSel))
        {
            try
            {
                countAfter = await page.Locator(itemSel).CountAsync();
            }
            catch (PlaywrightException)
            {
            }
        }

        if (countAfter > countBefore)
            return true;

        var fpAfter = await GetListFingerprintCompositeAsync(page, itemSel);
        return NavigationLooksSuccessful(beforeUrl, page.Url, beforeFp, fpAfter);
    }

    private static async Task ScrollListToBottomAsync(IPage page, string? itemContainerSelector)
    {
        try
        {
            // The code walks up from the first item's parent to the nearest ancestor that scrolls
            // vertically and overflows by more than 10px, then scrolls that ancestor. Lists inside
            // an inner scroll pane do not move when the window scrolls. If no such ancestor
            // exists, the window scrolls instead.
            await page.EvaluateAsync<bool>(
                @"(sel) => {
    const item = sel ? document.querySelector(sel) : null;
    let el = item ? item.parentElement : null;
    while (el && el !== document.body && el !== document.documentElement) {
        const st = getComputedStyle(el);
        if (/(auto|scroll)/.test(st.overflowY) && el.scrollHeight > el.clientHeight + 10) {
            el.scrollTop = el.scrollHeight;
            return true;
        }
        el = el.parentElement;
    }
    window.scrollTo(0, document.body.scrollHeight);
    return false;
}",
                itemContainerSelector);
        }
        catch (PlaywrightException)
        {
            try
            {
                await page.EvaluateAsync("window.scrollTo(0, document.body.scrollHeight);");
            }
            catch (PlaywrightException)
            {
            }
        }
    }

    /// <summary>
    /// A current URL that cannot be parsed, or a target that cannot be combined with it, yields
    /// null, and the url_template step then returns false.
    /// </summary>
    private static string? ResolveAgainstCurrentUrl(string currentPageUrl, string target)
    {
        if (string.IsNullOrWhiteSpace(target))
            return null;

        target = target.Trim();
        if (Uri.TryCreate(target, UriKind.Absolute, out var absolute) && !absolute.IsFile)
            return absolute.ToString();

        try
        {
            return new Uri(new Uri(currentPageUrl), target).ToString();
        }
        catch (UriFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Group 1 requires "?" or "&amp;" directly before the name, so "?mypage=2" does not match, and
    /// only the first matching parameter is changed. The 1s timeout bounds matching on very long
    /// URLs.
    /// </summary>
    private static readonly Regex s_pageQuery = new(
        @"([?&])(page|p|pageIndex|pagenum|curPage|cur_page|pageNo|spage|cpage|offset)=(\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// Increment a numeric next-page query parameter (`?page=`, `&amp;p=`, `offset=`, `pageIndex=` …);
    /// `offset=` counts rows, so it moves on by <paramref name="rowsOnPage"/>.
    /// </summary>
    private static bool TryIncrementPageQuery(string url, int rowsOnPage, out string? nextUrl)
    {
        nextUrl = null;
        var m = s_pageQuery.Match(url);
        if (!m.Success)
            return false;

        var valueGroup = m.Groups[3];
        // An offset counts rows, so it moves on by the number of rows this page showed, with a
        // minimum of 1. Page-style names move on by 1. For example, "?offset=20" with 10 rows
        // becomes "?offset=30", "?offset=20" with 0 rows becomes "?offset=21", and "&page=3"
        // becomes "&page=4".
        var step = m.Groups[2].Value.Equals("offset", StringComparison.OrdinalIgnoreCase) ? Math.Max(1, rowsOnPage) : 1;
        var n = int.Parse(valueGroup.Value, NumberStyles.Integer, CultureInfo.InvariantCulture) + step;
        var repl = n.ToString(CultureInfo.InvariantCulture);
        // Only the matched digits are spliced out by index, so every other parameter stays as it
        // was. Leading zeros are lost: "page=09" becomes "page=10".
        nextUrl = url[..valueGroup.Index]
                  + repl
                  + url[(valueGroup.Index + valueGroup.Length)..];

        return !string.Equals(nextUrl, url, StringComparison.Ordinal);
    }

    /// <summary>
    /// Order-independent key of a row, used to skip rows already seen in this run so a
    /// repeated/frozen/self-duplicating DOM can't turn into duplicate output and detail fetches.
    /// </summary>
    private static string RowFingerprint(Dictionary<string, string?> row)
    {
        var parts = row
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key + "=" + (kv.Value ?? "\0"));
        return string.Join("\u0001", parts);
    }

    /// <summary>
    /// RowsSnapshot may be the live rows list. Only the per-page collecting report passes a copy.
    /// </summary>
    public sealed record Progress(
        string Stage,
        int Page,
        int RowsAccumulated,
        string? Message = null,
        IReadOnlyList<Dictionary<string, string?>>? RowsSnapshot = null,
        int DetailFailures = 0,
        string? UserNote = null);

    /// <summary>
    /// One instance lives for the whole run, so a failure streak carries across page boundaries.
    /// </summary>
    private sealed class DetailExpandState
    {
        public int ConsecutiveFailures;
        public bool Disabled;
    }

    private static string BuildDoneMessage(string reason, int detailFailures)
    {
        // For example, "no more pages" with 3 failures becomes "no more pages (detail failures:
        // 3)". Zero failures leave the reason bare.
        return detailFailures <= 0
            ? reason
            : $"{reason} (detail failures: {detailFailures})";
    }

    /// <summary>
    /// Normalize one fingerprint-probe value: trim, collapse whitespace runs to single spaces and cap
    /// the length at 220 characters.
    /// </summary>
    internal static string NormalizeFingerprintProbeText(string? raw)
    {
        // Splitting on a null separator array splits on all whitespace. For example, "  a \n\t b "
        // becomes "a b". Rows that differ only after the 220th character produce the same
        // fingerprint.
        if (string.IsNullOrEmpty(raw))
            return string.Empty;

        raw = raw.Trim();
        var collapsed = string.Join(" ", raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return collapsed.Length <= 220 ? collapsed : collapsed[..220];
    }

    /// <summary>
    /// Collapse the legacy <c>&gt;&gt;&gt;</c> shadow-piercing combinator into a plain descendant
    /// combinator. Safe to run twice and harmless on valid CSS.
    /// </summary>
    internal static string? NormalizeShadowSelector(string? sel)
    {
        // For example, "div >>> span" and "a>>>b" become "div span" and "a b". Once no ">>>"
        // remains, the input is returned as it is, which is why a second pass changes nothing.
        if (sel is null || !sel.Contains(">>>", StringComparison.Ordinal))
            return sel;
        return Regex.Replace(sel, @"\s*>>>\s*", " ");
    }

    internal static async Task<bool> TryClickSelectorWhenEnabledAsync(IPage p, string selector)
    {
        var loc = p.Locator(selector).First;
        if (await loc.CountAsync() == 0)
            return false;

        try
        {
            if (await loc.IsDisabledAsync())
                return false;
        }
        catch (PlaywrightException)
        {
        }

        try
        {
            await loc.ScrollIntoViewIfNeededAsync(new LocatorScrollIntoViewIfNeededOptions { Timeout = 4000 });
            await loc.ClickAsync(new LocatorClickOptions { Timeout = 6000 });
            return true;
        }
        catch (PlaywrightException)
        {
            return false;
        }
    }

    private static string ApplyTransform(string? value, string? transform)
    {
        // A null or empty value, or no transform, passes the value through unchanged, so null
        // stays null. An unknown transform name also returns the value as it is.
        if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(transform))
            return value!;

        return transform switch
        {
            "trim" => value.Trim(),
            "parse_price" => new string(value.Where(c => char.IsDigit(c) || c is ',' or '.').ToArray()),
            "parse_date" => NormalizeDate(value),
            _ => value,
        };
    }

    /// <summary>
    /// The separators may be '.', '-', '/' or the Korean year and month markers, with optional
    /// spaces. The first match wins.
    /// </summary>
    private static readonly Regex s_dateYmd = new(
        @"(\d{4})\s*[.\-/년]\s*(\d{1,2})\s*[.\-/월]\s*(\d{1,2})",
        RegexOptions.Compiled,
        TimeSpan.FromSeconds(1));

    private static string NormalizeDate(string value)
    {
        var t = value.Trim();
        var m = s_dateYmd.Match(t);
        if (!m.Success ||
            !int.TryParse(m.Groups[1].Value, out var y) ||
            !int.TryParse(m.Groups[2].Value, out var mo) ||
            !int.TryParse(m.Groups[3].Value, out var d))
        {
            return t;
        }

        // Any day from 1 to 31 is accepted for every month. On success, the text around the date
        // is dropped and one- or two-digit month and day values are zero-padded, so 7 becomes 07.
        if (mo is < 1 or > 12 || d is < 1 or > 31)
            return t;

        return $"{y:D4}-{mo:D2}-{d:D2}";
    }
}
