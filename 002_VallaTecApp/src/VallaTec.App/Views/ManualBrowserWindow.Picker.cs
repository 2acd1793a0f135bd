/*
 * Drives a step-by-step scraping wizard hosted around a WebView2 browser, where an injected page
 * script (window.__ECPicker, loaded from Resources/manual-picker.js) lets the user click page
 * elements to teach list items, pagination, columns and detail links. The host pushes commands
 * into the page by running script in the top document or in child frames. The page script answers
 * with JSON web messages, which OnWebMessage routes by their "type" into shared fields such as
 * _nextSelector, _paginationMode and _detailFrame. _currentStep, _loginGateActive and
 * _hasLoginGate decide which panel is shown, how the step dots are coloured, which picker mode is
 * sent and whether the page may navigate. Most script and UI calls swallow their errors, so one
 * failed frame or a malformed message leaves the wizard running.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using VallaTec.Session;
using Microsoft.Web.WebView2.Core;
using VallaTec.App.ViewModels;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace VallaTec.App.Views;

public partial class ManualBrowserWindow : Window
{
    /// <summary>
    /// 특정 iframe에서 스크립트 실행. iFrame 안 버튼도 클릭할 수 있음.
    /// </summary>
    private async Task<string> ExecuteOnFrameAsync(CoreWebView2Frame? frame, string script)
    {
        // Returns an empty result before the browser core exists, so callers must treat "" as "no
        // answer".
        if (Browser.CoreWebView2 == null)
        {
            return string.Empty;
        }

        // ExecuteScriptAsync hands back the script result JSON-encoded, so callers trim quotes or
        // parse it themselves.
        try
        {
            return frame == null
                ? await Browser.CoreWebView2.ExecuteScriptAsync(script)
                : await frame.ExecuteScriptAsync(script).ConfigureAwait(true);
        }
        catch
        {
            // detached frame fallback
            try { return await Browser.CoreWebView2.ExecuteScriptAsync(script); }
            catch { return string.Empty; }
        }
    }

    /// <summary>
    /// Waits until the picker reports that the DOM has stopped changing. quietMs is the silence the
    /// script waits for and timeoutMs is its own limit.
    /// </summary>
    private async Task WaitForQuietDomAsync(CoreWebView2Frame? frame, CancellationToken token, int quietMs = 500, int timeoutMs = 8000)
    {
        if (Browser.CoreWebView2 == null)
        {
            return;
        }
        // Checks the token before any script runs, so a cancelled crawl never starts a new wait.
        token.ThrowIfCancellationRequested();

        try
        {
            // Picker 안의 waitForQuietDom은 promise를 return하므로 await 가능
            string script = $"(async function(){{ try {{ if (window.__ECPicker && window.__ECPicker.waitForQuietDom) return await window.__ECPicker.waitForQuietDom({quietMs}, {timeoutMs}); return false; }} catch(e) {{ return false; }} }})()";
            // Races the script against a host-side delay of timeoutMs + 500, so a script that
            // never resolves cannot hang the caller. With the defaults the wait ends after 8500 ms
            // at most. When the token is cancelled the delay task ends as cancelled, WhenAny still
            // completes, and the next line turns that into an exception.
            await Task.WhenAny(ExecuteOnFrameAsync(frame, script), Task.Delay(timeoutMs + 500, token)).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so crawl loops can stop. Any other failure only ends the
            // wait early.
            throw;
        }
        catch
        {
        }
    }

    private CoreWebView2Frame? FindFrameByUrl(string? frameUrl)
    {
        return null;
    }

    /// <summary>
    /// frameUrl로 picker 명령 실행.
    /// </summary>
    private Task ExecutePickerCommandForFrameUrlAsync(string frameUrl, string script)
    {
        // If a frame matches the URL the command goes only to that frame. Otherwise it is
        // broadcast through ExecutePickerOnAllFramesAsync, so the picker instance that raised the
        // prompt still receives it.
        var frame = FindFrameByUrl(frameUrl);
        return frame != null
            ? ExecuteOnFrameAsync(frame, script)
            : ExecutePickerOnAllFramesAsync(script);
    }

    /// <summary>
    /// 첫 선택자가 최상위 문서보다 많이 잡히는 iframe을 찾음. 없으면 null.
    /// </summary>
    private async Task<CoreWebView2Frame?> ResolveDetailFrameAsync(string firstSelector)
    {
        // A blank selector has nothing to count, so there is no frame to prefer.
        if (Browser.CoreWebView2 == null || string.IsNullOrWhiteSpace(firstSelector))
        {
            return null;
        }

        // The cache key joins the current page URL and the selector. Navigating away or probing
        // with another selector forces a fresh probe.
        var scope = Browser.CoreWebView2.Source + "|" + firstSelector;
        // A cached null is reused as is. A cached frame is reused only while it is still in
        // _childFrames, so a frame that was removed is probed again.
        if (_detailFrameScope == scope)
        {
            if (_detailFrame == null)
            {
                return null;
            }

            lock (_childFrameLock)
            {
                if (_childFrames.Contains(_detailFrame))
                {
                    return _detailFrame;
                }
            }
        }

        _detailFrameScope = scope;
        _detailFrame = null;

        // The selector is JSON-serialized so it can be embedded as a quoted JS string literal,
        // whatever quotes or backslashes it contains.
        var jsSel = JsonSerializer.Serialize(firstSelector);
        // The probe uses the picker's own counter when it is injected and falls back to
        // querySelectorAll. A selector that throws counts as 0.
        string probe = $"(function(){{ try {{ return window.__ECPicker ? window.__ECPicker.queryCount({jsSel}) : document.querySelectorAll({jsSel}).length; }} catch(e) {{ return 0; }} }})()";
        int best = 0;
        try
        {
            // The top document's count is the baseline a frame must beat. Numbers come back
            // unquoted, but Trim('"') also accepts a quoted string result.
            var topRaw = (await Browser.CoreWebView2.ExecuteScriptAsync(probe).ConfigureAwait(true))?.Trim().Trim('"');
            int.TryParse(topRaw, out best);
        }
        catch { best = 0; }

        CoreWebView2Frame? bestFrame = null;
        // The list is copied under the lock and iterated outside it, because the loop awaits each
        // frame and a lock cannot be held across await.
        List<CoreWebView2Frame> snapshot;
        lock (_childFrameLock)
        {
            snapshot = _childFrames.ToList();
        }

        foreach (var frame in snapshot)
        {
            try
            {
                var raw = (await frame.ExecuteScriptAsync(probe).ConfigureAwait(true))?.Trim().Trim('"');
                // Only a strictly higher count wins. For example, with top 3, frame A 12 and frame
                // B 12, A is chosen and B does not replace it. If every frame has 3 or fewer, the
                // result is null and the top document is used.
                if (int.TryParse(raw, out int c) && c > best)
                {
                    best = c;
                    bestFrame = frame;
                }
            }
            catch { }
        }

        // The result is cached under the scope set above, including a null result.
        _detailFrame = bestFrame;
        return bestFrame;
    }

    private bool ListFrameIsChild => _listFrame != null;

    private void OnCoreWebView2NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Hands the async work to UiSafeAsync.Run with the handler's name, because the event
        // handler itself cannot be async Task.
        UiSafeAsync.Run(this, nameof(OnCoreWebView2NavigationCompleted), () => OnCoreWebView2NavigationCompletedAsync(e));
    }

    private async Task OnCoreWebView2NavigationCompletedAsync(CoreWebView2NavigationCompletedEventArgs e)
    {
        if (Browser.CoreWebView2 == null)
        {
            return;
        }

        // Shows the real post-navigation URL, which may differ from what was typed after
        // redirects.
        UrlBox.Text = Browser.CoreWebView2.Source;
        // Any remembered list frame belongs to the previous document, so it is dropped on every
        // navigation.
        InvalidateListFrame();

        // The password probe runs only for sites marked as needing login, only outside the login
        // step, and only once the wizard is at step 1 or later.
        if (_siteNeedsLogin && !_loginGateActive && _currentStep >= 1)
        {
            try
            {
                var hasPass = await Browser.CoreWebView2.ExecuteScriptAsync(
                    "(() => !!document.querySelector('input[type=password]'))()").ConfigureAwait(true);
                // ExecuteScriptAsync returns the boolean as the JSON text "true" or "false", so a
                // text match is enough.
                if (hasPass.Contains("true", StringComparison.OrdinalIgnoreCase))
                {
                    ManualAiStatusText.Visibility = Visibility.Visible;
                    ManualAiStatusText.Text =
                        "로그인 화면으로 이동한 것 같아요. 로그인을 마친 뒤 원래 목록 페이지로 돌아와 1단계를 진행해 주세요.";
                }
            }
            catch (Exception)
            {
                // best-effort
            }
        }

        // The shared navigation handling runs after the login check, whether or not the check
        // succeeded.
        await OnNavigationCompletedAsync().ConfigureAwait(true);
    }

    private static string LoadPickerScript()
    {
        // First looks next to the executing assembly. If its directory cannot be determined, the
        // application base directory is used instead.
        string resourcePath = Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppContext.BaseDirectory,
            "Resources",
            "manual-picker.js");

        try
        {
            if (File.Exists(resourcePath))
            {
                return File.ReadAllText(resourcePath);
            }
        }
        catch (IOException)
        {
            // fall through to fallback path
        }

        // The second attempt always uses the base directory, which covers layouts where the
        // assembly location differs from the app folder.
        string fallbackPath = Path.Combine(AppContext.BaseDirectory, "Resources", "manual-picker.js");
        try
        {
            if (File.Exists(fallbackPath))
            {
                return File.ReadAllText(fallbackPath);
            }
        }
        catch (IOException)
        {
            // best-effort
        }

        // If the script is missing in both places, the result is empty and no picker gets
        // injected. Only IOException is caught, so other errors, such as access denied, reach the
        // caller.
        return string.Empty;
    }

    private void InitStepDots()
    {
        StepDotItems.Clear();
        // With a login gate a lock dot comes first, making six dots. Without it there are five,
        // one per wizard step.
        var items = _hasLoginGate
            ? new List<(string Number, string Label)>
            {
                ("🔒", "로그인"), ("1", "항목"), ("2", "이동"), ("3", "열"), ("4", "상세"), ("5", "수집")
            }
            : new List<(string, string)>
            {
                ("1", "항목"), ("2", "이동"), ("3", "열"), ("4", "상세"), ("5", "수집")
            };

        foreach (var (number, label) in items)
        {
            StepDotItems.Add(new StepDot { Number = number, Label = label });
        }

        ApplyDotColors();
    }

    /// <summary>
    /// Maps the wizard state to a dot position. The gate dot is index 0, so with a gate step 3 is
    /// index 3, and without one step 3 is index 2; both point at the "열" dot.
    /// </summary>
    private int ActiveDotIndex => _loginGateActive ? 0 : _hasLoginGate ? _currentStep : _currentStep - 1;

    private void ApplyDotColors()
    {
        int active = ActiveDotIndex;
        for (int i = 0; i < StepDotItems.Count; i++)
        {
            var dot = StepDotItems[i];
            // Dots before the active one are filled as done, the active dot is outlined, and later
            // dots are muted.
            if (i < active)
            {
                dot.DotBg = (MediaBrush)FindResource("Brush.Primary");
                dot.DotFg = new MediaSolidColorBrush(MediaColor.FromRgb(0x0B, 0x10, 0x20));
                dot.DotBorder = (MediaBrush)FindResource("Brush.Primary");
                dot.TextFg = (MediaBrush)FindResource("Brush.Text");
            }
            else if (i == active)
            {
                dot.DotBg = (MediaBrush)FindResource("Brush.PrimaryGhost");
                dot.DotFg = (MediaBrush)FindResource("Brush.Primary");
                dot.DotBorder = (MediaBrush)FindResource("Brush.Primary");
                dot.TextFg = (MediaBrush)FindResource("Brush.Text");
            }
            else
            {
                dot.DotBg = (MediaBrush)FindResource("Brush.CardSoft");
                dot.DotFg = (MediaBrush)FindResource("Brush.Muted");
                dot.DotBorder = (MediaBrush)FindResource("Brush.Border");
                dot.TextFg = (MediaBrush)FindResource("Brush.Muted");
            }
        }

        // StepDotItems is rebuilt from a snapshot in the same order, so views bound to the
        // collection see the items removed and added again and pick up the new brushes.
        var copy = StepDotItems.ToList();
        StepDotItems.Clear();
        foreach (var item in copy)
        {
            StepDotItems.Add(item);
        }
    }

    private void UpdateStepUi()
    {
        // The login step hides every numbered panel and both navigation buttons, leaving only the
        // login panel.
        if (_loginGateActive)
        {
            LoginPanel.Visibility = Visibility.Visible;
            Panel1.Visibility = Visibility.Collapsed;
            Panel2.Visibility = Visibility.Collapsed;
            Panel3.Visibility = Visibility.Collapsed;
            Panel4.Visibility = Visibility.Collapsed;
            Panel5.Visibility = Visibility.Collapsed;
            PrevBtn.Visibility = Visibility.Collapsed;
            NextBtn.Visibility = Visibility.Collapsed;
            ApplyDotColors();
            // 로그인 단계에서도 picker는 단순 오버레이 유지(클릭 안내/자동 문구 비표시)
            SetPickerModeAsync("idle");
            SetPickerBlockNavigationAsync(false);
            // Resetting the previous step to -1 makes the later return to step 2 count as entering
            // it, which reruns pagination detection.
            _uiPrevStep = -1;
            return;
        }

        LoginPanel.Visibility = Visibility.Collapsed;
        PrevBtn.Visibility = Visibility.Visible;
        Panel1.Visibility = _currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;
        Panel2.Visibility = _currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
        Panel3.Visibility = _currentStep == 3 ? Visibility.Visible : Visibility.Collapsed;
        Panel4.Visibility = _currentStep == 4 ? Visibility.Visible : Visibility.Collapsed;
        Panel5.Visibility = _currentStep == 5 ? Visibility.Visible : Visibility.Collapsed;

        // Step 1 has no previous step. The Next button is hidden on step 5, where collection
        // happens.
        PrevBtn.IsEnabled = _currentStep > 1;
        NextBtn.IsEnabled = CanGoNext();
        NextBtn.Visibility = _currentStep == 5 ? Visibility.Collapsed : Visibility.Visible;
        ApplyDotColors();
        ApplyPickerModeForStepAsync();

        RefreshSuggestedColumnsPanel();

        // Runs once on entering step 2 from another step and not while a detail page is open. The
        // current URL becomes the page-1 baseline that later page links are compared against.
        if (_currentStep == 2 && _uiPrevStep != 2 && !_isInDetailPage && Browser.CoreWebView2 != null)
        {
            _paginationBaselineUrl = Browser.CoreWebView2.Source;
            SetPaginationStatus("지금 보이는 화면을 1페이지로 기억했어요", false);
            if (UrlStepHint != null)
            {
                UrlStepHint.Text = "목록 아래 ② 또는 «다음 ›» 버튼을 한 번 눌러 주세요. 번호 버튼만 있는 사이트는 자동으로 잡히기도 해요.";
            }

            TrySuggestSitePaginationMode(Browser.CoreWebView2.Source);
            TryAutoDetectPaginationAsync();
            // Only URL-mode pagination fills the pattern box. An existing value is never
            // overwritten, so a pattern the user typed survives.
            if (string.Equals(_paginationMode, "url", StringComparison.Ordinal))
            {
                var autoPattern = TryDetectUrlPattern(_paginationBaselineUrl);
                if (!string.IsNullOrEmpty(autoPattern) && UrlPatternText != null
                    && string.IsNullOrEmpty(UrlPatternText.Text))
                {
                    UrlPatternText.Text = autoPattern;
                    SetPaginationStatus("✓ 주소 규칙을 자동으로 잡았어요. 번호가 href 없는 버튼이면 ②를 한 번 눌러 주세요.", true);
                    // The Next button is re-evaluated because filling the pattern can satisfy the
                    // step 2 rule in CanGoNext.
                    NextBtn.IsEnabled = CanGoNext();
                }
            }
        }

        // The pagination status is only relevant to step 2, so other steps clear it.
        if (_currentStep != 2)
        {
            // ② 단계가 아니면 페이지 이동 상태 문구 숨김
            SetPaginationStatus(null, false);
        }

        // Remembers this step so the step 2 block can detect a fresh entry next time.
        _uiPrevStep = _currentStep;
    }

    private void SetPaginationStatus(string? text, bool success)
    {
        // Null or empty text hides the status line. Any other text shows it, green for success and
        // muted otherwise.
        if (PaginationStatusText == null) return;
        if (string.IsNullOrEmpty(text))
        {
            PaginationStatusText.Visibility = Visibility.Collapsed;
            PaginationStatusText.Text = string.Empty;
            return;
        }
        PaginationStatusText.Visibility = Visibility.Visible;
        PaginationStatusText.Text = text;
        PaginationStatusText.Foreground = success
            ? (MediaBrush)FindResource("Brush.Success")
            : (MediaBrush)FindResource("Brush.Muted");
    }

    private bool CanGoNext()
    {
        // Step 1 needs at least one picked item and step 3 needs at least one column. Step 2
        // accepts "none" or "infinite" as they are, "next" once a selector has been learned, and
        // "url" once the pattern contains {page}: "list?p={page}" passes and "list?p=2" does not.
        // Step 4 always passes and any other step, including 5, returns false.
        return _currentStep switch
        {
            1 => _itemCount > 0,
            2 =>
                _paginationMode is "none" or "infinite"
                || (_paginationMode == "next" && !string.IsNullOrEmpty(_nextSelector))
                || (_paginationMode == "url" && (UrlPatternText?.Text ?? "").Contains("{page}")),
            3 => ColumnRows.Count > 0,
            4 => true,
            _ => false,
        };
    }

    private async Task ApplyPickerModeForStepAsync()
    {
        try
        {
            // During login the picker only shows its plain overlay and navigation stays free, so
            // the user can sign in.
            if (_loginGateActive)
            {
                await SetPickerModeAsync("idle").ConfigureAwait(true);
                await SetPickerBlockNavigationAsync(false).ConfigureAwait(true);
                return;
            }

            // Step 2 gives the page a picking mode only for URL pagination. The other pagination
            // modes are taught elsewhere, so the picker stays idle.
            var mode = _currentStep switch
            {
                1 => "item",
                2 => _paginationMode == "url" ? "pagination-url" : "idle",
                3 => "columns",
                4 => "idle",
                5 => "idle",
                _ => "idle",
            };

            await SetPickerModeAsync(mode).ConfigureAwait(true);
            await SetPickerBlockNavigationAsync(ShouldBlockPageNavigation()).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // best-effort
        }
    }

    /// <summary>
    /// Clicks may not navigate while steps 1 to 3 pick on the list page. A detail page is exempt so
    /// the user can move around it.
    /// </summary>
    private bool ShouldBlockPageNavigation()
    {
        if (_isInDetailPage)
        {
            return false;
        }

        return _currentStep >= 1 && _currentStep <= 3;
    }

    private async Task SetPickerModeAsync(string mode)
    {
        if (Browser.CoreWebView2 == null)
        {
            return;
        }

        // The mode is JSON-serialized into a JS string literal. The guard "window.__ECPicker &&"
        // makes frames without the picker ignore the command.
        var modeJs = JsonSerializer.Serialize(mode);
        await ExecutePickerOnAllFramesAsync(
            $"window.__ECPicker && window.__ECPicker.setMode({modeJs})")
            .ConfigureAwait(true);
    }

    private async Task SetPickerBlockNavigationAsync(bool block)
    {
        if (Browser.CoreWebView2 == null)
        {
            return;
        }

        var blockJs = block ? "true" : "false";
        await ExecutePickerOnAllFramesAsync(
            $"window.__ECPicker && window.__ECPicker.setBlockPageNavigation({blockJs})")
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Adapts a non-generic action to the generic overload by returning a dummy 0.
    /// </summary>
    private Task RunOnUiThreadAsync(Func<Task> action)
    {
        return RunOnUiThreadAsync<int>(async () =>
        {
            await action().ConfigureAwait(true);
            return 0;
        });
    }

    private async Task<T> RunOnUiThreadAsync<T>(Func<Task<T>> action)
    {
        // On the dispatcher thread the action runs directly, because dispatching would only add a
        // delay here.
        if (Dispatcher.CheckAccess())
        {
            return await action().ConfigureAwait(true);
        }

        // InvokeAsync with a Func<Task<T>> yields a Task<Task<T>>, so Unwrap is needed to await
        // the action's own result rather than just its start.
        var task = Dispatcher.InvokeAsync(action).Task;
        return await task.Unwrap().ConfigureAwait(true);
    }

    /// <summary>
    /// Tells every frame's picker whether a crawl is running, using the same guarded broadcast as
    /// the mode commands.
    /// </summary>
    private async Task SetPickerCrawlingAsync(bool crawling)
    {
        if (Browser.CoreWebView2 == null)
        {
            return;
        }

        var crawlJs = crawling ? "true" : "false";
        await ExecutePickerOnAllFramesAsync(
            $"window.__ECPicker && window.__ECPicker.setCrawling({crawlJs})")
            .ConfigureAwait(true);
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? json;
        try
        {
            // TryGetWebMessageAsString throws when the page posted a non-string value, so the JSON
            // form of the message is used instead.
            json = e.TryGetWebMessageAsString();
        }
        catch
        {
            json = e.WebMessageAsJson;
        }

        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        try
        {
            // Every message is a JSON object whose "type" picks the handler. Unknown types are
            // ignored.
            using var doc = JsonDocument.Parse(json);
            var type = doc.RootElement.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;
            switch (type)
            {
                case "iframePickDetected":
                    {
                        // iFrame 안에서 체크/선택 감지 → 해당 frame을 자동으로 목록/상세 frame으로 잡기
                        var iframeUrl = doc.RootElement.TryGetProperty("url", out var iurl)
                            && iurl.ValueKind == JsonValueKind.String ? iurl.GetString() : null;
                        var pickMode = doc.RootElement.TryGetProperty("mode", out var pmode)
                            && pmode.ValueKind == JsonValueKind.String ? pmode.GetString() : null;
                        // Frame selection is marshalled to the dispatcher. A "detail-link" pick
                        // sets the detail frame and any other mode sets the list frame, each only
                        // when the frame changes.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (pickMode == "detail-link")
                            {
                                var btn = FindFrameByUrl(iframeUrl);
                                if (btn != null && _detailFrame != btn)
                                {
                                    _detailFrame = btn;
                                    // Marks the detail frame as chosen manually rather than by
                                    // ResolveDetailFrameAsync.
                                    _detailFrameScope = Browser.CoreWebView2?.Source + "|manual";
                                }
                            }
                            else
                            {
                                var lst = FindFrameByUrl(iframeUrl);
                                if (lst != null && _listFrame != lst)
                                {
                                    _listFrame = lst;
                                }
                            }
                        }));
                        break;
                    }
                case "ready":
                    // The picker has just loaded, possibly after a navigation, so it is given the
                    // current step's mode and navigation block again.
                    ApplyPickerModeForStepAsync();
                    break;
                case "commitRejected":
                    {
                        var kind = doc.RootElement.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // The crawl advisory appears only on step 5 and only when the rejected
                            // kind matches the active setting: "next" under next-button
                            // pagination, or "detail" while on a detail page.
                            if (_currentStep == 5 && ((string.Equals(kind, "next", StringComparison.Ordinal)
                                && _paginationMode == "next") || (string.Equals(kind, "detail", StringComparison.Ordinal)
                                && _isInDetailPage)))
                            {
                                CrawlAdvisoryText.Text = "이 버튼이나 링크는 저장할 수 없어서 건너뛰었어요. 다른 걸 골라 주세요.";
                            }

                            // The detail link hint appears for any rejected "detail" pick, and for
                            // any rejection on step 4 while still on the list page.
                            if (string.Equals(kind, "detail", StringComparison.Ordinal) || (_currentStep == 4 && !_isInDetailPage))
                            {
                                DetailLinkAdvisoryText.Text = "방금 누른 건 자세히 보기 주소가 아니에요. ❶에서 메뉴·전체·더보기처럼 목록 위에 있는 버튼을 제외하고 페이지 번호나 «다음» 쪽을 눌러 주세요.";
                                DetailLinkAdvisoryText.Visibility = Visibility.Visible;
                            }

                            // The generic hint is skipped while the busy overlay is showing.
                            if (AiBusyOverlay.Visibility != Visibility.Visible)
                            {
                                ManualAiStatusText.Visibility = Visibility.Visible;
                                ManualAiStatusText.Text = "이 보라 영역만 클릭하면 돼요. 다른 영역은 반영하지 않았어요.";
                            }

                            // The picker mode is sent again after a rejection so the page returns
                            // to the expected state.
                            _ = ApplyPickerModeForStepAsync();
                        }));
                        break;
                    }
                case "state":
                    HandleState(doc.RootElement);
                    break;
                case "itemPicked":
                    // The counter is copied into a local before the handler starts, so this call
                    // carries the number for this pick even if a later message increments the
                    // field.
                    _itemPickVersion++;
                    var itemPickVersion = _itemPickVersion;
                    _ = HandleManualListPickAsync(itemPickVersion, doc.RootElement);
                    break;
                case "columnNamePrompt":
                    {
                        // Optional fields fall back to null and missing strings fall back to "".
                        // The prompt opens on the dispatcher because it shows a modal window.
                        string? cpFrameUrl = doc.RootElement.TryGetProperty("frameUrl", out var cpfu)
                            && cpfu.ValueKind == JsonValueKind.String ? cpfu.GetString() : null;
                        var cpSel = doc.RootElement.TryGetProperty("selector", out var cps) && cps.ValueKind == JsonValueKind.String
                            ? cps.GetString()! : "";
                        string? cpAttr = null;
                        if (doc.RootElement.TryGetProperty("attr", out var cpa) && cpa.ValueKind == JsonValueKind.String)
                        {
                            cpAttr = cpa.GetString();
                        }

                        var cpProp = doc.RootElement.TryGetProperty("proposed", out var cpp) && cpp.ValueKind == JsonValueKind.String
                            ? cpp.GetString()! : "";
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _ = RunListColumnPromptAsync(cpSel, cpAttr, cpProp, cpFrameUrl);
                        }));
                        break;
                    }
                case "detailColumnNamePrompt":
                    {
                        string? dpFrameUrl = doc.RootElement.TryGetProperty("frameUrl", out var dpfu)
                            && dpfu.ValueKind == JsonValueKind.String ? dpfu.GetString() : null;
                        var dpSel = doc.RootElement.TryGetProperty("selector", out var dps) && dps.ValueKind == JsonValueKind.String
                            ? dps.GetString()! : "";
                        string? dpAttr = null;
                        if (doc.RootElement.TryGetProperty("attr", out var dpa) && dpa.ValueKind == JsonValueKind.String)
                        {
                            dpAttr = dpa.GetString();
                        }

                        var dpProp = doc.RootElement.TryGetProperty("proposed", out var dpp) && dpp.ValueKind == JsonValueKind.String
                            ? dpp.GetString()! : "";
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _ = RunDetailColumnPromptAsync(dpSel, dpAttr, dpProp, dpFrameUrl);
                        }));
                        break;
                    }
                case "learnedNext":
                    // The "next" strategy defaults to "fixed" when it is missing or not a string.
                    _nextSelector = doc.RootElement.TryGetProperty("selector", out var sel) ? sel.GetString() : null;
                    _nextStrategy = doc.RootElement.TryGetProperty("strategy", out var strat) && strat.ValueKind == JsonValueKind.String
                        ? (strat.GetString() ?? "fixed")
                        : "fixed";
                    // Learning a next button replaces any URL pattern, since only one of the two
                    // is kept.
                    ClearUrlPaginationPattern();
                    RefreshNextTeachUi();
                    break;
                case "learnedPaginationUrl":
                    {
                        string? href = doc.RootElement.TryGetProperty("href", out var hrefEl)
                            && hrefEl.ValueKind == JsonValueKind.String
                            ? hrefEl.GetString()
                            : null;
                        if (!string.IsNullOrEmpty(href))
                        {
                            // The page-1 URL comes from the step 2 baseline, then the stored list
                            // URL, then the current page. The derived pattern comes from comparing
                            // it with the clicked link.
                            var baseUrl = _paginationBaselineUrl ?? _listPageUrl ?? Browser.CoreWebView2?.Source;
                            var pattern = TryDeriveUrlPatternByComparingPages(baseUrl, href);
                            if (!string.IsNullOrEmpty(pattern))
                            {
                                UrlPatternText.Text = pattern;
                                SetPaginationStatus("✓ 2페이지 주소를 가져왔어요. 「다음 단계」", true);
                                NextBtn.IsEnabled = CanGoNext();
                            }
                            else
                            {
                                SetPaginationStatus(
                                    "주소를 못 잡았어요. 다른 페이지 번호 링크를 눌러 보세요.",
                                    false);
                            }
                        }

                        // After the pattern is learned in URL mode, the picker mode is sent again
                        // so the page stays in pagination-url picking.
                        if (_currentStep == 2 && string.Equals(_paginationMode, "url", StringComparison.Ordinal))
                        {
                            _ = ApplyPickerModeForStepAsync();
                        }
                        break;
                    }
                case "learnedNextFromPagination":
                    _nextSelector = doc.RootElement.TryGetProperty("selector", out var nextSel) ? nextSel.GetString() : null;
                    _nextStrategy = doc.RootElement.TryGetProperty("strategy", out var strat2) && strat2.ValueKind == JsonValueKind.String
                        ? (strat2.GetString() ?? "fixed")
                        : "fixed";
                    // The mode switches to next-button pagination only when a selector was
                    // actually received. An empty one leaves the current mode in place.
                    if (!string.IsNullOrEmpty(_nextSelector))
                    {
                        ClearUrlPaginationPattern();
                        _paginationMode = "next";
                        if (PageNext != null)
                        {
                            PageNext.IsChecked = true;
                        }

                        SyncPaginationUi();
                        // With "smart", the whole page-number group is remembered and the next
                        // page is found each time. With any other strategy a single button is
                        // clicked, and the user is told that teaching the «다음 ›» arrow may work
                        // better.
                        if (string.Equals(_nextStrategy, "smart", StringComparison.Ordinal))
                        {
                            RefreshNextTeachUi(
                                teachingPending: false,
                                learnedMessage:
                                "주소가 없는 페이지네이션이라 «페이지 묶음»을 통째로 기억했어요. "
                                + "수집할 때 현재 페이지의 다음 번호(또는 «다음» 버튼)를 자동으로 눌러 넘깁니다.");
                            SetPaginationStatus("✓ 번호가 옮겨다녀도 다음 페이지를 알아서 찾아 넘겨요.", true);
                        }
                        else
                        {
                            RefreshNextTeachUi(
                                teachingPending: false,
                                learnedMessage: "주소가 없어 «버튼 클릭» 방식으로 기억했어요. 수집할 때 이 버튼을 눌러 페이지를 넘깁니다.");
                            SetPaginationStatus("잘 안 넘어가면 «다음 ›» 화살표 버튼을 가르쳐 주세요.", false);
                        }
                    }
                    break;
                case "learnedDetailLink":
                    // The selector is read without a type check. A non-string value makes
                    // GetString throw, and the catch below drops the message.
                    _detailLinkSelector = doc.RootElement.TryGetProperty("selector", out var detSel) ? detSel.GetString() : null;
                    RefreshDetailLinkTeachUi();
                    break;
            }
        }
        catch (Exception)
        {
            // ignore malformed payload
        }
    }

    private void SetAiBusy(bool busy)
    {
        // The browser is hidden while the overlay is shown, because WebView2 draws in its own
        // native window, which would otherwise cover WPF elements placed over it.
        AiBusyOverlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (Browser != null)
        {
            Browser.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void RefreshSuggestedColumnsPanel()
    {
        // Suggested columns belong to step 1 and appear only once at least one column exists.
        SuggestedColumnsPanel.Visibility = ColumnRows.Count > 0 && _currentStep == 1
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async Task RunListColumnPromptAsync(string selector, string? attr, string proposed, string? frameUrl)
    {
        if (Browser.CoreWebView2 == null)
        {
            return;
        }

        try
        {
            var magicDlg = new InlineNamePrompt(proposed, "열 추가", "이 영역의 데이터를 어떤 이름으로 저장할까요?", "추가")
            {
                Owner = this
            };
            // A cancelled or closed dialog commits nothing.
            if (magicDlg.ShowDialog() != true)
            {
                return;
            }

            // The name is trimmed, and an empty name is still sent as "". How it is handled is up
            // to the picker.
            var nameVal = magicDlg.NameValue?.Trim() ?? "";
            // Serializing the anonymous object gives a JS object literal that can be pasted
            // straight into the call. A null attr stays null unless JsonCamel's options drop it.
            var detJson = JsonSerializer.Serialize(new { name = nameVal, selector, attr }, JsonCamel);
            // The frame URL is stored before the commit is sent, so it is recorded even if the
            // script call fails.
            _lastListPromptFrameUrl = frameUrl;
            await ExecutePickerCommandForFrameUrlAsync(
                    frameUrl,
                    $"window.__ECPicker && window.__ECPicker.commitColumn({detJson})")
                .ConfigureAwait(true);
        }
        catch (Exception)
        {
            // best-effort
        }
    }

    /// <summary>
    /// Does the same as the list prompt but sends commitDetailColumn, for a field read from the
    /// detail page.
    /// </summary>
    private async Task RunDetailColumnPromptAsync(string selector, string? attr, string proposed, string? frameUrl)
    {
        if (Browser.CoreWebView2 == null)
        {
            return;
        }

        try
        {
            var magicDlg = new InlineNamePrompt(proposed, "상세 열 추가", "상세 페이지에서 이 영역의 이름은?", "추가")
            {
                Owner = this
            };
            if (magicDlg.ShowDialog() != true)
            {
                return;
            }

            var nameVal = magicDlg.NameValue?.Trim() ?? "";
            var detJson = JsonSerializer.Serialize(new { name = nameVal, selector, attr }, JsonCamel);
            // Stored separately from the list prompt's frame, so list and detail columns can come
            // from different frames.
            _lastDetailPromptFrameUrl = frameUrl;
            await ExecutePickerCommandForFrameUrlAsync(
                    frameUrl,
                    $"window.__ECPicker && window.__ECPicker.commitDetailColumn({detJson})")
                .ConfigureAwait(true);
        }
        catch (Exception)
        {
            // best-effort
        }
    }
}
