/*
 * Sets up pagination for the manual-browser wizard, whose step 2 chooses between a «next» button,
 * infinite scroll, a URL pattern with a {page} placeholder, or no paging. The window shares state
 * across these methods: _paginationMode, _nextSelector and _nextStrategy, _urlPattern,
 * _paginationBaselineUrl, _listPageUrl and _currentStep. URL patterns are either read from one
 * address or built by comparing a remembered first-page address with the current one. A next or
 * load-more control can also be found by running the injected __ECPicker script in the list frame.
 * OnNext saves the pattern text into _urlPattern when it leaves step 2, and
 * ResolveCrawlPaginationMode reduces all of this state to one mode string.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using VallaTec.Core;
using VallaTec.App.Services;

namespace VallaTec.App.Views
{
    public partial class ManualBrowserWindow : Window
    {
        /// <summary>선택기·CDP가 iframe URL을 알려 준 경우 — 안내를 띄우고 그 주소를 주소 입력칸에 채워 둔다.</summary>
        private void HandleIframePickDetected(string iframeUrl, string pickMode)
        {
            // Maps the picker mode to the wizard step the user must repeat: item is step 1, next
            // and pagination-url are step 2, columns is step 3, and both detail modes are step 4.
            // Any other mode gets a generic label.
            string stepLabel = pickMode switch
            {
                "item" => "1단계",
                "columns" => "3단계",
                "next" or "pagination-url" => "2단계",
                "detail-link" or "detail-columns" => "4단계",
                _ => "해당 단계",
            };

            // The status text is shown before any branch, so every path below ends with a visible
            // message.
            ManualAiStatusText.Visibility = Visibility.Visible;

            // A blank or about:blank address means the frame's real URL is unknown, so nothing can
            // be filled in and the user is told to look up the src themselves.
            if (string.IsNullOrWhiteSpace(iframeUrl) || iframeUrl.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
            {
                ManualAiStatusText.Text =
                    "선택한 영역이 iframe 안에 있어요. 이 화면에서는 항목을 잡을 수 없습니다.\n\n" +
                    "iframe의 src 주소를 확인한 뒤, 그 주소를 메인 창에서 열고 1단계부터 다시 진행해 주세요.\n\n" +
                    "네이버 지도는 검색 결과 iframe 대신 pcmap.place.naver.com 주소를 직접 여는 것이 더 잘 됩니다.";
                // The "__blank__" sentinel records that the blank-address warning was already
                // given. Both paths return without touching UrlBox; only the status text changes.
                if (string.Equals(_lastIframePickWarnUrl, "__blank__", StringComparison.Ordinal))
                    return;
                _lastIframePickWarnUrl = "__blank__";
                return;
            }

            // Naver place or list addresses get a variant of the message that also recommends
            // infinite-scroll mode.
            if (iframeUrl.Contains("pcmap.place.naver.com", StringComparison.OrdinalIgnoreCase)
                || iframeUrl.Contains("place/list", StringComparison.OrdinalIgnoreCase))
            {
                ManualAiStatusText.Text =
                    $"플레이스 목록이 iframe 안에 있어요. 아래 주소를 메인 창에서 연 뒤 {stepLabel}부터 다시 진행해 주세요.\n\n" +
                    $"{iframeUrl}\n\n" +
                    "(무한 스크롤 모드 + «더보기»가 잘 맞아요.)";
            }
            else
            {
                ManualAiStatusText.Text =
                    $"선택한 영역이 iframe 안에 있어요. 아래 주소를 메인 창에서 연 뒤 {stepLabel}부터 다시 진행해 주세요.\n\n{iframeUrl}";
            }

            // A repeat pick inside the same iframe (compared case-insensitively) stops here.
            // UrlBox is not overwritten again, and the status text shows the fresh message without
            // the fill-in note.
            if (string.Equals(iframeUrl, _lastIframePickWarnUrl, StringComparison.OrdinalIgnoreCase))
                return;

            _lastIframePickWarnUrl = iframeUrl;
            // The address is only placed in the box; navigation waits until the user presses
            // Enter.
            UrlBox.Text = iframeUrl;
            ManualAiStatusText.Text += "\n\n주소 입력칸에 iframe 주소를 채워 두었어요. Enter를 누르면 이 주소로 이동하고 1단계부터 다시 진행할 수 있습니다.";
        }

        /// <summary>
        /// Clears every item, column, next-button and detail selection, then loads the iframe's
        /// address as the new list page and goes back to step 1. Does nothing when the WebView is
        /// not ready or the URL is blank.
        /// </summary>
        private async Task NavigateToIframeAndRestartAsync(string url)
        {
            if (Browser.CoreWebView2 == null || string.IsNullOrWhiteSpace(url)) return;
            _itemPickVersion++;
            SuggestedColumnsPanel.Visibility = Visibility.Collapsed;
            _itemSelector = null;
            _itemCount = 0;
            ItemCountText.Text = "0 개";
            ItemSelText.Text = string.Empty;
            ColumnRows.Clear();
            DetailColumnRows.Clear();
            _nextSelector = null;
            _detailLinkSelector = null;
            _isInDetailPage = false;
            // The new address becomes the list page, so OnPrev's back-to-list navigation returns
            // here and not to the old outer page.
            _listPageUrl = url;
            // Clearing the last warned URL lets an iframe pick on the new page warn again.
            _lastIframePickWarnUrl = null;
            _currentStep = 1;

            // Picker state in every frame is reset before Navigate, so highlights from the old
            // page do not remain while the new one loads.
            await ExecutePickerOnAllFramesAsync("window.__ECPicker && window.__ECPicker.reset()");
            Browser.CoreWebView2.Navigate(url);
            UpdateStepUi();
        }

        private void ClearUrlPaginationPattern()
        {
            // Clears both the saved pattern and the text box; without the box being cleared,
            // ResolveCrawlPaginationMode would still find a pattern through its fallback to the
            // box.
            _urlPattern = null;
            if (UrlPatternText != null)
                UrlPatternText.Text = string.Empty;
        }

        /// <summary>수집 워커에 넘길 페이징 종류 — 버튼을 알아냈으면 URL 패턴보다 우선.</summary>
        private string ResolveCrawlPaginationMode()
        {
            // Order of priority: an explicit none or infinite choice wins, then any known next
            // selector, then URL mode when a pattern exists. For example, mode "url" with
            // _nextSelector set returns "next".
            if (string.Equals(_paginationMode, "none", StringComparison.Ordinal))
                return "none";
            if (string.Equals(_paginationMode, "infinite", StringComparison.Ordinal))
                return "infinite";
            if (!string.IsNullOrEmpty(_nextSelector))
                return "next";
            if (string.Equals(_paginationMode, "url", StringComparison.Ordinal))
            {
                // The pattern saved by OnNext is preferred; the live text box is the fallback when
                // leaving step 2 has not stored one yet.
                var pat = _urlPattern ?? UrlPatternText?.Text;
                if (!string.IsNullOrWhiteSpace(pat))
                    return "url";
            }
            // Any case not matched above returns the stored mode unchanged.
            return _paginationMode;
        }

        /// <summary>
        /// 네이버 플레이스·지도 URL이면 무한 스크롤을 기본 추천한다 (잘못 고른 «다음» 클릭을 막음).
        /// </summary>
        private void TrySuggestSitePaginationMode(string? pageUrl)
        {
            // Returns when there is no URL or the radio button is not created yet.
            if (string.IsNullOrWhiteSpace(pageUrl) || PageInfinite == null)
                return;

            // Relative or malformed addresses are ignored.
            if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out var uri))
                return;

            var host = uri.Host;
            var path = uri.AbsolutePath;
            bool isPlaceLike =
                host.Contains("place.naver.com", StringComparison.OrdinalIgnoreCase)
                || host.Contains("map.naver.com", StringComparison.OrdinalIgnoreCase)
                || path.Contains("/place/", StringComparison.OrdinalIgnoreCase);

            if (!isPlaceLike)
                return;

            // The radio is checked before SyncPaginationUi because that method reads the mode back
            // from the radios; otherwise it could reset _paginationMode to the old choice.
            PageInfinite.IsChecked = true;
            _paginationMode = "infinite";
            SyncPaginationUi();
            SetPaginationStatus(
                "네이버 플레이스·지도는 보통 «더보기» 또는 스크롤로 목록이 늘어나요. «무한 스크롤» 모드를 켰어요.",
                true);
            NextBtn.IsEnabled = CanGoNext();
        }

        /// <summary>2페이지 패턴 단계에서 반응형/모바일 「다음」 컨테이너를 다시 찾음 (판매처 풀·지도 목록).</summary>
        private async Task TryAutoDetectPaginationAsync()
        {
            // Only runs at step 2, when no button is known yet, and when the user has not already
            // chosen infinite scroll or no paging.
            if (Browser.CoreWebView2 == null || _currentStep != 2)
                return;
            if (!string.IsNullOrEmpty(_nextSelector))
                return;
            if (string.Equals(_paginationMode, "infinite", StringComparison.Ordinal)
                || string.Equals(_paginationMode, "none", StringComparison.Ordinal))
                return;

            try
            {
                // The script returns JSON.stringify of the detection result, and the script-result
                // string is JSON-encoded again. So the text is first decoded into a string and
                // then parsed as an object. The JS try/catch returns null when the picker is
                // missing or throws.
                var json = await ExecuteOnListFrameAsync(
                    "(function(){ try { return window.__ECPicker ? JSON.stringify(window.__ECPicker.autoDetectPagination()) : null; } catch(e) { return null; } })()")
                    .ConfigureAwait(true);
                // Literal null or undefined results mean nothing was detected, and the current
                // state is kept.
                if (string.IsNullOrWhiteSpace(json) || json.Trim() == "null" || json.Trim() == "undefined")
                    return;

                var inner = JsonSerializer.Deserialize<string?>(json);
                if (string.IsNullOrWhiteSpace(inner))
                    return;

                using var doc = JsonDocument.Parse(inner);
                var root = doc.RootElement;
                // A selector string is required; without one, nothing changes.
                string? selector = root.TryGetProperty("selector", out var selEl) && selEl.ValueKind == JsonValueKind.String
                    ? selEl.GetString()
                    : null;
                if (string.IsNullOrEmpty(selector))
                    return;

                // A missing or non-string strategy falls back to "smart".
                var strategy = root.TryGetProperty("strategy", out var stEl) && stEl.ValueKind == JsonValueKind.String
                    ? stEl.GetString() ?? "smart"
                    : "smart";
                // Here kind only changes the learned message; both branches below set the same
                // radio and mode.
                var kind = root.TryGetProperty("kind", out var kEl) && kEl.ValueKind == JsonValueKind.String
                    ? kEl.GetString()
                    : null;

                // The field and control updates are run through the window's Dispatcher.
                await Dispatcher.InvokeAsync(() =>
                {
                    _nextSelector = selector;
                    _nextStrategy = strategy;

                    if (string.Equals(kind, "loadmore", StringComparison.OrdinalIgnoreCase))
                    {
                        PageNext.IsChecked = true;
                        _paginationMode = "next";
                    }
                    else
                    {
                        PageNext.IsChecked = true;
                        _paginationMode = "next";
                    }

                    // SyncPaginationUi reads the checked PageNext radio, keeps the mode as "next"
                    // and shows the next-action panel.
                    SyncPaginationUi();
                    // Because _nextSelector is now set, RefreshNextTeachUi shows the learned
                    // banner with this message.
                    RefreshNextTeachUi(learnedMessage: string.Equals(kind, "loadmore", StringComparison.OrdinalIgnoreCase)
                        ? "«더보기» 버튼을 자동으로 찾았어요. 수집할 때마다 눌러 목록을 늘립니다."
                        : "페이지 번호 묶음을 자동으로 찾았어요. 2·3페이지로 넘기며 수집할 수 있어요.");
                    SetPaginationStatus(
                        "✓ 페이지 넘기기를 자동으로 잡았어요. 바로 다음 단계로 가도 됩니다.",
                        true);
                    NextBtn.IsEnabled = CanGoNext();
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>수집 시작 직전 — «더보기»가 아직 없으면 렌더 후 한 번 더 스캔 (네이버 판매처 등).</summary>
        private async Task TryAutoDetectPaginationForCrawlAsync(CancellationToken token)
        {
            // The crawl-time variant checks _crawlPaginationMode instead of _paginationMode, has
            // no step check and only writes fields, with no UI changes.
            if (Browser.CoreWebView2 == null)
                return;
            if (!string.IsNullOrEmpty(_nextSelector))
                return;
            if (string.Equals(_crawlPaginationMode, "infinite", StringComparison.Ordinal)
                || string.Equals(_crawlPaginationMode, "none", StringComparison.Ordinal))
                return;

            // The token is checked only once, before the try block, so a cancellation here reaches
            // the caller and cancellation later on is not observed.
            token.ThrowIfCancellationRequested();
            try
            {
                var json = await ExecuteOnListFrameAsync(
                    "(function(){ try { return window.__ECPicker ? JSON.stringify(window.__ECPicker.autoDetectPagination()) : null; } catch(e) { return null; } })()")
                    .ConfigureAwait(true);
                // Decodes in the same two passes as TryAutoDetectPaginationAsync: first a JSON
                // string, then the object inside it.
                if (string.IsNullOrWhiteSpace(json) || json.Trim() == "null" || json.Trim() == "undefined")
                    return;

                var inner = JsonSerializer.Deserialize<string?>(json);
                if (string.IsNullOrWhiteSpace(inner))
                    return;

                using var doc = JsonDocument.Parse(inner);
                var root = doc.RootElement;
                var selector = root.TryGetProperty("selector", out var selEl) && selEl.ValueKind == JsonValueKind.String
                    ? selEl.GetString()
                    : null;
                if (string.IsNullOrEmpty(selector))
                    return;

                var strategy = root.TryGetProperty("strategy", out var stEl) && stEl.ValueKind == JsonValueKind.String
                    ? stEl.GetString() ?? "smart"
                    : "smart";

                _nextSelector = selector;
                _nextStrategy = strategy;
                // Setting this makes the crawl click the detected control instead of using its
                // earlier mode.
                _crawlPaginationMode = "next";
            }
            catch (Exception)
            {
            }
        }

        private static string? GetQueryParam(string? queryString, string key) =>
            ManualStartUrlRewrite.GetQueryParam(queryString, key);

        /// <summary>URL에 페이지 번호가 있으면 <c>{page}</c> 자리 표시자로 바꿔 제안한다.</summary>
        private static string? TryDetectUrlPattern(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            string[] keys = { "page", "pageno", "pn", "pageIndex", "cur_page", "pagenum" };

            foreach (var key in keys)
            {
                // Group 1 is the separator, group 2 is "key=" and group 3 is the digits. The key
                // must sit right after ? or & and right before =, so "page" does not match
                // "pageno=" or "mypage=". The match ignores case.
                var rx = new System.Text.RegularExpressions.Regex(
                    @"([?&])(" + System.Text.RegularExpressions.Regex.Escape(key) + @"=)(\d+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var m = rx.Match(url);
                if (m.Success)
                    return url.Substring(0, m.Index) + m.Groups[1].Value + m.Groups[2].Value + "{page}" + url.Substring(m.Index + m.Length);
            }

            // The second pass covers hash-routed lists whose number sits after # or &, for example
            // #page=3.
            foreach (var key in keys)
            {
                var rx = new System.Text.RegularExpressions.Regex(
                    @"([#&])(" + System.Text.RegularExpressions.Regex.Escape(key) + @"=)(\d+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var m = rx.Match(url);
                if (m.Success)
                    return url.Substring(0, m.Index) + m.Groups[1].Value + m.Groups[2].Value + "{page}" + url.Substring(m.Index + m.Length);
            }

            // The path form is matched ignoring case but always rebuilt in lower case, so /Page/4
            // becomes /page/{page}.
            var pathRx = System.Text.RegularExpressions.Regex.Match(url, @"(/page/)(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (pathRx.Success)
                return url.Substring(0, pathRx.Index) + "/page/{page}" + url.Substring(pathRx.Index + pathRx.Length);

            return null;
        }

        private static string ShortUrlForHint(string? url, int max = 72)
        {
            // Strips the http or https scheme and cuts the text to max characters followed by an
            // ellipsis; an empty URL gives a placeholder.
            if (string.IsNullOrEmpty(url)) return "(없음)";
            var t = url.Replace("https://", "", StringComparison.OrdinalIgnoreCase)
                       .Replace("http://", "", StringComparison.OrdinalIgnoreCase);
            return t.Length <= max ? t : t.Substring(0, max) + "…";
        }

        /// <summary>
        /// 첫 페이지 주소와 현재 주소를 비교해 <c>{page}</c> 패턴을 만든다 (숫자는 바꿔 넣는 게 아님).
        /// </summary>
        private static string? TryDeriveUrlPatternByComparingPages(string? baseline, string? current)
        {
            // A null baseline is treated as empty. Identical addresses (trimmed, ignoring case)
            // return null because no page change can be seen.
            if (string.IsNullOrWhiteSpace(current)) return null;
            if (baseline == null) baseline = "";
            var b = baseline.Trim();
            var c = current.Trim();
            if (string.Equals(b, c, StringComparison.OrdinalIgnoreCase)) return null;

            // Unlike TryDetectUrlPattern, the bare key "p" is also tried, because a number that
            // changed between two pages is stronger evidence than the key name alone.
            string[] keys = { "page", "pageno", "pn", "pageIndex", "cur_page", "pagenum", "p" };
            foreach (var key in keys)
            {
                var rx = new System.Text.RegularExpressions.Regex(
                    @"([?&])(" + System.Text.RegularExpressions.Regex.Escape(key) + @"=)(\d+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var mc = rx.Match(current);
                if (!mc.Success) continue;
                var mb = rx.Match(baseline);
                // The key is skipped only when the baseline has it with the same number. A
                // baseline with no such key is accepted, for example ?q=a against ?q=a&p=2, which
                // gives ?q=a&p={page}.
                if (mb.Success && string.Equals(mb.Groups[3].Value, mc.Groups[3].Value, StringComparison.Ordinal))
                    continue;
                // The count of 1 replaces only the first occurrence in the current URL.
                return rx.Replace(current, m => m.Groups[1].Value + m.Groups[2].Value + "{page}", 1);
            }

            foreach (var key in keys)
            {
                var rx = new System.Text.RegularExpressions.Regex(
                    @"([#&])(" + System.Text.RegularExpressions.Regex.Escape(key) + @"=)(\d+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var mc = rx.Match(current);
                if (!mc.Success) continue;
                var mb = rx.Match(baseline);
                if (mb.Success && string.Equals(mb.Groups[3].Value, mc.Groups[3].Value, StringComparison.Ordinal))
                    continue;
                return rx.Replace(current, m => m.Groups[1].Value + m.Groups[2].Value + "{page}", 1);
            }

            // Path comparison needs two absolute URLs on the same host. An empty or relative
            // baseline throws UriFormatException, which ends in null.
            try
            {
                var uriB = new Uri(baseline);
                var uriC = new Uri(current);
                if (!uriB.Host.Equals(uriC.Host, StringComparison.OrdinalIgnoreCase))
                    return null;

                var segB = uriB.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
                var segC = uriC.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
                // Segments are compared position by position, so both paths must have the same
                // number of segments. The first position where both are integers and differ is
                // replaced.
                if (segB.Length == segC.Length && segB.Length > 0)
                {
                    for (var i = 0; i < segB.Length; i++)
                    {
                        if (!int.TryParse(segB[i], out var nb) || !int.TryParse(segC[i], out var nc) || nb == nc)
                            continue;
                        var path = uriC.AbsolutePath;
                        var oldSeg = segC[i];
                        var marker = "/" + oldSeg;
                        var idx = -1;
                        // Searching segment by segment places idx on the i-th segment and not on
                        // an earlier one with the same text. In /cat/5/2 against /cat/5/1, idx
                        // ends at 6, and the new path is /cat/5/{page}.
                        for (var k = 0; k <= i; k++)
                            idx = path.IndexOf("/" + segC[k], idx + 1, StringComparison.Ordinal);
                        if (idx < 0) continue;
                        // idx + 1 keeps the leading slash; the part after the old number is kept
                        // as it was.
                        var newPath = path.Substring(0, idx + 1) + "{page}" + path.Substring(idx + marker.Length);
                        // GetLeftPart(Authority) restores the scheme, host and port, and the
                        // original query and fragment are added back.
                        return uriC.GetLeftPart(UriPartial.Authority) + newPath + uriC.Query + uriC.Fragment;
                    }
                }
            }
            catch (UriFormatException)
            {
            }

            return null;
        }

        /// <summary>첫 페이지·현재 비교. 기존 규칙에 없어도 첫 주소에서 같은 자리 숫자를 {page}로.</summary>
        private void TryAutoFillPaginationPatternFromNavigation()
        {
            // Compares the current browser address with the saved first page, or with the list
            // page if none was saved.
            if (Browser.CoreWebView2 == null) return;
            var cur = Browser.CoreWebView2.Source;
            var baseline = _paginationBaselineUrl ?? _listPageUrl;
            if (string.IsNullOrWhiteSpace(baseline)) return;

            string? derived = TryDeriveUrlPatternByComparingPages(baseline, cur);
            if (string.IsNullOrEmpty(derived) || !derived.Contains("{page}", StringComparison.Ordinal))
                return;

            // A pattern the user typed that differs from the derived one is never overwritten; an
            // empty box or an equal pattern is refilled.
            if (!string.IsNullOrEmpty(UrlPatternText.Text)
                && !string.Equals(UrlPatternText.Text.Trim(), derived, StringComparison.Ordinal))
                return;

            // Only the text box is set here; _urlPattern is stored when OnNext leaves step 2.
            UrlPatternText.Text = derived;
            SetPaginationStatus("✓ 잘 잡았어요. 맨 아래 「다음 단계」를 누르세요", true);
            NextBtn.IsEnabled = CanGoNext();
        }

        private void OnSavePaginationBaseline(object sender, RoutedEventArgs e)
        {
            if (Browser.CoreWebView2 == null) return;
            // This address takes precedence over _listPageUrl as the first page in later
            // comparisons.
            _paginationBaselineUrl = Browser.CoreWebView2.Source;
            SetPaginationStatus("✓ 지금 화면을 1페이지로 기억했어요", true);
            if (UrlStepHint != null)
                UrlStepHint.Text = "왼쪽 화면에서 ② 또는 «다음» 버튼을 한 번 눌러 주세요. 화면은 그대로 두고 주소만 기억해요.";
        }

        /// <summary>
        /// The button version of the comparison. Unlike the auto-fill, on success it overwrites the
        /// text box and switches the wizard into URL mode; on failure it explains the likely
        /// causes.
        /// </summary>
        private void OnAutoDerivePaginationUrl(object sender, RoutedEventArgs e)
        {
            if (Browser.CoreWebView2 == null) return;
            var cur = Browser.CoreWebView2.Source;
            var derived = TryDeriveUrlPatternByComparingPages(_paginationBaselineUrl ?? _listPageUrl, cur);
            if (string.IsNullOrEmpty(derived))
            {
                MessageBox.Show(
                    this,
                    "첫 페이지와 지금 페이지를 비교했는데, 바뀐 페이지 번호를 찾지 못했어요.\n\n" +
                    "• 왼쪽 브라우저에서 실제로 2페이지(또는 다음 장 목록)까지 넘어갔는지 확인해 주세요.\n" +
                    "• 첫 목록이 아니라면 [첫 페이지로 기억하기]를 다시 눌러 주세요.",
                    "페이지 주소",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            PageUrl.IsChecked = true;
            UrlPatternText.Text = derived;
            _paginationMode = "url";
            UrlPatternBox.Visibility = Visibility.Visible;
            SetPaginationStatus("✓ 잘 잡았어요. 맨 아래 「다음 단계」를 누르세요", true);
            NextBtn.IsEnabled = CanGoNext();
        }

        /// <summary>
        /// Leaving a detail page first hides the back button and reloads the list page; navigation
        /// errors are ignored. Then the step goes back by one, never below 1.
        /// </summary>
        private void OnPrev(object sender, RoutedEventArgs e)
        {
            if (_isInDetailPage)
            {
                _isInDetailPage = false;
                BackToListBtn.Visibility = Visibility.Collapsed;
                if (!string.IsNullOrEmpty(_listPageUrl) && Browser.CoreWebView2 != null)
                {
                    try { Browser.CoreWebView2.Navigate(_listPageUrl!); } catch { /* ignore */ }
                }
            }

            if (_currentStep > 1) _currentStep--;
            UpdateStepUi();
        }

        private void OnLoginDone(object sender, RoutedEventArgs e)
        {
            // Only works while the login gate is active. It restarts at step 1 on the initial
            // address so the picker runs on the logged-in page.
            if (!_loginGateActive) return;

            _loginGateActive = false;
            _currentStep = 1;
            try { Browser.CoreWebView2?.Navigate(_initialUrl); } catch { /* ignore */ }
            UrlBox.Text = _initialUrl;
            UpdateStepUi();
        }

        /// <summary>
        /// The step advances only when CanGoNext allows it, and never past 5.
        /// </summary>
        private void OnNext(object sender, RoutedEventArgs e)
        {
            if (!CanGoNext()) return;

            // This is where a URL pattern is committed: the trimmed box text at step 2 in URL mode
            // becomes _urlPattern.
            if (_currentStep == 2 && _paginationMode == "url")
                _urlPattern = UrlPatternText.Text?.Trim();

            if (_currentStep < 5) _currentStep++;
            UpdateStepUi();
        }

        private void OnReselectItems(object sender, RoutedEventArgs e)
        {
            // Runs the async reset through UiSafeAsync with an operation name and a label.
            UiSafeAsync.Run(this, "OnReselectItems", OnReselectItemsAsync, true, "수동 모드");
        }

        private async Task OnReselectItemsAsync()
        {
            // Unlike the iframe restart, this clears only the item selection and the list columns;
            // detail columns and pagination choices stay.
            _itemPickVersion++;
            ManualAiStatusText.Visibility = Visibility.Collapsed;
            ManualAiStatusText.Text = string.Empty;
            SuggestedColumnsPanel.Visibility = Visibility.Collapsed;
            _itemSelector = null;
            _itemCount = 0;
            ItemCountText.Text = "0 개";
            ItemSelText.Text = string.Empty;
            ColumnRows.Clear();
            // Without a WebView, the UI reset above still happens, but the picker is not reset or
            // switched to item mode.
            if (Browser.CoreWebView2 == null) return;

            // Every frame is reset before item mode is switched on, so an old highlight in another
            // frame cannot survive.
            await ExecutePickerOnAllFramesAsync("window.__ECPicker && window.__ECPicker.reset()");
            await SetPickerModeAsync("item");
            NextBtn.IsEnabled = CanGoNext();
        }

        private void OnPageRadio(object sender, RoutedEventArgs e)
        {
            // Radio events raised before the pagination UI is marked ready are ignored.
            if (!_paginationUiReady) return;
            SyncPaginationUi();
        }

        private void SyncPaginationUi()
        {
            if (PageNext == null || PageInfinite == null || PageUrl == null || PageNone == null)
                return;

            // The mode is read back from whichever radio is checked; if none is checked,
            // _paginationMode keeps its value.
            if (PageNext.IsChecked == true) _paginationMode = "next";
            else if (PageInfinite.IsChecked == true) _paginationMode = "infinite";
            else if (PageUrl.IsChecked == true) _paginationMode = "url";
            else if (PageNone.IsChecked == true) _paginationMode = "none";

            if (UrlPatternBox != null)
                UrlPatternBox.Visibility = (_paginationMode == "url") ? Visibility.Visible : Visibility.Collapsed;
            if (NextActionPanel != null)
                NextActionPanel.Visibility = (_paginationMode == "next") ? Visibility.Visible : Visibility.Collapsed;

            // At step 2 in URL mode, the comparison with the first page is tried first. Single-URL
            // detection runs only if the box is still empty afterwards, so a pattern proven by two
            // pages takes priority.
            if (_paginationMode == "url" && _currentStep == 2)
                TryAutoFillPaginationPatternFromNavigation();

            if (_paginationMode == "url" && _currentStep == 2 && UrlPatternText != null
                && string.IsNullOrEmpty(UrlPatternText.Text))
            {
                var url = Browser?.CoreWebView2?.Source ?? string.Empty;
                var detected = TryDetectUrlPattern(url);
                if (!string.IsNullOrEmpty(detected)) UrlPatternText.Text = detected;
            }

            if (NextBtn != null) NextBtn.IsEnabled = CanGoNext();
            // The teach panel depends on both the mode and the step, so it is refreshed after
            // every mode change.
            RefreshNextTeachUi();

            // 2단계에서 페이지 넘기기 방식을 바꾸면 선택기 모드도 즉시 맞춘다.
            if (_currentStep == 2)
                _ = ApplyPickerModeForStepAsync();
        }

        /// <summary>
        /// Shows one of three states. Learned means next mode at step 2 with a known selector.
        /// Pending means a teach request in next mode. Idle covers the rest. The intro text is
        /// hidden in the learned and pending states.
        /// </summary>
        private void RefreshNextTeachUi(bool teachingPending = false, string? learnedMessage = null)
        {
            if (TeachNextBtn == null) return;

            bool nextMode = string.Equals(_paginationMode, "next", StringComparison.Ordinal)
                            && _currentStep == 2;
            bool hasButton = nextMode && !string.IsNullOrEmpty(_nextSelector);

            if (NextTeachIntroText != null)
                NextTeachIntroText.Visibility = (hasButton || teachingPending) ? Visibility.Collapsed : Visibility.Visible;

            // The learned state disables teaching, shows the banner with the given message or a
            // default one, and offers re-teaching.
            if (hasButton)
            {
                TeachNextBtn.IsEnabled = false;
                TeachNextBtn.Content = "✓ 가르치기 완료";
                if (NextLearnedBanner != null)
                    NextLearnedBanner.Visibility = Visibility.Visible;
                if (NextLearnedTitle != null)
                    NextLearnedTitle.Text = "✓ 가르치기 완료";
                if (NextLearnedText != null)
                    NextLearnedText.Text = learnedMessage ?? "버튼을 기억했어요. 아래 「다음 단계」로 넘어가세요.";
                if (ReteachNextBtn != null)
                    ReteachNextBtn.Visibility = Visibility.Visible;
            }
            else if (teachingPending && nextMode)
            {
                TeachNextBtn.IsEnabled = false;
                TeachNextBtn.Content = "왼쪽에서 버튼 클릭…";
                if (NextLearnedBanner != null)
                {
                    NextLearnedBanner.Visibility = Visibility.Visible;
                    NextLearnedBanner.Background = (System.Windows.Media.Brush)FindResource("Brush.PrimaryGhost");
                    NextLearnedBanner.BorderBrush = (System.Windows.Media.Brush)FindResource("Brush.Primary");
                }
                if (NextLearnedTitle != null)
                {
                    NextLearnedTitle.Text = "버튼을 클릭해 주세요";
                    NextLearnedTitle.Foreground = (System.Windows.Media.Brush)FindResource("Brush.Primary");
                }
                if (NextLearnedText != null)
                {
                    NextLearnedText.Text = "브라우저에서 페이지를 넘기는 버튼(화살표·더보기·숫자)을 한 번 눌러 주세요.";
                    NextLearnedText.Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextSoft");
                }
                if (ReteachNextBtn != null)
                    ReteachNextBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Teaching is enabled only in next mode at step 2. The idle branch also hides the
                // banner and restores the success colours that the pending branch replaced.
                TeachNextBtn.IsEnabled = nextMode;
                TeachNextBtn.Content = "버튼 가르치기";
                if (NextLearnedBanner != null)
                {
                    NextLearnedBanner.Visibility = Visibility.Collapsed;
                    NextLearnedBanner.Background = (System.Windows.Media.Brush)FindResource("Brush.PillSuccessBg");
                    NextLearnedBanner.BorderBrush = (System.Windows.Media.Brush)FindResource("Brush.Success");
                }
                if (NextLearnedTitle != null)
                {
                    NextLearnedTitle.Text = "✓ 가르치기 완료";
                    NextLearnedTitle.Foreground = (System.Windows.Media.Brush)FindResource("Brush.PillSuccessFg");
                }
                if (NextLearnedText != null)
                    NextLearnedText.Foreground = (System.Windows.Media.Brush)FindResource("Brush.PillSuccessFg");
                if (ReteachNextBtn != null)
                    ReteachNextBtn.Visibility = Visibility.Collapsed;
            }

            // The step button is recomputed last, after the selector state may have changed.
            if (NextBtn != null)
                NextBtn.IsEnabled = CanGoNext();
        }
    }
}
