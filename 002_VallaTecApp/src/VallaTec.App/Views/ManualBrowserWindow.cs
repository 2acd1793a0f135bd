/*
 * Hosts an embedded WebView2 browser in which the user picks list items and columns on a live page
 * before a crawl runs. Loading the window creates the browser core, wires its events, and injects
 * a picker script into every new document and child frame before the first navigation. Child
 * frames are tracked in a lock-guarded list so the code can probe every frame and cache the one
 * holding the most list items. Closing can go through a prompt to keep partial crawl results, then
 * an asynchronous save of the site session before the window really closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Web.WebView2.Core;
using VallaTec.Ai;
using VallaTec.App.ViewModels;
using VallaTec.Core;
using VallaTec.Session;
using VallaTec.App.Services;
using Control = System.Windows.Controls.Control;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace VallaTec.App.Views;

public partial class ManualBrowserWindow : Window
{
    public ObservableCollection<ColumnRow> ColumnRows { get; } = [];
    public ObservableCollection<ColumnRow> DetailColumnRows { get; } = [];
    public ObservableCollection<StepDot> StepDotItems { get; } = [];
    readonly string _initialUrl;
    readonly AnalyzeApiClient? _analyzeApi;
    string _pickerScript = "";
    JsonElement _lastState;

    int _currentStep = 1;
    /// <summary>
    /// Set to "next" in the constructor, together with the PageNext radio, before SyncPaginationUi
    /// runs.
    /// </summary>
    string _paginationMode = "url"; // "url" | "next" | "infinite"
    string _nextStrategy = "fixed"; // "fixed" | "dynamic"
    bool _isInDetailPage;
    string? _detailAiAnalyzedUrl;
    bool _detailAiRunning;

    public ManualSelection? CapturedSelection { get; private set; }

    // 상세 2단계 수집 상태
    string? _listPageUrl;
    CancellationTokenSource? _crawlCts;
    int _crawlPagesVisited;
    int _detailFailureTotal;
    /// <summary>
    /// Rows gathered so far by the crawl; its count drives the close prompt and the process-failure
    /// message.
    /// </summary>
    readonly List<Dictionary<string, string>> _crawlAccumulatedRows = [];
    readonly HashSet<string> _crawlSeenIds = [];
    List<(bool OnDetail, int Idx, string Label, string Attr)> _crawlColumnSpecs = [];
    /// <summary>
    /// Volatile because the process-failure handler, the close handler and the crawl loop share
    /// these flags across awaits.
    /// </summary>
    volatile bool _crawlIsPaused;
    bool _crawlLoopActive;          // 실행 중일 때만 true — 창 닫기 판정에 사용
    volatile bool _crawlAbortedByProcessFailure;   // 자식 프레임 크래시로 루프를 멈췄는지 여부
    volatile bool _crawlInDetailPhase; // 상세 수집 단계 중 true
    bool _closeDecisionMade;
    readonly bool _hasLoginGate;
    /// <summary>
    /// Starts equal to siteNeedsLogin; while true, popup windows are left to WebView2 so login
    /// popups can open.
    /// </summary>
    bool _loginGateActive;
    string? _nextSelector;
    string? _detailLinkSelector;
    string? _itemSelector;
    int _itemCount;
    string? _urlPattern;
    int _itemPickVersion;
    string _crawlPaginationMode = "none"; // "none" | "next" | "infinite"
    int _uiPrevStep = -1;
    string? _paginationBaselineUrl;
    bool _paginationUiReady;
    readonly int? _maxPagesHardCap;
    readonly bool _siteNeedsLogin;
    readonly string? _siteHost;
    readonly bool _persistSiteSession;
    readonly SessionStore? _sessionStore;
    readonly PlaywrightHost? _playwrightHost;
    readonly DomPreprocessor _preprocessor;
    readonly string? _extractionGoal;
    readonly CrawlPaceSettings? _crawlPace;
    bool _pageDelayUiReady;
    /// <summary>
    /// Linked to the app's shutdown token when that token can be cancelled, so app shutdown also
    /// cancels it; cancelled and disposed in OnBrowserWindowClosed.
    /// </summary>
    readonly CancellationTokenSource _manualHttpLifetimeCts;
    string? _lastIframePickWarnUrl;
    /// <summary>
    /// Cached result of ResolveListFrameAsync: null with _listFrameResolved true means the main
    /// document scored best.
    /// </summary>
    CoreWebView2Frame? _listFrame;
    bool _listFrameResolved;
    CoreWebView2Frame? _detailFrame;
    string? _detailFrameScope;
    string? _lastListPromptFrameUrl;
    string? _lastDetailPromptFrameUrl;
    string? _lastPopupUri;
    /// <summary>
    /// Once true, OnBrowserWindowClosing lets the close go through without prompting or saving
    /// again.
    /// </summary>
    bool _readyToClose;
    /// <summary>
    /// Mutated from FrameCreated and Destroyed callbacks, so every read takes _childFrameLock and
    /// loops work on a copy.
    /// </summary>
    readonly List<CoreWebView2Frame> _childFrames = [];
    readonly object _childFrameLock = new();

    bool _sessionPersistStarted;
    /// <summary>
    /// Guards NavigationStarting against rewriting again any navigation raised while a rewritten
    /// URL is being issued.
    /// </summary>
    bool _navigationRewriteInFlight;
    public ManualBrowserWindow(
        string url,
        AnalyzeApiClient? analyzeApi = null,
        int suggestedMaxPages = 20,
        int? maxPagesHardCap = null,
        CancellationToken appCooperativeShutdown = default,
        bool siteNeedsLogin = false,
        string? siteHost = null,
        bool persistSiteSession = false,
        SessionStore? sessionStore = null,
        PlaywrightHost? playwrightHost = null,
        DomPreprocessor? preprocessor = null,
        CrawlPaceSettings? crawlPace = null,
        string? extractionGoal = null)
    {
        InitializeComponent();
        _crawlPace = crawlPace;
        // Set to true before PageNext is checked and SyncPaginationUi runs, so the pagination UI
        // is already marked ready for that first sync.
        _paginationUiReady = true;
        PageNext.IsChecked = true;
        _paginationMode = "next";
        SyncPaginationUi();
        // A token that cannot be cancelled has nothing to link to, so a standalone source is
        // created instead.
        _manualHttpLifetimeCts = appCooperativeShutdown.CanBeCanceled
            ? CancellationTokenSource.CreateLinkedTokenSource(appCooperativeShutdown)
            : new CancellationTokenSource();
        _initialUrl = url;
        _analyzeApi = analyzeApi;
        _maxPagesHardCap = maxPagesHardCap;
        _siteNeedsLogin = siteNeedsLogin;
        _hasLoginGate = siteNeedsLogin;
        _loginGateActive = siteNeedsLogin;
        _siteHost = siteHost;
        _persistSiteSession = persistSiteSession;
        _sessionStore = sessionStore;
        _playwrightHost = playwrightHost;
        _preprocessor = preprocessor ?? new DomPreprocessor();
        // Blank goals become null; longer ones are cut to ExtractionGoalSanitizer.MaxChars, e.g. a
        // goal 10 characters over the limit loses its last 10 characters.
        _extractionGoal = string.IsNullOrWhiteSpace(extractionGoal) ? null : extractionGoal.Trim();
        if (_extractionGoal?.Length > ExtractionGoalSanitizer.MaxChars)
        {
            _extractionGoal = _extractionGoal[..ExtractionGoalSanitizer.MaxChars];
        }

        _listPageUrl = url;
        UrlBox.Text = url;

        ColumnsList.ItemsSource = ColumnRows;
        DetailColumnsList.ItemsSource = DetailColumnRows;
        StepDots.ItemsSource = StepDotItems;
        // Both lists show the same collection, so the suggested columns and step 3's columns stay
        // in step.
        SuggestedColumnsList.ItemsSource = ColumnRows;

        InitStepDots();

        // A non-positive suggestion falls back to 20, then the hard cap wins: suggested 50 with a
        // cap of 30 shows 30, while a null or zero cap leaves 50.
        var suggestedMax = suggestedMaxPages > 0 ? suggestedMaxPages : 20;
        if (maxPagesHardCap is > 0)
        {
            suggestedMax = Math.Min(suggestedMax, maxPagesHardCap.Value);
        }

        MaxPagesInput.Text = suggestedMax.ToString();
        var pageDelaySec = _crawlPace?.PageDelaySeconds ?? CrawlPaceSettings.DefaultPageDelaySeconds;
        // Invariant culture with "0.##" keeps a dot separator and at most two decimals: 1.5 shows
        // "1.5", 2 shows "2".
        PageDelayInput.Text = pageDelaySec.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        UpdatePageDelayHintText(pageDelaySec);
        // Set only after the initial text is written, so anything that checks this flag can tell
        // the user's edits apart from this setup.
        _pageDelayUiReady = true;

        Loaded += OnWindowLoaded;
        Closing += OnBrowserWindowClosing;
        Closed += OnBrowserWindowClosed;
    }

    void OnBrowserWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Second pass after PersistSessionThenCloseAsync or the Yes path has finished; the close
        // goes through.
        if (_readyToClose)
        {
            return;
        }

        // 사용자가 X 버튼을 누른 건지 판정
        if (!_closeDecisionMade && DialogResult != true)
        {
            var userMayHaveCrawled = _crawlLoopActive || _crawlAccumulatedRows.Count > 0;
            if (userMayHaveCrawled)
            {
                var collected = _crawlAccumulatedRows.Count;
                var promptResult = MessageBox.Show(
                    this,
                    $"지금까지 {collected:N0}행을 모았어요. 결과를 가져갈까요?\n\n" +
                    "• 예: 수집을 멈추고 지금까지의 결과를 메인 화면으로 가져갑니다.\n" +
                    "• 아니요: 결과를 버리고 창을 닫습니다.\n" +
                    "• 취소: 창을 닫지 않고 계속합니다.",
                    "수동 모드",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question,
                    MessageBoxResult.Yes);
                // Cancel keeps the window open and the crawl running; the question can be asked
                // again on the next close.
                if (promptResult == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }

                _closeDecisionMade = true;
                // Both Yes and No stop the crawl; No, or Yes with zero rows, then goes on to the
                // session-save path below.
                try { _crawlCts?.Cancel(); }
                catch (Exception) { }

                if (promptResult == MessageBoxResult.Yes && collected > 0)
                {
                    ApplyPartialCrawlResults();
                    if (CapturedSelection != null)
                    {
                        // Setting DialogResult on a modal window closes it with true; it throws
                        // InvalidOperationException when the window was not shown as a dialog, so
                        // plain Close is the fallback.
                        e.Cancel = true; // Close()는 여기서 취소하고 DialogResult=true로 경로 우회
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try { DialogResult = true; }
                            catch (InvalidOperationException) { try { Close(); } catch { } }
                        }));
                        return;
                    }
                }
            }
        }

        // Without saving enabled, a store, a host and a live browser core, nothing needs saving
        // and the close goes ahead at once.
        if (!_persistSiteSession || _sessionStore == null || string.IsNullOrWhiteSpace(_siteHost) ||
            Browser.CoreWebView2 == null)
        {
            _readyToClose = true;
            return;
        }

        // The close is held back while the session is saved; repeated close attempts during the
        // save are swallowed by _sessionPersistStarted.
        e.Cancel = true;
        if (_sessionPersistStarted)
        {
            return;
        }

        _sessionPersistStarted = true;
        _ = PersistSessionThenCloseAsync();
    }
    async Task PersistSessionThenCloseAsync()
    {
        // ConfigureAwait(true) keeps the code on the UI thread, which Close and the WebView2 calls
        // need; failures are ignored so the window still closes.
        try { await TryPersistSiteSessionAsync().ConfigureAwait(true); }
        catch (Exception) { /* 세션 저장 실패해도 닫기는 진행 */ }
        finally
        {
            _readyToClose = true;
            // Re-enters OnBrowserWindowClosing, which now returns early because _readyToClose is
            // set.
            try { Close(); }
            catch (Exception) { }
        }
    }

    async Task TryPersistSiteSessionAsync()
    {
        var core = Browser.CoreWebView2;
        if (core == null || _sessionStore == null || string.IsNullOrWhiteSpace(_siteHost))
        {
            return;
        }

        var export = WebView2StorageExporter.ExportStorageStateJsonAsync(core, core.Source);
        // The export is given 4 seconds; if the delay wins, nothing is saved and the window closes
        // anyway.
        var done = await Task.WhenAny(export, Task.Delay(4000)).ConfigureAwait(true);
        if (done != export)
        {
            return;
        }

        var state = await export.ConfigureAwait(true);
        // The same state is saved to the store and, when a Playwright host exists, also loaded
        // into it under the same host key.
        _sessionStore.Save(_siteHost, state);
        _playwrightHost?.ImportStorageState(_siteHost, state);
    }
    void OnBrowserWindowClosed(object? sender, EventArgs e)
    {
        // Cancelling first stops any manual HTTP work still using the token before the source is
        // disposed.
        try { _manualHttpLifetimeCts.Cancel(); } catch (Exception) { }
        try { _manualHttpLifetimeCts.Dispose(); } catch (Exception) { }

        // 수집 루프 중단, CTS Dispose, 이벤트 구독 해제
        try
        {
            _crawlCts?.Cancel();
            _crawlCts?.Dispose();
            _crawlCts = null;

            var core = Browser.CoreWebView2;
            if (core != null)
            {
                // The handlers come off before the control is disposed, so no event reaches a
                // closed window.
                core.WebMessageReceived -= OnWebMessage;
                core.NavigationStarting  -= OnCoreWebView2NavigationStarting;
                core.NavigationCompleted -= OnCoreWebView2NavigationCompleted;
                core.ScriptDialogOpening -= OnCoreWebView2ScriptDialogOpening;
                core.NewWindowRequested  -= OnCoreWebView2NewWindowRequested;
                core.DownloadStarting    -= OnCoreWebView2DownloadStarting;
                core.ProcessFailed       -= OnCoreWebView2ProcessFailed;
            }
        }
        catch (Exception) { }

        // WebView2 상태는 WPF HwndHost 체계 밖이라 명시적 Dispose가 권장됨
        try { Browser.Dispose(); }
        catch (Exception) { }
    }

    void OnWindowLoaded(object sender, RoutedEventArgs e) =>
        UiSafeAsync.Run(this, nameof(OnWindowLoaded), OnWindowLoadedAsync, true, "수동 모드");

    async Task OnWindowLoadedAsync()
    {
        try
        {
            // Browser.CoreWebView2 is null until this succeeds, so every subscription and script
            // call below depends on it.
            await Browser.EnsureCoreWebView2Async().ConfigureAwait(true);
        }
        catch (Exception)
        {
            MessageBox.Show(
                this,
                FriendlyExceptionMessage.DescribeEmbeddedBrowserFailure("수동 모드"),
                "수동 모드",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // Setting DialogResult on a modal window already starts closing it; Close() also
            // covers the non-modal case.
            DialogResult = false;
            Close();
            return;
        }

        Browser.CoreWebView2.WebMessageReceived += OnWebMessage;
        Browser.CoreWebView2.NavigationStarting  += OnCoreWebView2NavigationStarting;
        Browser.CoreWebView2.NavigationCompleted += OnCoreWebView2NavigationCompleted;
        Browser.CoreWebView2.FrameCreated        += OnCoreWebView2FrameCreated;
        Browser.CoreWebView2.ScriptDialogOpening += OnCoreWebView2ScriptDialogOpening;
        Browser.CoreWebView2.NewWindowRequested  += OnCoreWebView2NewWindowRequested;
        Browser.CoreWebView2.DownloadStarting    += OnCoreWebView2DownloadStarting;
        Browser.CoreWebView2.ProcessFailed       += OnCoreWebView2ProcessFailed;
        // With the default dialogs turned off, alert, confirm and prompt reach
        // OnCoreWebView2ScriptDialogOpening instead of blocking the page with a native box.
        try { Browser.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false; }
        catch (Exception) { }

        _pickerScript = LoadPickerScript();
        if (string.IsNullOrEmpty(_pickerScript))
        {
            MessageBox.Show(
                this,
                "초기화 파일을 불러오지 못했어요. 앱을 재설치하거나 다시 실행해 주세요.",
                "수동 모드",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            DialogResult = false;
            Close();
            return;
        }

        // Registered before the first Navigate so the first document, and each later one, gets the
        // picker as soon as it is created.
        await Browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(_pickerScript).ConfigureAwait(true);

        // TryRewrite returns null when no rewrite applies; a case-only difference is not treated
        // as a rewrite.
        var startUrl = ManualStartUrlRewrite.TryRewrite(_initialUrl) ?? _initialUrl;
        if (!string.Equals(startUrl, _initialUrl, StringComparison.OrdinalIgnoreCase))
        {
            _listPageUrl = startUrl;
            UrlBox.Text = startUrl;
            ManualAiStatusText.Visibility = Visibility.Visible;
            ManualAiStatusText.Text =
                "네이버 지도 검색 주소는 플레이스 목록(pcmap restaurant/list)으로 바꿔 열었어요. iframe 없이 항목을 잡기 쉽습니다.";
        }

        // Navigates to the rewritten URL when there is one; NavigationStarting sees the same URL,
        // so it does not rewrite it again.
        Browser.CoreWebView2.Navigate(startUrl);
        UpdateStepUi();
        ShowInitialGuidance();
    }
    void ShowInitialGuidance()
    {
        // Notes are joined with blank lines and replace any status text set earlier, such as the
        // rewrite notice; with no notes the status is left alone.
        var notes = new List<string>();
        if (_siteNeedsLogin)
        {
            notes.Add(
                "로그인·CAPTCHA·OAuth·2FA가 필요하면 위 브라우저 창에서 직접 처리해 주세요. " +
                "같은 창에서 항목을 잡으면 로그인 세션이 유지됩니다.");
            notes.Add(
                "CAPTCHA·소셜 로그인이 많은 사이트는 수동 모드가 가장 안정적이에요.");
        }

        if (_analyzeApi == null)
        {
            notes.Add(
                "모두의크롤러 계정에 로그인하지 않아 AI 자동 열 추천이 꺼져 있어요. " +
                "메인 화면에서 로그인하면 1단계에서 행 하나만 찍어도 AI가 열을 자동으로 채워 줍니다. " +
                "지금은 3단계의 「+ 열 추가하기」로 직접 잡아 주세요.");
        }

        if (notes.Count == 0)
        {
            return;
        }

        ManualAiStatusText.Visibility = Visibility.Visible;
        ManualAiStatusText.Text = string.Join("\n\n", notes);
    }

    void OnCoreWebView2ScriptDialogOpening(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2ScriptDialogOpeningEventArgs e)
    {
        try
        {
            // During a crawl every dialog kind is accepted so a site popup cannot stall the loop.
            if (_crawlLoopActive)
            {
                e.Accept();
                CrawlDetailText.Text = "사이트 알림창을 자동으로 닫고 수집을 계속합니다.";
                return;
            }
            // Outside a crawl only alerts are accepted automatically and their text is shown;
            // other kinds are not accepted here.
            if (e.Kind == Microsoft.Web.WebView2.Core.CoreWebView2ScriptDialogKind.Alert)
            {
                e.Accept();
                if (!string.IsNullOrWhiteSpace(e.Message))
                {
                    ManualAiStatusText.Visibility = Visibility.Visible;
                    ManualAiStatusText.Text = "사이트 알림: " + e.Message;
                }
            }
        }
        catch
        {
            // dialog API unavailable on some runtimes — ignore
        }
    }
    void OnCoreWebView2ProcessFailed(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedEventArgs e)
    {
        // The event may arrive off the UI thread, so the handler is queued through the Dispatcher
        // before touching controls.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                if (_crawlLoopActive)
                {
                    // Marks why the loop stopped and cancels it; rows already collected stay in
                    // _crawlAccumulatedRows.
                    _crawlAbortedByProcessFailure = true;
                    try { _crawlCts?.Cancel(); } catch { }
                    CrawlStatusText.Text = "브라우저 엔진 오류로 수집을 멈췄어요";
                    CrawlDetailText.Text =
                        "브라우저 엔진이 다시 시작됐어요. 페이지를 새로고침한 뒤 이어서 진행해 주세요. " +
                        $"지금까지 모은 {_crawlAccumulatedRows.Count:N0}행은 「결과 사용하기」로 가져갈 수 있어요.";
                }
                else
                {
                    ManualAiStatusText.Visibility = Visibility.Visible;
                    ManualAiStatusText.Text =
                        "브라우저 엔진이 다시 시작됐어요. 페이지를 새로고침한 뒤 이어서 진행해 주세요.";
                }

                // 렌더 프로세스가 죽었거나 응답이 없으면 리로드로 복구 시도
                if (e.ProcessFailedKind == Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedKind.RenderProcessExited
                    || e.ProcessFailedKind == Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                {
                    try { Browser.CoreWebView2?.Reload(); } catch (Exception) { }
                }
            }
            catch (Exception) { }
        }));
    }

    void OnCoreWebView2NewWindowRequested(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Recorded for every popup request, even ones that are blocked or opened below.
        _lastPopupUri = e.Uri;
        // 로그인 중에는 팝업(OAuth 창) 허용 — 수집 중에는 다운로드 창 등 차단
        if (_loginGateActive)
        {
            return;
        }

        // Handled with no new window assigned suppresses the popup; during the list phase of a
        // crawl the request is then simply dropped.
        e.Handled = true;
        if (_crawlLoopActive && !_crawlInDetailPhase)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(e.Uri))
        {
            // Outside a crawl, or in its detail phase, the popup's target opens in this same view,
            // so the picker and session stay in one place.
            try { Browser.CoreWebView2?.Navigate(e.Uri); }
            catch { /* ignore */ }
        }
    }
    void OnCoreWebView2DownloadStarting(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2DownloadStartingEventArgs e)
    {
        // Outside a crawl, downloads keep WebView2's default behavior.
        if (!_crawlLoopActive)
        {
            return;
        }

        try
        {
            e.Cancel = true;
            e.Handled = true;
            CrawlDetailText.Text = "파일 다운로드 링크는 열지 않고 URL 값만 유지합니다.";
        }
        catch
        {
            // CoreWebView2DownloadStartingEventArgs API differs by WebView2 runtime version
        }
    }
    void OnCoreWebView2NavigationStarting(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs args)
    {
        // 새 문서가 시작되면 지난 문서에서 재확인해 둔 iframe 경고는 비움
        _lastIframePickWarnUrl = null;

        // Only mirrors the URL into the address box while a rewrite is being issued.
        if (_navigationRewriteInFlight)
        {
            UrlBox.Text = args.Uri;
            return;
        }

        var rewritten = ManualStartUrlRewrite.TryRewrite(args.Uri);
        if (rewritten != null && !string.Equals(rewritten, args.Uri, StringComparison.OrdinalIgnoreCase))
        {
            // Cancels the original navigation and starts the rewritten one; the rewritten URL also
            // becomes the list page URL used later by the crawl.
            args.Cancel = true;
            _navigationRewriteInFlight = true;
            try
            {
                _listPageUrl = rewritten;
                UrlBox.Text = rewritten;
                ManualAiStatusText.Visibility = Visibility.Visible;
                ManualAiStatusText.Text =
                    "네이버 지도·플레이스 주소를 목록 URL(pcmap restaurant/list)로 바꿔 열었어요.";
                Browser.CoreWebView2?.Navigate(rewritten);
            }
            finally
            {
                _navigationRewriteInFlight = false;
            }

            return;
        }

        // Any other navigation goes ahead unchanged; the address box follows it.
        UrlBox.Text = args.Uri;
    }

    // ── 자식 프레임(iframe) 추적 ─────────────────────────────────────────────
    // 피커는 메인 문서 + 자식 프레임에 함께 주입되지만, 프레임은 서로 다른 JS 세계라
    // 수집 루프에서는 어느 프레임에 항목이 있는지 알아야 한다.
    // WebView2 API는 CoreWebView2 생성 스레드에서만 호출돼야 하므로 UI 스레드로 마샬링한다.
    void OnCoreWebView2FrameCreated(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2FrameCreatedEventArgs e)
    {
        var frame = e.Frame;
        // A new frame changes which document might hold the list, so the cached list and detail
        // frames are dropped.
        lock (_childFrameLock) { _childFrames.Add(frame); }
        InvalidateListFrame();
        // The same lock guards removal, because ResolveListFrameAsync and
        // ExecutePickerOnAllFramesAsync may be iterating a copy at that moment.
        frame.Destroyed += (_, _) =>
        {
            lock (_childFrameLock) { _childFrames.Remove(frame); }
            InvalidateListFrame();
        };
        // 피커는 Document Created 전용이라 루트 밖 iframe/shadow DOM은
        // 3단계 진입 후 한 번 더 주입해 둬야 클릭이 잡힌다.
        _ = ApplyPickerModeForStepAsync();
    }

    async System.Threading.Tasks.Task ExecutePickerOnAllFramesAsync(string script)
    {
        if (Browser.CoreWebView2 == null)
        {
            return;
        }

        try
        {
            // The main document runs first; its failure is ignored so child frames still get the
            // script.
            await Browser.CoreWebView2.ExecuteScriptAsync(script).ConfigureAwait(true);
        }
        catch
        {
        }

        List<Microsoft.Web.WebView2.Core.CoreWebView2Frame> snapshot;
        // Copying under the lock keeps the lock from being held across awaits while frames come
        // and go.
        lock (_childFrameLock) { snapshot = _childFrames.ToList(); }
        foreach (var f in snapshot)
        {
            try
            {
                await f.ExecuteScriptAsync(script).ConfigureAwait(true);
            }
            catch
            {
                // 콘텐츠 문서가 아직 없는 프레임은 건너뜀
            }
        }
    }

    void InvalidateListFrame()
    {
        // 프레임 구성이 바뀌면(새 iframe 등장·파괴) 0행 목록 프레임을 다시 찾을 기회를 준다
        _listFrameResolved = false;
        // Resets the cache so the next ResolveListFrameAsync probes again; the detail frame and
        // its scope are cleared too.
        _listFrame = null;
        _detailFrame = null;
        _detailFrameScope = null;
    }

    /// <summary>항목을 메인 문서보다 더 많이 포함한 iframe을 찾는다. 메인 문서가 가장 낫다면 null.</summary>
    async System.Threading.Tasks.Task<Microsoft.Web.WebView2.Core.CoreWebView2Frame?> ResolveListFrameAsync()
    {
        if (Browser.CoreWebView2 == null)
        {
            return null;
        }

        // The cache is trusted only while the cached frame is still in _childFrames; a destroyed
        // frame leads to a fresh probe.
        if (_listFrameResolved)
        {
            if (_listFrame == null)
            {
                return null;
            }

            lock (_childFrameLock)
            {
                if (_childFrames.Contains(_listFrame))
                {
                    return _listFrame;
                }
            }
        }

        _listFrameResolved = true;
        _listFrame = null;

        // Without an item selector nothing can be counted, so the main document is used.
        if (string.IsNullOrEmpty(_itemSelector))
        {
            return null;
        }

        // JSON-serializing the selector makes it a quoted JS string literal, so quotes in the
        // selector cannot break the script.
        var selectorJson = JsonSerializer.Serialize(_itemSelector);
        // Score is rows times 10 plus one for a pagination container plus one for number-only
        // links: 12 rows with both gives 122, 3 rows with both at most 32, and a script error
        // gives -1.
        var probe =
            "(function(){ try {\r\n" +
            $"                var rows = document.querySelectorAll({selectorJson}).length;\r\n" +
            "                var pag = document.querySelector('.Pagination,.pagination,[class*=\"pagination\" i],[class*=\"paging\" i],[class*=\"pager\" i]') ? 1 : 0;\r\n" +
            "                var nums = 0;\r\n" +
            "                try {\r\n" +
            "                    var seen = new Set();\r\n" +
            "                    document.querySelectorAll('a,button,[role=button],[role=link]').forEach(function(n) {\r\n" +
            "                        var t = (n.textContent || '').trim();\r\n" +
            "                        if (!/^\\d{1,4}$/.test(t)) return;\r\n" +
            "                        var c = n.closest('.Pagination,.pagination,[class*=\"pagination\" i],[class*=\"paging\" i],[class*=\"pager\" i]') || n.parentElement;\r\n" +
            "                        if (c) seen.add(c);\r\n" +
            "                    });\r\n" +
            "                    nums = seen.size >= 1 ? 1 : 0;\r\n" +
            "                } catch(e) {}\r\n" +
            "                return rows * 10 + pag + nums;\r\n" +
            "            } catch(e) { return -1; } })()";

        int bestScore;
        try
        {
            var raw = await Browser.CoreWebView2.ExecuteScriptAsync(probe).ConfigureAwait(true);
            bestScore = ParseFrameScore(raw);
        }
        catch
        {
            // A failed main-document probe scores 0, so any child frame with at least one matching
            // row, scoring 10 or more, beats it.
            bestScore = 0;
        }

        CoreWebView2Frame? best = null;
        List<CoreWebView2Frame> snapshot;
        lock (_childFrameLock) { snapshot = _childFrames.ToList(); }
        foreach (var frame in snapshot)
        {
            try
            {
                var raw = await frame.ExecuteScriptAsync(probe).ConfigureAwait(true);
                var score = ParseFrameScore(raw);
                // Strictly greater, so on a tie the main document or the earlier frame wins.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = frame;
                }
            }
            catch
            {
                // 콘텐츠 문서가 아직 없는 프레임은 건너뜀
            }
        }

        // Caches the winner; null means the main document had the best score.
        _listFrame = best;
        return best;
    }

    static int ParseFrameScore(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return 0;
        }

        // ExecuteScriptAsync returns JSON, so a number may come back quoted; outer quotes are
        // stripped, and anything that is not an integer scores 0.
        return int.TryParse(raw.Trim().Trim('"'), out var n) ? n : 0;
    }

    async System.Threading.Tasks.Task<string> ExecuteOnListFrameAsync(string script)
    {
        if (Browser.CoreWebView2 == null)
        {
            return string.Empty;
        }

        // Resolves the frame with the most list items and hands it, null when the main document is
        // best, to ExecuteOnFrameAsync.
        var frame = await ResolveListFrameAsync().ConfigureAwait(true);
        return await ExecuteOnFrameAsync(frame, script).ConfigureAwait(true);
    }
}
