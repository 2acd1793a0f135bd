/*
 * Runs the crawl step of the manual browser window. It checks that item and column selectors
 * exist, walks list pages up to a page limit, optionally opens each item's detail page and merges
 * its fields, and commits rows into a shared accumulated set while updating progress text.
 * OnStartCrawlAsync drives the loop and shares the _crawlLoopActive, _crawlIsPaused and _crawlCts
 * state with the stop handler, so a second press while paused resumes the same run instead of
 * starting a new one. AdvancePageAsync turns pages by the chosen mode: button click, URL pattern,
 * or infinite-scroll triggering judged by item count and list fingerprint. A login check can hold
 * the loop mid-page until the user resumes, and PaceDelayAsync inserts the configured wait between
 * page turns and detail openings.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Text.RegularExpressions;
using VallaTec.App.Services;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VallaTec.App.Views
{
    /// <summary>3단계 — 수집하기(페이지 넘기기 + 전체 수집).</summary>
    public partial class ManualBrowserWindow
    {
        /// <summary>
        /// Starts a crawl, or resumes a paused one, and runs it to completion, stop, page-turn
        /// failure or error; every exit path passes through the finally block that restores buttons
        /// and clears the loop state.
        /// </summary>
        private async Task OnStartCrawlAsync()
        {
            // The resume path only clears the pause flag and restores the buttons, then returns;
            // the run already in progress keeps going, and the login waits below spin on this same
            // flag until it is cleared.
            if (_crawlLoopActive && _crawlIsPaused)
            {
                _crawlIsPaused = false;
                CrawlStatusText.Text = "수집 재개…";
                PauseCrawlBtn.Content = "⏸ 일시정지";
                PauseCrawlBtn.IsEnabled = true;
                StartCrawlBtn.IsEnabled = false;
                await SetPickerCrawlingAsync(true);
                return;
            }
            // Pressing start while a run is active and not paused does nothing, so two loops never
            // share the accumulated rows and token source.
            if (_crawlLoopActive)
                return;
            if (string.IsNullOrEmpty(_itemSelector) || ColumnRows.Count == 0)
            {
                MessageBox.Show(this, "먼저 항목과 열을 잡아주세요.", "수동 모드",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Column specs are rebuilt from the current column rows before any page is read, so
            // edits made in earlier steps apply to this run.
            RebuildCrawlColumnSpecs();
            InvalidateListFrame();

            var maxPages = 20;
            // Unparsable, zero or negative input falls back to 20; for example "abc" and "0" both
            // give 20.
            if (!int.TryParse(MaxPagesInput.Text, out maxPages) || maxPages <= 0) maxPages = 20;
            // The optional hard cap only lowers the limit: input 50 with a cap of 30 gives 30, and
            // a null or non-positive cap leaves the input unchanged.
            if (_maxPagesHardCap is int cap && cap > 0 && maxPages > cap)
                maxPages = cap;

            // Detail collection needs the toggle, a link selector and at least one detail column;
            // the two checks below stop the start with a message, so a checked toggle never
            // silently turns into a list-only run.
            var includeDetail = DetailToggle.IsChecked == true
                                && !string.IsNullOrEmpty(_detailLinkSelector)
                                && DetailColumnRows.Count > 0;
            if (DetailToggle.IsChecked == true && string.IsNullOrEmpty(_detailLinkSelector))
            {
                MessageBox.Show(this, "상세까지 모으려면 4단계에서 먼저 «상세로 들어가는 링크»를 가르쳐 주세요.", "수동 모드",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (DetailToggle.IsChecked == true && DetailColumnRows.Count == 0)
            {
                MessageBox.Show(this,
                    "상세 페이지가 열린 상태에서 «상세 열»을 하나 이상 잡아 주세요.\n② 그 링크로 이동해서 열 잡기 → 페이지 안에서 가져올 칸을 클릭합니다.",
                    "수동 모드",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // In URL mode the pattern is re-read from the text box, so a pattern edited after the
            // pagination step is the one used.
            if (string.Equals(_paginationMode, "url", StringComparison.Ordinal))
                _urlPattern = UrlPatternText.Text?.Trim();
            _crawlPaginationMode = ResolveCrawlPaginationMode();
            if (string.Equals(_crawlPaginationMode, "next", StringComparison.Ordinal)
                && !string.IsNullOrEmpty(_nextSelector))
            {
                CrawlDetailText.Text = "페이지 넘기기: 버튼 클릭 방식";
            }
            else if (string.Equals(_crawlPaginationMode, "url", StringComparison.Ordinal))
                CrawlDetailText.Text = "페이지 넘기기: URL (" + ShortUrlForHint(_urlPattern, 48) + ")";

            // 버튼 상태
            StartCrawlBtn.Content = "▶ 수집 시작";
            StartCrawlBtn.IsEnabled = false;
            PauseCrawlBtn.Content = "⏸ 일시정지";
            PauseCrawlBtn.IsEnabled = true;
            StopCrawlBtn.IsEnabled = true;
            UseResultsBtn.IsEnabled = false;

            // The previous token source is disposed before replacement, and the token is copied to
            // a local so every await in this run watches the same source.
            _crawlCts?.Dispose();
            _crawlCts = new CancellationTokenSource();
            var token = _crawlCts.Token;
            _crawlLoopActive = true;
            _crawlIsPaused = false;
            _crawlAbortedByProcessFailure = false;
            _crawlInDetailPhase = false;
            // Rows and seen ids are cleared, so each start begins from nothing and duplicate
            // checks only cover this run.
            _crawlAccumulatedRows.Clear();
            _crawlSeenIds.Clear();
            _detailFailureTotal = 0;
            _crawlPagesVisited = 0;
            await SetPickerCrawlingAsync(true);

            try
            {
                // If a detail page is still open from teaching, the browser returns to the list
                // URL with a fixed 1500 ms wait before the first-page check.
                if (_isInDetailPage)
                {
                    _isInDetailPage = false;
                    BackToListBtn.Visibility = Visibility.Collapsed;

                    if (!string.IsNullOrEmpty(_listPageUrl) && Browser.CoreWebView2 != null)
                    {
                        Browser.CoreWebView2.Navigate(_listPageUrl);
                    }
                    await Task.Delay(1500, token);
                }

                // Moves to the baseline, first-pattern or list URL when the browser is not already
                // there.
                await EnsureCrawlStartsOnFirstListPageAsync(token);

                // 넘기기 버튼을 아직 못 잡았으면 수집 직전 자동으로 다시 찾아본다.
                if (string.Equals(_crawlPaginationMode, "next", StringComparison.Ordinal)
                    && string.IsNullOrEmpty(_nextSelector))
                {
                    await TryAutoDetectPaginationForCrawlAsync(token);
                }

                // 지금 보이는 페이지가 1페이지가 아니면 넘기기 버튼으로 1페이지로 돌아간다.
                string nextSelJson = "";
                // Jumping to page 1 only applies in button mode; the selector is JSON-serialized
                // so it lands in the script as a valid string literal, and any failure is
                // swallowed so the crawl still starts from the current page.
                if (string.Equals(_crawlPaginationMode, "next", StringComparison.Ordinal)
                    && !string.IsNullOrEmpty(_nextSelector))
                {
                    nextSelJson = JsonSerializer.Serialize(_nextSelector);
                    try
                    {
                        var activePage = await ReadActivePaginationPageAsync();
                        var hadItems = await GetListItemCountAsync() > 0;
                        if (activePage != 1)
                        {
                            await ExecuteOnListFrameAsync(
                                $"(function(){{ try {{ return window.__ECPicker && window.__ECPicker.clickPaginationToPage({nextSelJson}, 1); }} catch(e) {{ return false; }} }})()");
                            await Task.Delay(200, token);
                            await EnsureItemsAvailableAsync(5000, token);
                        }
                        else if (!hadItems)
                        {
                            // Already on page 1 but the list is empty: wait up to 5 seconds for
                            // items before the first read.
                            await EnsureItemsAvailableAsync(5000, token);
                        }
                    }
                    catch
                    {
                        // 시작 페이지 점프는 best-effort예요.
                    }
                }
                // Circuit breaker: after 10 detail failures in a row, detail opening stops for the
                // rest of the run while list rows keep being committed.
                var paginationAdvanceFailed = false;
                var consecutiveDetailFailures = 0;
                const int maxConsecutiveDetailFailures = 10;
                var detailCircuitBroken = false;

                // The page counter is the logical page number handed to the advance and restore
                // helpers, not a value read from the site.
                for (int page = 1; page <= maxPages; page++)
                {
                    await WaitWhilePausedAsync(token);
                    token.ThrowIfCancellationRequested();

                    _crawlPagesVisited = page;
                    CrawlStatusText.Text = $"페이지 {page} 수집 중";
                    // Progress is set before the page is read: with 20 pages, page 1 shows 0 and
                    // page 5 shows 20; it reaches 100 only after the loop ends without a page-turn
                    // failure.
                    CrawlProgressBar.Value = (page - 1) / (double)maxPages * 100;

                    await EnsureItemsAvailableAsync(4000, token);
                    await Task.Delay(80, token);

                    // Rows and hrefs are matched by index, and the href list may be shorter than
                    // the row list.
                    var (pageRows, pageHrefs) = await ListRowsOnListFrameAsync();
                    // The row count decides how hard the check looks: with rows present only the
                    // URL pattern is tested.
                    if (await LooksLikeLoginInterruptAsync(pageRows.Count, token))
                    {
                        _crawlIsPaused = true;
                        CrawlStatusText.Text = "로그인이 풀려 수집을 일시정지했어요";
                        CrawlDetailText.Text = "브라우저에서 다시 로그인한 뒤 [계속]을 누르면 이어서 수집합니다.";
                        PauseCrawlBtn.IsEnabled = false;
                        StartCrawlBtn.Content = "계속";
                        StartCrawlBtn.IsEnabled = true;
                        // Holds here until the user presses the start button, now labelled as a
                        // continue button, which clears the flag; stopping cancels the token and
                        // the delay throws out of the loop.
                        while (_crawlIsPaused)
                            await Task.Delay(300, token);
                        // After login the list is restored to the same logical page and re-read
                        // with a longer 12-second wait.
                        await ReturnToListPageAfterLoginAsync(page, token);
                        await EnsureItemsAvailableAsync(12000, token);
                        (pageRows, pageHrefs) = await ListRowsOnListFrameAsync();
                    }

                    // An empty page ends the loop as a normal finish, because
                    // paginationAdvanceFailed stays false.
                    if (pageRows.Count == 0)
                    {
                        CrawlDetailText.Text = $"페이지 {page}에 새 항목이 없어요. 종료합니다.";
                        break;
                    }

                    // 상세 합치기 — -1: 상세를 시도하지 않음 / 0 이상: 이 페이지에서 합친 건수
                    var detailMergedThisPage = -1;
                    var detailFailedThisPage = 0;
                    var detailSkippedThisPage = 0;
                    if (includeDetail)
                    {
                        // The list address is captured before any detail navigation so the browser
                        // can come back to it afterwards.
                        var resumeUrl = Browser.CoreWebView2?.Source ?? _listPageUrl;
                        detailMergedThisPage = 0;
                        _crawlInDetailPhase = true;
                        try
                        {
                            for (int i = 0; i < pageRows.Count; i++)
                            {
                                await WaitWhilePausedAsync(token);
                                token.ThrowIfCancellationRequested();

                                var href = i < pageHrefs.Count ? pageHrefs[i] : null;
                                // An href already recorded under the href: prefix in this run is
                                // skipped without opening or committing, so the same item reached
                                // from another page is not added twice.
                                if (!string.IsNullOrEmpty(href) && _crawlSeenIds.Contains("href:" + href.Trim()))
                                {
                                    detailSkippedThisPage++;
                                    continue;
                                }

                                // A row with an href is opened by direct navigation; clicking the
                                // list item is only used when there is no href.
                                if (!detailCircuitBroken && !string.IsNullOrEmpty(href))
                                {
                                    // 목록에서 읽은 상세 주소(href)가 있으면 그대로 이동
                                    var baseUrl = Browser.CoreWebView2?.Source ?? _listPageUrl;
                                    if (string.IsNullOrEmpty(baseUrl))
                                        continue;
                                    // A relative href is resolved against the page currently
                                    // shown.
                                    var detailUrl = MakeAbsolute(href, baseUrl);
                                    CrawlDetailText.Text = $"상세 페이지 {i + 1}/{pageRows.Count}: {detailUrl}";
                                    try
                                    {
                                        var detailRow = await NavigateAndExtractDetailAsync(detailUrl, token);
                                        // Passing 1 as the row count limits this check to the
                                        // login URL pattern, so the password-field probe never
                                        // runs on a detail page.
                                        if (await LooksLikeLoginInterruptAsync(1, token))
                                        {
                                            _crawlIsPaused = true;
                                            CrawlStatusText.Text = "로그인이 풀려 수집을 일시정지했어요";
                                            CrawlDetailText.Text = "브라우저에서 다시 로그인한 뒤 [계속]을 누르면 이어서 수집합니다.";
                                            PauseCrawlBtn.IsEnabled = false;
                                            StartCrawlBtn.Content = "계속";
                                            StartCrawlBtn.IsEnabled = true;
                                            while (_crawlIsPaused)
                                                await Task.Delay(300, token);
                                            // The same detail URL is extracted again once the user
                                            // has logged back in.
                                            detailRow = await NavigateAndExtractDetailAsync(detailUrl, token);
                                        }
                                        // A detail row with no usable values counts as a failure,
                                        // and the list row keeps only its list values.
                                        if (DetailRowLooksEmpty(detailRow))
                                        {
                                            detailFailedThisPage++;
                                            _detailFailureTotal++;
                                            consecutiveDetailFailures++;
                                        }
                                        else
                                        {
                                            RowDataHelper.MergeDetailIntoListRow(pageRows[i], detailRow);
                                            detailMergedThisPage++;
                                            consecutiveDetailFailures = 0;
                                        }
                                    }
                                    catch (OperationCanceledException)
                                    {
                                        // Cancellation is rethrown so a stop is not counted as a
                                        // detail failure; any other exception is counted and the
                                        // loop moves on.
                                        throw;
                                    }
                                    catch (Exception)
                                    {
                                        detailFailedThisPage++;
                                        _detailFailureTotal++;
                                        consecutiveDetailFailures++;
                                    }
                                    // Non-storage keys are stripped whether or not the merge
                                    // succeeded.
                                    RowDataHelper.StripNonStorageKeys(pageRows[i]);
                                    await PaceDelayAsync(token);
                                }
                                else if (!detailCircuitBroken && !string.IsNullOrEmpty(_detailLinkSelector))
                                {
                                    // href가 없을 때만: 목록 항목을 클릭해서 상세를 연다(SPA 등)
                                    try
                                    {
                                        // The click path opens the i-th list item in place, which
                                        // leaves the list page, so the browser is sent back to
                                        // resumeUrl and the page is restored after every attempt.
                                        var spTry = await TryClickAndExtractDetailAsync(i, token);
                                        if (spTry != null && !DetailRowLooksEmpty(spTry))
                                        {
                                            RowDataHelper.MergeDetailIntoListRow(pageRows[i], spTry);
                                            detailMergedThisPage++;
                                            consecutiveDetailFailures = 0;
                                            RowDataHelper.StripNonStorageKeys(pageRows[i]);
                                        }
                                        else
                                        {
                                            detailFailedThisPage++;
                                            _detailFailureTotal++;
                                            consecutiveDetailFailures++;
                                        }
                                    }
                                    catch (OperationCanceledException)
                                    {
                                        throw;
                                    }
                                    catch (Exception)
                                    {
                                        detailFailedThisPage++;
                                        _detailFailureTotal++;
                                        consecutiveDetailFailures++;
                                    }

                                    if (!string.IsNullOrEmpty(resumeUrl) && Browser.CoreWebView2 != null)
                                    {
                                        Browser.CoreWebView2.Navigate(resumeUrl);
                                        await EnsureItemsAvailableAsync(12000, token);
                                        await RestoreListPageAfterDetailAsync(page, token);
                                    }

                                    await PaceDelayAsync(token);
                                }

                                // Checked after each item; any success resets the counter, so 9
                                // failures followed by a success start again from 0.
                                if (!detailCircuitBroken && consecutiveDetailFailures >= maxConsecutiveDetailFailures)
                                {
                                    detailCircuitBroken = true;
                                    CrawlDetailText.Text =
                                        $"상세 페이지 열기가 연속 {maxConsecutiveDetailFailures}회 실패해 상세 수집을 멈추고 목록만 이어서 수집해요.";
                                }

                                // The row is committed even when its detail failed, with its href
                                // for duplicate tracking, and results are refreshed after every
                                // item so partial data is visible while the crawl runs.
                                TryCommitCrawlRow(pageRows[i], href);
                                ApplyPartialCrawlResults();
                                CrawlDetailText.Text = $"누적 {_crawlAccumulatedRows.Count}행 (페이지 {page}, 목록 {i + 1}/{pageRows.Count})";
                            }
                        }
                        finally
                        {
                            // The detail-phase flag is cleared even when cancellation or an error
                            // leaves the loop.
                            _crawlInDetailPhase = false;
                        }
                        // The href path leaves the browser on the last detail page, so the list
                        // page is reloaded and restored before pages are turned.
                        if (!string.IsNullOrEmpty(resumeUrl) && Browser.CoreWebView2 != null)
                        {
                            Browser.CoreWebView2.Navigate(resumeUrl);
                            await EnsureItemsAvailableAsync(12000, token);
                            await RestoreListPageAfterDetailAsync(page, token);
                        }

                        // Only one note is added, checked in order: circuit broken, then no merges
                        // and no failures while some rows were not skipped, which happens when
                        // rows have no href and no link selector so neither branch ran, then a
                        // count of failed details.
                        var suffix = $"누적 {_crawlAccumulatedRows.Count}행 (페이지 {page})";
                        if (detailCircuitBroken)
                            suffix += " — 상세 수집은 연속 실패로 중단됐어요 (목록만 수집 중).";
                        else if (detailMergedThisPage == 0 && detailFailedThisPage == 0
                                 && detailSkippedThisPage < pageRows.Count)
                        {
                            suffix += " — 상세: 이 페이지에서 유효한 링크(href)를 못 찾았어요. " +
                                      "4단계 «상세 링크» 셀렉터를 확인하세요.";
                        }
                        else if (detailFailedThisPage > 0)
                            suffix += $" — 상세 {detailFailedThisPage}건은 열지 못해 목록 값만 채웠어요.";
                        CrawlDetailText.Text = suffix;
                    }
                    else
                    {
                        // The list-only path commits each row with no href, so duplicates are
                        // judged without an href key.
                        foreach (var row in pageRows)
                        {
                            await WaitWhilePausedAsync(token);
                            token.ThrowIfCancellationRequested();
                            TryCommitCrawlRow(row, null);
                        }
                        ApplyPartialCrawlResults();
                        CrawlDetailText.Text = $"누적 {_crawlAccumulatedRows.Count}행 (페이지 {page})";
                    }

                    // 다음 페이지 이동
                    if (page < maxPages)
                    {
                        await WaitWhilePausedAsync(token);

                        if (!await AdvancePageAsync(page, token))
                        {
                            paginationAdvanceFailed = true;
                            break;
                        }

                        await PaceDelayAsync(token);
                    }
                }

                // The completion text mentions detail failures only when the run-wide total is
                // above zero.
                if (!paginationAdvanceFailed)
                {
                    CrawlProgressBar.Value = 100;
                    CrawlStatusText.Text = $"수집 완료 — 총 {_crawlAccumulatedRows.Count}행";
                    CrawlDetailText.Text = _detailFailureTotal > 0
                        ? $"[결과 사용하기]를 누르면 메인 화면으로 넘어갑니다. 상세 페이지 {_detailFailureTotal}건은 열지 못해 목록 값만 채웠어요."
                        : "[결과 사용하기]를 누르면 메인 화면으로 넘어갑니다.";
                }
                else
                {
                    // Progress is held at 99 or below so a run stopped by a failed page turn never
                    // looks complete.
                    CrawlProgressBar.Value = Math.Min(99, CrawlProgressBar.Value);
                    CrawlStatusText.Text = $"수집 중단 — {_crawlAccumulatedRows.Count}행 (다음 페이지 실패)";
                }

                ApplyPartialCrawlResults();
            }
            catch (OperationCanceledException)
            {
                // The process-failure flag separates a cancel caused by a browser engine failure
                // from a user stop; both keep the rows gathered so far.
                if (_crawlAbortedByProcessFailure)
                {
                    CrawlStatusText.Text = "브라우저 엔진 오류로 수집을 멈췄어요";
                    CrawlDetailText.Text =
                        "브라우저 엔진이 다시 시작됐어요. 페이지를 새로고침한 뒤 이어서 진행해 주세요. " +
                        $"지금까지 모은 {_crawlAccumulatedRows.Count:N0}행은 「결과 사용하기」로 가져갈 수 있어요.";
                }
                else
                {
                    CrawlStatusText.Text = "수집 중지됨 — 지금까지 모은 행만 사용할 수 있어요";
                    CrawlDetailText.Text =
                        $"중지 시점 기준 {_crawlAccumulatedRows.Count}행이 있습니다. 「결과 사용하기」로 가져가거나 다시 「수집 시작」으로 처음부터 돌릴 수 있어요.";
                }

                ApplyPartialCrawlResults();
            }
            catch (Exception ex)
            {
                // Any other error is shown in a message box, and the rows already collected remain
                // available.
                MessageBox.Show(this, FriendlyExceptionMessage.Describe("수집", ex),
                    "수동 모드", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Runs on every exit: _crawlLoopActive is cleared here, so the next start press is
                // not ignored, and the token source is disposed and set to null so a later stop
                // press does nothing.
                ApplyPartialCrawlResults();
                await SetPickerCrawlingAsync(false);
                await ApplyPickerModeForStepAsync();
                _crawlLoopActive = false;
                _crawlIsPaused = false;
                _crawlCts?.Dispose();
                _crawlCts = null;
                StartCrawlBtn.Content = "▶ 수집 시작";
                StartCrawlBtn.IsEnabled = true;
                PauseCrawlBtn.Content = "⏸ 일시정지";
                PauseCrawlBtn.IsEnabled = false;
                StopCrawlBtn.IsEnabled = false;
            }
        }

        /// <summary>
        /// Stop only cancels the token; the loop ends at its next cancellation check or delay,
        /// including the login waits.
        /// </summary>
        private void OnStopCrawl(object sender, RoutedEventArgs e)
        {
            _crawlCts?.Cancel();
        }

        private void OnPageDelayInputChanged(object sender, TextChangedEventArgs e)
        {
            // The ready flag blocks re-entry while the box text is rewritten below, and blocks
            // handling before the page-delay controls are set up.
            if (!_pageDelayUiReady)
                return;
            if (!CrawlPaceSettings.TryParseSeconds(PageDelayInput.Text, out var seconds))
                return;

            _crawlPace?.SetSeconds(seconds);
            // The value shown comes from the pace settings after SetSeconds; with no pace object
            // it is only clamped to 0 through 30 for the hint, so "45" gives 30.
            var normalized = _crawlPace?.PageDelaySeconds ?? Math.Clamp(seconds, 0, 30);
            UpdatePageDelayHintText(normalized);

            // 입력칸을 정규화된 값으로 맞춘다
            if (_crawlPace != null
                && !string.Equals(
                    PageDelayInput.Text.Trim(),
                    normalized.ToString("0.##", CultureInfo.InvariantCulture),
                    StringComparison.Ordinal))
            {
                _pageDelayUiReady = false;
                PageDelayInput.Text = normalized.ToString("0.##", CultureInfo.InvariantCulture);
                _pageDelayUiReady = true;
            }
        }

        private void UpdatePageDelayHintText(double seconds)
        {
            // Zero or less shows the no-wait hint; otherwise the delay is shown with one decimal.
            PageDelayHintText.Text = seconds <= 0
                ? "대기 없이 바로 넘어가요. 차단·오류가 나면 1초 이상으로 늘려 보세요."
                : $"페이지를 넘기거나 상세를 열 때마다 약 {seconds:0.#}초 쉬어요.";
        }

        /// <summary>
        /// Without pace settings every pause is a fixed one second that still honours cancellation.
        /// </summary>
        private Task PaceDelayAsync(CancellationToken token)
        {
            // 페이스 설정이 없으면 1초 기본값
            if (_crawlPace == null)
                return Task.Delay(TimeSpan.FromSeconds(1), token);
            return _crawlPace.DelayBetweenPagesAsync(token);
        }

        /// <summary>
        /// Judges whether the browser has fallen onto a login screen: a login-like address wins,
        /// and only an empty list triggers the password-field probe.
        /// </summary>
        private async Task<bool> LooksLikeLoginInterruptAsync(int rowCount, CancellationToken token)
        {
            if (Browser.CoreWebView2 == null)
                return false;

            token.ThrowIfCancellationRequested();

            // 주소에 확실한 로그인 경로가 있으면 먼저 판단(상세·목록 공통)
            var src = Browser.CoreWebView2.Source ?? "";
            // Matches login, signin, sign-in or auth path segments followed by a slash, the end or
            // a query, a specific login host, or hosts starting with accounts. or login.; for
            // example /login?next=/ matches but /loginhelp does not.
            if (Regex.IsMatch(src,
                    @"(/login(/|$|\?)|/signin(/|$|\?)|/sign-in(/|$|\?)|/auth(/|$|\?)|nid\.naver\.com|^https?://(accounts|login)\.)",
                    RegexOptions.IgnoreCase))
                return true;

            // Rows were found, so a page with a non-login address is treated as normal.
            if (rowCount > 0)
                return false;

            // 목록이 비었고 비밀번호 입력칸이 보이면 로그인 화면으로 본다.
            try
            {
                // The probe runs on the top-level document, not the list frame, and looks for any
                // password-type or password-named input.
                var raw = await Browser.CoreWebView2.ExecuteScriptAsync(
                    "(() => !!document.querySelector('input[type=password],input[name*=password i],input[name*=passwd i]'))()");
                return ParseWebViewScriptBoolean(raw);
            }
            catch
            {
                // A failed probe counts as not a login screen, so the crawl continues.
                return false;
            }
        }

        /// <summary>수집을 목록의 1페이지에서 시작하도록 필요하면 그 주소로 이동한다.</summary>
        private async Task EnsureCrawlStartsOnFirstListPageAsync(CancellationToken token)
        {
            // Picks a starting URL in priority order: baseline URL from the pagination step, then
            // the URL pattern with page 1, then the list page URL; no-pagination mode stays where
            // it is.
            if (Browser.CoreWebView2 == null)
                return;

            if (string.Equals(_crawlPaginationMode, "none", StringComparison.Ordinal))
                return;

            string? targetUrl = null;

            // 2단계에서 기록한 기준 URL이 있으면 그것을 쓴다.
            if (!string.IsNullOrEmpty(_paginationBaselineUrl))
                targetUrl = _paginationBaselineUrl;
            // URL 패턴 방식이면 {page}에 1을 넣은 주소로 간다.
            else if (string.Equals(_crawlPaginationMode, "url", StringComparison.Ordinal)
                     && !string.IsNullOrEmpty(_urlPattern)
                     && _urlPattern.Contains("{page}", StringComparison.Ordinal))
            {
                // For example a pattern "?p={page}" becomes "?p=1" and is resolved against the
                // current address.
                var firstUrl = _urlPattern.Replace("{page}", "1", StringComparison.Ordinal);
                var baseUrl = Browser.CoreWebView2.Source ?? "";
                targetUrl = ResolvePaginationUrl(baseUrl, firstUrl);
                if (string.IsNullOrEmpty(targetUrl))
                {
                    // 해석에 실패하면 현재 주소 기준의 절대 주소로 만든다.
                    targetUrl = MakeAbsolute(firstUrl, baseUrl);
                }
            }

            if (string.IsNullOrEmpty(targetUrl))
                targetUrl = _listPageUrl;

            if (string.IsNullOrEmpty(targetUrl))
                return;

            // Both addresses are normalized and compared without case, so a difference only in a
            // fragment or a trailing slash does not cause a reload.
            var current = NormalizeUrlForCrawlCompare(Browser.CoreWebView2.Source);
            var wanted = NormalizeUrlForCrawlCompare(targetUrl);
            if (string.Equals(current, wanted, StringComparison.OrdinalIgnoreCase))
                return;

            Browser.CoreWebView2.Navigate(targetUrl);
            await EnsureItemsAvailableAsync(12000, token);
            await Task.Delay(300, token);
        }

        private static string NormalizeUrlForCrawlCompare(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return "";
            url = url.Trim();
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return url.TrimEnd('/');
            return (uri.GetLeftPart(UriPartial.Authority) + uri.PathAndQuery).TrimEnd('/');
        }

        /// <summary>
        /// 수집 방식에 맞는 한 가지 방법(버튼 클릭, 무한 스크롤, URL 패턴)으로 다음 페이지로 넘긴다.
        /// </summary>
        private async Task<bool> AdvancePageAsync(int currentPage, CancellationToken token)
        {
            if (Browser.CoreWebView2 == null)
                return false;

            switch (_crawlPaginationMode)
            {
                case "none":
                    return false;

                case "infinite":
                    if (string.IsNullOrEmpty(_itemSelector))
                        return false;
                    break;

                case "next":
                    return await TryAdvanceToNextPageAsync(currentPage, token);

                case "url":
                {
                    if (string.IsNullOrEmpty(_urlPattern))
                        return false;

                    // The page after the current one is substituted, for example current page 3
                    // gives {page} = 4.
                    var nextPage = currentPage + 1;
                    var nextUrl = _urlPattern.Replace("{page}", nextPage.ToString());
                    var baseUrlBeforeAdvance = Browser.CoreWebView2?.Source;
                    if (string.IsNullOrEmpty(baseUrlBeforeAdvance))
                        return false;

                    var resolved = ResolvePaginationUrl(baseUrlBeforeAdvance!, nextUrl);
                    if (string.IsNullOrEmpty(resolved))
                        resolved = MakeAbsolute(nextUrl, baseUrlBeforeAdvance!);
                    if (string.IsNullOrEmpty(resolved))
                        return false;

                    var fingerprintBefore = await GetListFingerprintAsync();
                    if (Browser.CoreWebView2 == null)
                        return false;

                    // When the next URL differs only in its fragment, the list frame's
                    // location.hash is set instead of navigating, which suits lists that change
                    // with the hash.
                    if (Uri.TryCreate(baseUrlBeforeAdvance, UriKind.Absolute, out var currentUri)
                        && Uri.TryCreate(resolved, UriKind.Absolute, out var nextUri)
                        && string.Equals(
                            currentUri.GetLeftPart(UriPartial.Path) + currentUri.Query,
                            nextUri.GetLeftPart(UriPartial.Path) + nextUri.Query,
                            StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(currentUri.Fragment, nextUri.Fragment, StringComparison.Ordinal))
                    {
                        var hashJson = JsonSerializer.Serialize(nextUri.Fragment);
                        await ExecuteOnListFrameAsync("location.hash = " + hashJson + "; true");
                    }
                    else
                    {
                        // The navigation waiter is created before Navigate so its completion
                        // cannot be missed; after 15 seconds the wait gives up without failing,
                        // and the fingerprint check decides.
                        using (var navWait = WaitForTopFrameNavigation())
                        {
                            Browser.CoreWebView2.Navigate(resolved);
                            // 탐색 완료를 최대 15초까지 기다린다
                            await Task.WhenAny(navWait.Completion, Task.Delay(15000, token));
                        }
                    }
                    await EnsureItemsAvailableAsync(12000, token);
                    // Waits up to 9 seconds for the list to differ from the fingerprint taken
                    // before the move.
                    await WaitForListChangeAsync(baseUrlBeforeAdvance, fingerprintBefore, token, 9000);

                    var fingerprintAfter = await GetListFingerprintAsync();
                    // A changed fingerprint counts as success even if the address did not change
                    // as expected.
                    if (!string.Equals(fingerprintBefore, fingerprintAfter, StringComparison.Ordinal))
                        return true;

                    // URL만 바꾸면 다음 페이지 목록이 아직 없을 수 있음 — 실제 넘기기 버튼으로 다시 시도
                    if (!string.IsNullOrEmpty(_nextSelector))
                        return await TryAdvanceToNextPageAsync(currentPage, token);

                    CrawlDetailText.Text = "URL로는 다음 페이지가 열리지 않았어요. 2단계에서 페이지 번호 버튼을 가르쳐 주세요.";
                    return false;
                }

                default:
                    return false;
            }

            var listSelJson = JsonSerializer.Serialize(_itemSelector);
            // Counts list items with the picker's own query when the picker script is present,
            // otherwise with querySelectorAll; any script error counts as 0.
            var countScript = $"(function(){{ try {{ return window.__ECPicker ? window.__ECPicker.queryCount({listSelJson}) : document.querySelectorAll({listSelJson}).length; }} catch(e){{ return 0; }} }})()";

            var beforeCountRaw = await ExecuteOnListFrameAsync(countScript);
            // Quotes around the script result are trimmed before parsing, and a failed parse
            // leaves the count at 0.
            int.TryParse(beforeCountRaw?.Trim().Trim('"'), out var beforeCount);

            var pageJson = JsonSerializer.Serialize(new { sel = _itemSelector });
            var triggerScript =
                $"window.__ECPicker && JSON.stringify(window.__ECPicker.infiniteScrollOnce({pageJson}))";

            var fpBefore = await GetListFingerprintAsync();
            var afterCount = beforeCount;
            // Up to four rounds, each polling every 300 ms for a longer window: 1200, 1800, 2400
            // and 3000 ms, 8.4 seconds of polling in all.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                token.ThrowIfCancellationRequested();

                string? triggerRaw = null;
                try
                {
                    triggerRaw = await ExecuteOnListFrameAsync(triggerScript);
                }
                catch
                {
                    // 트리거 실패 — 대기·클릭 경로만 이어감
                }

                // 1) 항목 수가 늘어날 때까지 잠깐씩 기다린다.
                var waitMs = 1200 + 600 * attempt;
                // Elapsed time is counted in 300 ms steps, so a 1200 ms window means four count
                // checks.
                var elapsed = 0;
                while (elapsed < waitMs)
                {
                    await Task.Delay(300, token);
                    elapsed += 300;
                    var c = await ExecuteOnListFrameAsync(countScript);
                    int.TryParse(c?.Trim().Trim('"'), out afterCount);

                    if (afterCount > beforeCount)
                        break;
                }

                if (afterCount > beforeCount)
                    break;

                // 2) 늘지 않았으면 '더보기' 버튼 좌표를 실제 클릭으로 눌러 본다.
                try
                {
                    // The result is double-encoded: the script returns a JSON string, which the
                    // WebView wraps as JSON again, so it is deserialized to a string and then
                    // parsed; a result that is not a string throws and is ignored.
                    var triggerRet = string.IsNullOrWhiteSpace(triggerRaw)
                        ? null
                        : JsonSerializer.Deserialize<string>(triggerRaw);
                    if (!string.IsNullOrWhiteSpace(triggerRet))
                    {
                        using var doc = JsonDocument.Parse(triggerRet);
                        var root = doc.RootElement;
                        if (root.TryGetProperty("moreCenter", out var mc) && mc.ValueKind == JsonValueKind.Object &&
                            mc.TryGetProperty("x", out var mx) && mc.TryGetProperty("y", out var my))
                            await DispatchDevToolsClickAtAsync(mx.GetDouble(), my.GetDouble(), token);
                    }
                }
                catch
                {
                    // 결과 해석 실패는 무시
                }

                triggerRaw = null;
            }

            // Item count growth is the main success signal for infinite scrolling.
            if (afterCount > beforeCount)
                return true;

            // With no count growth, a changed non-empty fingerprint still counts as a new page; an
            // empty fingerprint after the attempts counts as failure.
            var fpAfter = await GetListFingerprintAsync();
            return !string.IsNullOrEmpty(fpAfter) && !string.Equals(fpBefore, fpAfter, StringComparison.Ordinal);
        }
    }
}
