/*
 * Drives the main window of a desktop page-scraping app. A URL is opened in a browser through
 * PlaywrightHost, and a snapshot of the page is sent to a server analyzer. The returned selectors
 * are checked on the live page and turned into preview rows, and CrawlEngine then collects the
 * full results, which can be exported or uploaded. The Step property moves through 0 (idle), 1
 * (analyzing), 2 (results shown), 3 (crawling) and 4 (collected). Auto analysis, manual selection
 * and project loading each fill the shared `_rules` recipe and `_lastHost`, and both must be set
 * before a crawl can start. `IsBusy` and the `_exportInFlight` counter gate overlapping work, and
 * `_shutdownCoopCts` cancels long tasks when the app closes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Playwright;
using VallaTec.Ai;
using VallaTec.App.Services;
using VallaTec.App.Views;
using VallaTec.Core;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using System.Linq;
using Microsoft.Win32;
using VallaTec.Export;
using VallaTec.Licensing;
using VallaTec.Session;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Exporters = VallaTec.Export.Exporters;

namespace VallaTec.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Collaborators passed in through the constructor; none of them is reassigned afterwards.
    /// </summary>
    private readonly PlaywrightHost _playwright;
    private readonly DomPreprocessor _preprocessor;
    private readonly SelectorValidator _validator;
    private readonly CrawlEngine _engine;
    private readonly AnalyzeApiClient _api;
    private readonly LicenseClient _license;
    private readonly UserMessages _msg;
    private readonly SessionStore _sessions;
    private readonly AuthCredentialStore _authStore;
    private readonly CrawlPaceSettings _pace;
    private readonly CrawlProjectStore _projects;
    /// <summary>
    /// Starts at MinValue so the first non-forced quota refresh always passes the 60-second
    /// throttle. It is stamped only after a successful fetch, so a failed fetch is retried on the
    /// next call.
    /// </summary>
    private DateTimeOffset _lastQuotaRefreshAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Signature of the last dataset the server accepted; SaveCurrentResultsToServerAsync skips an
    /// identical upload. AnalyzeAsync and LoadProjectIntoUi reset it to null, so a fresh run
    /// uploads again even when its data matches the previous run.
    /// </summary>
    private string? _lastServerSaveSignature;
    /// <summary>When true, do not auto-open detail analysis (e.g. loading a saved project).</summary>
    private bool _suppressScopeDetailAnalyze;

    /// <summary>
    /// Each [ObservableProperty] field generates a public property with change notification, plus
    /// the partial On…Changed hooks that are implemented further down.
    /// </summary>
    [ObservableProperty] private string _url = string.Empty;
    [ObservableProperty] private string _extractHint = string.Empty;
    [ObservableProperty] private bool _needsLogin;
    [ObservableProperty] private bool _saveSession;

    /// <summary>
    /// Turning login on makes saving the session the default; turning it off drops any pending
    /// login wait. The derived visibility flags are then refreshed.
    /// </summary>
    partial void OnNeedsLoginChanged(bool value)
    {
        if (value)
        {
            // OneShot and SaveSession exclude each other (OnOneShotChanged clears SaveSession), so
            // enabling login while one-shot is set must not switch saving back on.
            if (!OneShot)
                SaveSession = true;
        }
        else
            AwaitingSiteLogin = false;

        // The login-related flags are plain computed getters with no notification of their own, so
        // each input change has to raise them by hand.
        NotifyLoginOptionUi();
    }

    /// <summary>
    /// Mode holds either "auto" or "manual"; the [NotifyPropertyChangedFor] on `_mode` raises these
    /// two flags.
    /// </summary>
    public bool IsAutoMode => Mode == "auto";
    public bool IsManualMode => Mode == "manual";

    /// <summary>Login-required sites — offer saving the login session for later runs.</summary>
    public bool ShowSaveSessionToggle => NeedsLogin && !OneShot;

    /// <summary>
    /// The one-shot option is offered whenever login is on, while the save toggle further up is
    /// hidden once one-shot is chosen.
    /// </summary>
    public bool ShowOneShotToggle => NeedsLogin;

    /// <summary>Whether the site login session is saved on this PC after a run.</summary>
    public bool CanPersistSiteSession => NeedsLogin && SaveSession && !OneShot;

    /// <summary>
    /// The "login done" buttons appear only in auto mode while a browser window is waiting for the
    /// user to log in.
    /// </summary>
    public bool ShowLoginDoneActions => AwaitingSiteLogin && IsAutoMode;

    /// <summary>
    /// In manual mode with login on, the UI recommends the manual path; in auto mode, the hint to
    /// switch is shown only while no login wait is pending.
    /// </summary>
    public bool ShowManualLoginRecommend => NeedsLogin && IsManualMode;
    public bool ShowAutoManualSwitchHint => NeedsLogin && IsAutoMode && !AwaitingSiteLogin;

    /// <summary>
    /// In manual mode the plan and scope cards disappear once results are collected (Step 4); in
    /// auto mode they always show.
    /// </summary>
    public bool ShowPlanAndScopeCards => !IsManualMode || Step < 4;

    /// <summary>
    /// Number shown on the results section badge. Auto mode at any step gives 4, and manual mode
    /// before Step 4 also gives 4. Manual mode at Step 4 gives 2, because the plan cards above are
    /// hidden and the results become the second visible section.
    /// </summary>
    public int ResultsStepBadgeNumber => !IsManualMode || Step < 4 ? 4 : 2;

    /// <summary>
    /// Combines the result stage (Step ≥ 2) with the card rule above; OnModeChanged and
    /// OnStepChanged raise it because it has no notification of its own.
    /// </summary>
    public bool ShowAutoModePlanCards => IsResultStageVisible && ShowPlanAndScopeCards;
    [ObservableProperty] private bool _oneShot;
    [ObservableProperty] private bool _awaitingSiteLogin;
    /// <summary>
    /// Step's [NotifyPropertyChangedFor] covers the simple step flags; OnStepChanged raises the
    /// mode-dependent ones.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsIdle), nameof(IsAnalyzing), nameof(IsResultStageVisible), nameof(IsCrawling), nameof(IsStep1Working))] private int _step;
    public bool IsIdle => Step == 0;
    public bool IsAnalyzing => Step == 1;
    /// <summary>
    /// Depends on both Step and IsBusy, which is why both `_step` and `_isBusy` list it in their
    /// notifications.
    /// </summary>
    public bool IsStep1Working => Step == 1 && IsBusy;
    /// <summary>Shown once analysis has finished (step 2 and later).</summary>
    public bool IsResultStageVisible => Step >= 2;
    public bool IsCrawling => Step == 3;
    /// <summary>
    /// Set once in the constructor from configuration and never changed.
    /// </summary>
    public string AppVersionLabel { get; }
    /// <summary>Long-running exports and uploads; cancelled when the app is closing.</summary>
    public CancellationToken ShutdownCooperationToken => _shutdownCoopCts.Token;
    [ObservableProperty] private bool _hasError;
    /// <summary>
    /// Busy marks analysis, detail analysis, crawling and manual mode. Many commands refuse to
    /// start while it is set, and it also feeds CanSaveToDisk through OnIsBusyChanged.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsStep1Working))] private bool _isBusy;
    [ObservableProperty] private bool _isLoggedIn;
    [ObservableProperty] private bool _hasPreview;
    [ObservableProperty] private bool _detailAvailable;
    [ObservableProperty] private double _confidence;
    /// <summary>
    /// The default of 20 is overwritten in the constructor from configuration; OnMaxPagesChanged
    /// keeps the value between 1 and 500 and within the plan's cap.
    /// </summary>
    [ObservableProperty] private int _maxPages = 20;
    /// <summary>
    /// Initial default only; the constructor copies the persisted pace setting, and
    /// OnPageDelaySecondsChanged writes every change back to it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PageDelayHint))] private double _pageDelaySeconds = CrawlPaceSettings.DefaultPageDelaySeconds;
    [ObservableProperty] private int _previewRowCount;
    [ObservableProperty] private int _foundItemCount;
    [ObservableProperty] private bool _isDetailAnalyzing;
    [ObservableProperty] private bool _detailAnalyzed;
    [ObservableProperty] private int _progressPage;
    [ObservableProperty] private int _progressRows;

    /// <summary>
    /// Quota summary text; it is empty while logged out, during a refresh, or when the refresh was
    /// skipped before any success.
    /// </summary>
    [ObservableProperty] private string _quotaHint = "";

    /// <summary>
    /// Either "list" or "list_and_detail". Switching to the latter opens a detail page for analysis
    /// unless `_suppressScopeDetailAnalyze` is set.
    /// </summary>
    [ObservableProperty] private string _scopeMode = "list";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsAutoMode), nameof(IsManualMode))] private string _mode = "auto";
    /// <summary>
    /// Fixed user-facing note about the limits of a saved login session.
    /// </summary>
    public string SessionLimitationHint { get; } = "저장된 로그인 세션은 사이트·보안 설정에 따라 만료될 수 있어요. CAPTCHA·2FA·OAuth는 브라우저 창에서 직접 처리해야 합니다.";
    [ObservableProperty] private string _stage = "준비됨";
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _accountLabel = "로그인 필요";
    [ObservableProperty] private string _pageTypeLabel = string.Empty;
    [ObservableProperty] private string _paginationFriendly = string.Empty;
    [ObservableProperty] private string _detailFriendly = string.Empty;
    [ObservableProperty] private string _analyzeReason = string.Empty;
    [ObservableProperty] private string _crawlPlanHint = string.Empty;
    [ObservableProperty] private string _detailAnalysisStatus = string.Empty;
    /// <summary>
    /// Rows store cells under each column's StorageKey rather than its display name, so two columns
    /// with the same name never overwrite each other's cells. Preview holds at most 12 sample rows;
    /// FullResults holds crawl or manual results.
    /// </summary>
    public ObservableCollection<PreviewColumn> Columns { get; } = new();
    public ObservableCollection<PreviewRow> Preview { get; } = new();
    public ObservableCollection<PreviewRow> FullResults { get; } = new();
    /// <summary>
    /// Current extraction recipe. It is set by auto analysis, manual selection or project load,
    /// cleared by Reset, and required by crawling and detail analysis.
    /// </summary>
    private AnalyzeResponse? _rules;
    /// <summary>
    /// Host of the analyzed URL; it keys the browser context and saved sessions. A crawl refuses to
    /// start while it is null or empty.
    /// </summary>
    private string? _lastHost;
    /// <summary>
    /// Page left open so the user can log in. CloseAnalyzePageIfDoneAsync closes it at the end of
    /// the next analysis attempt.
    /// </summary>
    private IPage? _siteLoginPage;
    /// <summary>
    /// Cancellation for the running crawl only. A new source is created for each crawl, and
    /// CancelCrawl or shutdown cancels it.
    /// </summary>
    private CancellationTokenSource? _crawlCts;
    /// <summary>
    /// Hosts where the user has already confirmed a site login in this session, compared
    /// case-insensitively. Login-wall detection during a crawl, a failed confirmation and Reset
    /// remove entries.
    /// </summary>
    private readonly HashSet<string> _siteLoginAcknowledgedHosts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cancels AI requests, uploads, image downloads and usage events when
    /// PrepareApplicationShutdown runs.
    /// </summary>
    private readonly CancellationTokenSource _shutdownCoopCts = new();
    /// <summary>
    /// 0 when idle and 1 while an export runs. It is changed only through Interlocked and read with
    /// Volatile, acting as a one-at-a-time gate.
    /// </summary>
    private int _exportInFlight;

    /// <summary>
    /// Computed from the plain int gate, so every change must be followed by
    /// NotifyExportGateChanged.
    /// </summary>
    public bool IsExportInProgress => Volatile.Read(ref _exportInFlight) != 0;

    /// <summary>
    /// Logout asks for stronger confirmation while this is true.
    /// </summary>
    public bool NeedsCloseConfirmation => IsBusy || IsExportInProgress;

    public bool CanSaveToDisk => !IsBusy && !IsExportInProgress;

    /// <summary>
    /// Raises the two gate-derived properties, because changes to `_exportInFlight` produce no
    /// notification on their own.
    /// </summary>
    private void NotifyExportGateChanged()
    {
        OnPropertyChanged(nameof(IsExportInProgress));
        OnPropertyChanged(nameof(CanSaveToDisk));
    }

    /// <summary>
    /// Stores the services, then loads the version label, default page limit and page delay. It
    /// refreshes the account state and hooks the collection change events.
    /// </summary>
    public MainViewModel(
        IConfiguration config,
        PlaywrightHost playwright,
        DomPreprocessor preprocessor,
        SelectorValidator validator,
        CrawlEngine engine,
        AnalyzeApiClient api,
        LicenseClient license,
        UserMessages msg,
        SessionStore sessions,
        AuthCredentialStore authStore,
        CrawlPaceSettings pace,
        CrawlProjectStore projects)
    {
        _playwright = playwright;
        _preprocessor = preprocessor;
        _validator = validator;
        _engine = engine;
        _api = api;
        _license = license;
        _msg = msg;
        _sessions = sessions;
        _authStore = authStore;
        _pace = pace;
        _projects = projects;
        // Version text comes from configuration through a helper.
        AppVersionLabel = AppVersionInfo.DisplayLabel(config);
        // Uses the App:DefaultMaxPages setting, or 20 if it is absent. The assignment runs
        // OnMaxPagesChanged, which clamps it to 1–500 and to the plan cap once the license state
        // is known.
        MaxPages = config.GetValue("App:DefaultMaxPages", 20);
        // Copies the stored delay back into the bound property. OnPageDelaySecondsChanged then
        // writes the same value to `_pace`.
        PageDelaySeconds = _pace.PageDelaySeconds;
        // Fills IsLoggedIn and AccountLabel from the license client before the window first binds.
        RefreshAccount();
        // ResultCountLabel is computed from the collection counts, so any add or clear on either
        // collection must re-raise it.
        Preview.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ResultCountLabel));
        FullResults.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ResultCountLabel));
    }

    /// <summary>
    /// Prefers the full result count, formatted with thousands separators (1234 rows shows as
    /// 1,234). Otherwise it shows the preview count together with the 12-row preview limit.
    /// </summary>
    public string ResultCountLabel => FullResults.Count > 0
        ? $"전체 {FullResults.Count:N0}행"
        : $"미리보기 {Preview.Count}행 (최대 12)";

    /// <summary>Plain-language description of the page delay setting.</summary>
    public string PageDelayHint => PageDelaySeconds <= 0
        ? "대기 없이 바로 다음 페이지로 넘어가요. 차단·오류가 나면 1초 이상으로 늘려 보세요."
        : $"페이지를 넘기거나 상세 페이지를 열 때마다 약 {PageDelaySeconds:0.#}초 쉬어요. 사이트에 부담을 줄이는 설정이에요.";

    /// <summary>
    /// Re-reads the account state and then, at most once every 60 seconds unless `force` is set,
    /// fetches the monthly quota. It rebuilds QuotaHint from that quota and lowers MaxPages to the
    /// plan cap.
    /// </summary>
    public async Task RefreshQuotaFromServerAsync(
        CancellationToken cancellationToken = default,
        bool force = false)
    {
        RefreshAccount();
        if (!_license.IsLoggedIn)
        {
            QuotaHint = "";
            return;
        }

        // Throttle example: after a successful refresh at 10:00:00, a non-forced call at 10:00:30
        // returns at once and keeps the old hint; a call at 10:01:05 fetches again.
        if (!force && DateTimeOffset.UtcNow - _lastQuotaRefreshAt < TimeSpan.FromSeconds(60))
            return;

        // The hint is blanked while the fetch runs, so stale numbers never show next to a new
        // request.
        QuotaHint = "";
        // A caller that passes no token (CancellationToken.None equals default) still gets
        // cancellation on app shutdown.
        var token = cancellationToken == CancellationToken.None
            ? _shutdownCoopCts.Token
            : cancellationToken;

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the bound properties set
            // afterwards require. A false result means the quota could not be read.
            if (!await _license.RefreshMonthlyQuotaAsync(token).ConfigureAwait(true))
            {
                QuotaHint = "호출량 정보를 불러오지 못했어요. 네트워크가 불안정하면 임시 한도가 적용될 수 있어요.";
                return;
            }

            // The timestamp is recorded only on success, and the plan cap is applied right away so
            // the page limit reflects the refreshed plan.
            _lastQuotaRefreshAt = DateTimeOffset.UtcNow;
            ClampMaxPagesToPlan();

            // The pages part of the hint: either unlimited or the plan's cap.
            var pagesLabel = _license.ListPagesUnlimited
                ? "목록 최대 페이지 무제한"
                : $"목록 최대 {_license.MaxListPagesCap}페이지";
            QuotaHint = _license.AiQuotaUnlimited
                ? $"AI 호출 {_license.MonthlyAiUsed:N0}회 ({pagesLabel})"
                : $"AI 호출 {_license.MonthlyAiUsed:N0} / {_license.MonthlyAiAllowance:N0}회 (남음 {_license.MonthlyAiRemaining:N0}) · {pagesLabel}";

            // Plans without cloud save get an extra note; SaveCurrentResultsToServerAsync checks
            // the same flag before uploading.
            if (!_license.CloudSaveAllowed)
                QuotaHint += " · 무료 플랜: 웹(마이페이지) 백업 없음";
        }
        catch (Exception)
        {
            // Any failure, including cancellation, ends in the same network warning instead of
            // propagating.
            QuotaHint = "호출량 정보를 불러오지 못했어요. 네트워크가 불안정하면 임시 한도가 적용될 수 있어요.";
        }
    }

    /// <summary>
    /// Lowers MaxPages to the plan cap only. It does nothing for unlimited plans or for a missing
    /// or non-positive cap, and it never raises the value.
    /// </summary>
    private void ClampMaxPagesToPlan()
    {
        if (_license.ListPagesUnlimited)
            return;

        // A null cap or a cap of 0 or less counts as no cap.
        if (_license.MaxListPagesCap is not int cap || cap <= 0)
            return;

        if (MaxPages > cap)
            MaxPages = cap;
    }

    /// <summary>
    /// Clamps each new value to 1–500 and then to the plan cap. Each clamp assigns MaxPages, which
    /// runs this hook again with the corrected value, so the early returns leave the rest of the
    /// work to that nested call. Example with a cap of 50 and input 800: 800 becomes 500, the
    /// nested call turns 500 into 50, and the call with 50 passes every check and refreshes the
    /// plan hint.
    /// </summary>
    partial void OnMaxPagesChanged(int value)
    {
        var n = value;
        if (n < 1)
        {
            MaxPages = 1;
            return;
        }

        // 500 is the absolute upper limit, even on unlimited plans.
        if (n > 500)
        {
            MaxPages = 500;
            return;
        }

        // The cap is checked again here because it may have changed since the last refresh.
        if (!_license.ListPagesUnlimited && _license.MaxListPagesCap is int cap && cap > 0 && n > cap)
        {
            MaxPages = cap;
            return;
        }

        // The plan hint is only meaningful once an analysis has found rows per page.
        if (FoundItemCount > 0)
            UpdateCrawlPlanHint(FoundItemCount);
    }

    /// <summary>
    /// Stores the delay in the shared pace settings. If the stored value differs from the one
    /// entered by more than 0.0001, it is written back to the property. That assignment runs this
    /// hook once more with a matching value, which stops the loop.
    /// </summary>
    partial void OnPageDelaySecondsChanged(double value)
    {
        _pace.SetSeconds(value);
        if (Math.Abs(PageDelaySeconds - _pace.PageDelaySeconds) > 0.0001)
            PageDelaySeconds = _pace.PageDelaySeconds;
    }

    /// <summary>
    /// Choosing one-shot turns off session saving so the two options never both apply.
    /// </summary>
    partial void OnOneShotChanged(bool value)
    {
        if (value)
            SaveSession = false;
        NotifyLoginOptionUi();
    }

    /// <summary>
    /// Only the derived visibility flags depend on SaveSession.
    /// </summary>
    partial void OnSaveSessionChanged(bool value) => NotifyLoginOptionUi();

    /// <summary>
    /// The plan cards, badge number and login hints all depend on Mode, so each one is raised here.
    /// </summary>
    partial void OnModeChanged(string value)
    {
        OnPropertyChanged(nameof(ShowPlanAndScopeCards));
        OnPropertyChanged(nameof(ResultsStepBadgeNumber));
        OnPropertyChanged(nameof(ShowAutoModePlanCards));
        NotifyLoginOptionUi();
    }

    /// <summary>
    /// Raises the Step-dependent properties that `_step`'s attribute does not cover.
    /// </summary>
    partial void OnStepChanged(int value)
    {
        OnPropertyChanged(nameof(ShowPlanAndScopeCards));
        OnPropertyChanged(nameof(ResultsStepBadgeNumber));
        OnPropertyChanged(nameof(ShowAutoModePlanCards));
    }

    /// <summary>
    /// CanSaveToDisk depends on IsBusy as well as the export gate.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanSaveToDisk));

    /// <summary>
    /// Central refresh for every computed login option; it is called from each input's change hook.
    /// </summary>
    private void NotifyLoginOptionUi()
    {
        OnPropertyChanged(nameof(ShowSaveSessionToggle));
        OnPropertyChanged(nameof(CanPersistSiteSession));
        OnPropertyChanged(nameof(ShowOneShotToggle));
        OnPropertyChanged(nameof(ShowAutoManualSwitchHint));
        OnPropertyChanged(nameof(ShowManualLoginRecommend));
        OnPropertyChanged(nameof(ShowLoginDoneActions));
    }

    partial void OnAwaitingSiteLoginChanged(bool value) => NotifyLoginOptionUi();

    /// <summary>
    /// Picking "list_and_detail" in the UI starts a background detail analysis. Code that sets
    /// ScopeMode itself raises `_suppressScopeDetailAnalyze` first so no browser is opened.
    /// </summary>
    partial void OnScopeModeChanged(string value)
    {
        if (_suppressScopeDetailAnalyze)
            return;
        if (value == "list_and_detail")
            RunAnalyzeDetailForScopeChangeFireAndForget();
    }

    /// <summary>Avoid async void: failures land on the task and are swallowed there.</summary>
    private void RunAnalyzeDetailForScopeChangeFireAndForget() =>
        _ = RunAnalyzeDetailForScopeChangeAsync();

    /// <summary>
    /// Runs detail analysis without `force`, so it is skipped when the detail fields are already
    /// analyzed. AnalyzeDetailIfNeededAsync reports its own errors through DetailAnalysisStatus;
    /// this catch only keeps any remaining exception off the discarded task.
    /// </summary>
    private async Task RunAnalyzeDetailForScopeChangeAsync()
    {
        try
        {
            await AnalyzeDetailIfNeededAsync(force: false).ConfigureAwait(true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Mirrors the license client's login state into the bound properties. A null email falls back
    /// to a generic "logged in" label, and logging out clears the quota text.
    /// </summary>
    public void RefreshAccount()
    {
        IsLoggedIn = _license.IsLoggedIn;
        AccountLabel = IsLoggedIn ? (_license.Email ?? "로그인됨") : "로그인 필요";
        if (!IsLoggedIn)
            QuotaHint = "";
    }

    /// <summary>Cancels running crawls and cooperative work when the app is closing.</summary>
    public void PrepareApplicationShutdown()
    {
        // Cancels the current crawl, if any, and all shared cooperative work. Exceptions from
        // cancellation are swallowed so shutdown always continues.
        try
        {
            // `_crawlCts` is null until the first crawl starts.
            _crawlCts?.Cancel();
            _shutdownCoopCts.Cancel();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Asks for confirmation, with a stronger warning while work or an export is running; both
    /// dialogs default to No. It then clears the license session and the stored credentials and
    /// resets the status text.
    /// </summary>
    [RelayCommand]
    private void Logout()
    {
        if (NeedsCloseConfirmation)
        {
            var w = MessageBox.Show(
                Application.Current?.MainWindow,
                "지금 분석·수집 또는 파일 저장이 진행 중이에요. 이때 로그아웃하면 작업이 중단되거나 오류가 날 수 있어요.\n\n가능하면 작업이 끝난 뒤 로그아웃해 주세요.\n\n그래도 로그아웃할까요?",
                "로그아웃",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (w != MessageBoxResult.Yes)
                return;
        }
        else
        {
            var w = MessageBox.Show(
                Application.Current?.MainWindow,
                "로그아웃할까요? 이 PC에 저장된 자동 로그인 정보도 함께 지워져요.\n\n화면에 보이는 표는 그대로 남지만, 파일로 아직 저장하지 않았다면 지금 저장해 두는 것이 안전해요.",
                "로그아웃",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (w != MessageBoxResult.Yes)
                return;
        }

        // Order matters: the license client logs out before RefreshAccount reads its state, so the
        // label switches to "login required".
        _license.Logout();
        _authStore.Clear();
        RefreshAccount();
        // Clears the quota text explicitly, in addition to the clearing RefreshAccount does on
        // logout.
        QuotaHint = "";
        Stage = "준비됨";
        StatusMessage = "로그아웃했어요.";
        ClearError();
    }

    [RelayCommand]
    private async Task AnalyzeAsync()
    {
        ClearError();
        // Analysis talks to the server, so a license login is required before anything else runs.
        if (!_license.IsLoggedIn)
        {
            ShowError("먼저 로그인해 주세요. 오른쪽 위의 「로그인」을 눌러 이메일과 비밀번호를 입력해 주세요.");
            return;
        }

        // Refreshes the quota (throttled) first so MaxPages already respects the plan cap when
        // results appear.
        await RefreshQuotaFromServerAsync().ConfigureAwait(true);

        // Only absolute URLs pass; for example "example.com/list" without a scheme fails TryCreate
        // and shows the example format.
        if (string.IsNullOrWhiteSpace(Url) || !Uri.TryCreate(Url, UriKind.Absolute, out var uri))
        {
            ShowError("올바른 URL을 입력해주세요. 예: https://example.com/list");
            return;
        }

        // Manual mode takes a separate dialog-based path and leaves the current results alone
        // until it succeeds.
        if (IsManualMode)
        {
            await StartManualModeAsync(uri).ConfigureAwait(true);
            return;
        }

        // Clears previous results before a new auto analysis. With the signature reset, the next
        // upload is not skipped as a duplicate.
        IsBusy = true;
        Step = 1;

        HasPreview = false;
        Preview.Clear();
        FullResults.Clear();
        Columns.Clear();
        // A pending login wait from an earlier attempt is cancelled; CloseAnalyzePageIfDoneAsync
        // closes its page at the end of this call.
        _lastServerSaveSignature = null;
        AwaitingSiteLogin = false;

        IPage? page = null;
        try
        {
            _lastHost = uri.Host;
            // Sites that need a login are opened in a visible browser so the user can sign in
            // there.
            var useHeaded = NeedsLogin;

            Stage = "브라우저 준비 중";
            StatusMessage = useHeaded
                ? "로그인용 브라우저 창을 준비하는 중이에요."
                : "브라우저를 준비하는 중이에요.";
            // Makes sure a browser with the requested visibility is running before a context is
            // requested.
            await _playwright.EnsureAsync(headless: !useHeaded).ConfigureAwait(true);

            // The context is keyed by host, and ConfirmSiteLoginAsync, detail analysis and the
            // crawl all ask for a context by the same host.
            var ctx = await _playwright.GetOrCreateContextAsync(uri.Host, headless: !useHeaded).ConfigureAwait(true);
            page = await ctx.NewPageAsync().ConfigureAwait(true);

            Stage = "페이지 여는 중";
            StatusMessage = "페이지를 열고 HTML을 읽어 오는 중이에요.";
            // Waits for the load event for up to 30 seconds. A timeout throws and is turned into a
            // friendly message in the catch below.
            await page.GotoAsync(Url, new PageGotoOptions
            {
                WaitUntil = WaitUntilState.Load,
                Timeout = 30000,
            }).ConfigureAwait(true);

            // If the user still has to log in, the method stops here with Step 0 and Busy cleared
            // so the "login done" button can be pressed. The page stays open because the finally
            // block keeps it while AwaitingSiteLogin is true.
            if (NeedsLogin && await ShouldWaitForSiteLoginAsync(uri.Host, page).ConfigureAwait(true))
            {
                Stage = "로그인 대기";
                StatusMessage = "열린 브라우저 창에서 로그인한 뒤 아래 「로그인 완료」를 눌러 주세요.";
                AwaitingSiteLogin = true;
                IsBusy = false;
                Step = 0;
                return;
            }

            // The sanitizer result is used only to tell the user that part of the goal text was
            // ignored; the pipeline applies the sanitized goal through NormalizeExtractionGoal.
            if (ExtractionGoalSanitizer.Sanitize(ExtractHint).WasRejected)
                StatusMessage = "추출 목표에 페이지 구조와 무관한 지시가 있어 무시하고 분석합니다.";

            await RunAutoAnalysisPipelineAsync(page, ctx, uri).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Stage still holds the step that failed, so the message can name it.
            ShowError(FriendlyAnalyzeException(ex, Stage));
            Step = 0;
        }
        finally
        {
            // Runs on every exit path. It closes the page unless it is the one left open for
            // login, and it clears Busy last.
            await CloseAnalyzePageIfDoneAsync(page).ConfigureAwait(true);
            IsBusy = false;
        }
    }

    /// <summary>
    /// Hands over the page kept for login. For example, suppose analysis left page A waiting and
    /// ConfirmSiteLoginAsync opens page B. If the login then succeeds, A and B are both closed and
    /// the field becomes null. If the user is still on the login screen, A is closed and B is kept.
    /// </summary>
    private async Task CloseAnalyzePageIfDoneAsync(IPage? page)
    {
        // 로그인 대기로 열어 둔 이전 페이지는 다음 분석이 끝날 때 닫아요.
        var earlierLoginPage = _siteLoginPage;
        // The field is updated before anything is closed, so it never points at a page that was
        // just closed.
        _siteLoginPage = AwaitingSiteLogin ? page : null;
        if (earlierLoginPage is not null && earlierLoginPage != page)
        {
            try { await earlierLoginPage.CloseAsync().ConfigureAwait(true); }
            catch (Exception)
            {
            }
        }

        // No page was created, or the page is the one the user is logging in on.
        if (page is null || AwaitingSiteLogin)
            return;

        try { await page.CloseAsync().ConfigureAwait(true); }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Handles the user's "login done" action. It marks the host as confirmed, reopens the URL in a
    /// visible browser and runs the full auto analysis if the login wall is gone.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmSiteLoginAsync()
    {
        ClearError();
        if (string.IsNullOrWhiteSpace(Url) || !Uri.TryCreate(Url, UriKind.Absolute, out var uri))
        {
            ShowError("올바른 URL을 입력해 주세요.");
            return;
        }

        _lastHost = uri.Host;
        // The confirmation lets later AnalyzeAsync calls for this host skip the login wait.
        _siteLoginAcknowledgedHosts.Add(uri.Host);
        AwaitingSiteLogin = false;
        IsBusy = true;
        Step = 1;

        IPage? page = null;
        try
        {
            // Always visible here, because the user has just logged in through a visible window.
            await _playwright.EnsureAsync(headless: false).ConfigureAwait(true);
            var ctx = await _playwright.GetOrCreateContextAsync(uri.Host, headless: false).ConfigureAwait(true);
            page = await ctx.NewPageAsync().ConfigureAwait(true);

            await page.GotoAsync(Url, new PageGotoOptions
            {
                WaitUntil = WaitUntilState.Load,
                Timeout = 30000,
            }).ConfigureAwait(true);

            // Still on a login screen: it returns to waiting and withdraws the confirmation so the
            // next analysis asks again.
            if (await SiteLoginChecker.PageLooksLikeLoginAsync(page).ConfigureAwait(true))
            {
                AwaitingSiteLogin = true;
                Stage = "로그인 대기";
                StatusMessage = "아직 로그인 화면으로 보여요. 브라우저 창에서 로그인을 마친 뒤 다시 「로그인 완료」를 눌러 주세요.";
                _siteLoginAcknowledgedHosts.Remove(uri.Host);
                Step = 0;
                return;
            }

            // Saves the session as soon as the login is confirmed, before the slower analysis; the
            // pipeline saves it again when it finishes.
            await PersistSiteSessionIfNeededAsync(uri.Host, ctx).ConfigureAwait(true);
            await RunAutoAnalysisPipelineAsync(page, ctx, uri).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowError(FriendlyAnalyzeException(ex, Stage));
            Step = 0;
        }
        finally
        {
            await CloseAnalyzePageIfDoneAsync(page).ConfigureAwait(true);
            IsBusy = false;
        }
    }

    /// <summary>
    /// Switches to manual mode; the next Analyze command then opens the manual selection window.
    /// </summary>
    [RelayCommand]
    private void SwitchToManualForLogin()
    {
        Mode = "manual";
        StatusMessage = "수동 모드로 전환했어요. CAPTCHA·OAuth·2FA가 있는 사이트는 이 방식이 더 안정적이에요.";
        ClearError();
    }

    /// <summary>
    /// Decides whether AnalyzeAsync should pause for a login. Confirmed hosts never wait. A saved
    /// session with no login wall marks the host as confirmed and does not wait. A visible login
    /// wall always waits. Otherwise the method waits only when no session is saved. For example, a
    /// first visit with no saved session to a page that does not look like a login form still
    /// waits.
    /// </summary>
    private async Task<bool> ShouldWaitForSiteLoginAsync(string host, IPage page)
    {
        if (_siteLoginAcknowledgedHosts.Contains(host))
            return false;

        // A saved session counts only when the page it produced is not itself a login form.
        if (_sessions.Exists(host) && !await SiteLoginChecker.PageLooksLikeLoginAsync(page).ConfigureAwait(true))
        {
            _siteLoginAcknowledgedHosts.Add(host);
            return false;
        }

        if (await SiteLoginChecker.PageLooksLikeLoginAsync(page).ConfigureAwait(true))
            return true;

        // No login form and no saved session: the user is still asked to confirm once, so the
        // site's session can be saved.
        return !_sessions.Exists(host);
    }

    /// <summary>
    /// Shared tail of AnalyzeAsync and ConfirmSiteLoginAsync. It checks for a login wall, builds a
    /// snapshot, asks the server for rules, checks or replaces the item selector and fills the UI
    /// and preview. It then saves the session. Each failure shows an error, sets Step 0 and returns
    /// without throwing.
    /// </summary>
    private async Task RunAutoAnalysisPipelineAsync(IPage page, IBrowserContext ctx, Uri uri)
    {
        if (NeedsLogin && await SiteLoginChecker.PageLooksLikeLoginAsync(page).ConfigureAwait(true))
        {
            AwaitingSiteLogin = true;
            Stage = "로그인 대기";
            StatusMessage = _msg.Get("LOGIN_REQUIRED") + " 브라우저 창에서 로그인한 뒤 「로그인 완료」를 눌러 주세요.";
            Step = 0;
            return;
        }

        Stage = "페이지 전처리 중";
        StatusMessage = "목록 후보와 링크를 정리하는 중이에요.";
        // The list snapshot carries the sanitized extraction goal and no extra hint.
        var snapshot = await BuildSnapshotWithRetryAsync(
            page,
            "list",
            NormalizeExtractionGoal(ExtractHint),
            null)
            .ConfigureAwait(true);

        Stage = "AI에게 페이지 구조 묻는 중";
        StatusMessage = "서버로 스냅샷을 보냈어요. AI가 표 구조를 만드는 동안 잠시만요…";

        // Uses the shutdown token, so closing the app cancels a pending AI request.
        var analyze = await _api.AnalyzeAsync(snapshot, _shutdownCoopCts.Token).ConfigureAwait(true);
        if (!analyze.Success)
        {
            ShowError("페이지 분석을 완료하지 못했어요.\n" + analyze.Error);
            Step = 0;
            return;
        }

        var rules = analyze.Response;
        if (rules is null)
        {
            ShowError("페이지 분석 응답이 비어 있어요. 잠시 후 다시 시도해 주세요.");
            Step = 0;
            return;
        }

        Stage = "선택자 검증";
        StatusMessage = "AI가 알려준 선택자가 이 페이지에서 실제로 잘 맞는지 확인 중이에요.";
        var validation = await _validator.ValidateAsync(page, rules).ConfigureAwait(true);

        // The AI's container selector is rejected when it did not check out or matched no rows;
        // the preprocessor's own candidates are then tried.
        if (!validation.ItemContainerOk || validation.RowCount == 0)
        {
            // On success the fallback replaces the container selector inside `rules` itself, which
            // is what later becomes `_rules`.
            var fallback = await TrySelectFallbackContainerAsync(page, rules, snapshot).ConfigureAwait(true);
            if (fallback.Selector is not null)
            {
                rules.ItemContainerSelector = fallback.Selector;
                // The last flag of the rebuilt result is set when more than half the fields
                // matched. With 5 fields, integer division gives 5/2 = 2, so at least 3 hits are
                // needed.
                validation = new SelectorValidator.ValidationResult(
                    fallback.RowCount, true, fallback.FieldHits > rules.Fields.Count / 2);
                StatusMessage = $"AI가 제안한 선택자로는 행을 못 찾아서 페이지에서 직접 추정한 선택자({fallback.Selector})로 대체했어요.";
            }
            else
            {
                // Builds a three-line diagnosis: the AI's selector, the preprocessor's candidates
                // (with the sample count of the first candidate) and the AI's stated reason.
                var diag = string.IsNullOrEmpty(rules.ItemContainerSelector)
                    ? "AI가 반복 구조를 못 찾았어요."
                    : $"AI 제안 선택자: {rules.ItemContainerSelector} (페이지에서 0개 매치)";
                var did = snapshot.RepeatedNodeCandidates.Count == 0
                    ? "전처리기가 후보를 만들지 못했어요. 페이지가 동적 로딩이면 잠시 후 다시 시도해주세요."
                    : $"전처리기 후보 수: {snapshot.RepeatedNodeCandidates.Count}, 가장 큰 후보 표본 수: {snapshot.RepeatedNodeCandidates[0].SampleCount}";
                ShowError(
                    $"{_msg.Get("NO_REPEATED_STRUCTURE")}\n" +
                    $"• {diag}\n" +
                    $"• {did}\n" +
                    $"• AI 추론 근거: {rules.Reason}");
                Step = 0;
                return;
            }
        }

        // Rules are stored only after a usable container was found. Detail state resets because
        // the new rules have not been checked against a detail page.
        _rules = rules;
        DetailAnalyzed = false;
        DetailAnalysisStatus = string.Empty;
        ApplyAnalysisToUi(rules, validation.RowCount);

        Stage = "미리보기 생성";
        StatusMessage = "표에 넣을 샘플 행을 채우는 중이에요.";
        // Fills Preview from the live page with the keys ApplyAnalysisToUi just assigned to the
        // columns.
        await BuildPreviewAsync(page, rules).ConfigureAwait(true);

        HasPreview = true;
        Step = 2;
        Stage = "분석 완료";
        StatusMessage = $"{FoundItemCount}개 항목, {Columns.Count}개 열이 감지됐어요.";
        // Low confidence is shown as a rounded percentage; for example, 0.374 becomes 37%.
        if (rules.Confidence < 0.4)
            StatusMessage += $" (신뢰도 낮음 — {Math.Round(rules.Confidence * 100)}%)";

        // The session is saved at the end as well, in case the analysis itself changed cookies.
        await PersistSiteSessionIfNeededAsync(uri.Host, ctx).ConfigureAwait(true);
    }

    /// <summary>
    /// Saves the browser session only when login is on, saving is chosen and the run is not
    /// one-shot; otherwise it returns an already completed task.
    /// </summary>
    private Task PersistSiteSessionIfNeededAsync(string host, IBrowserContext ctx)
    {
        if (!CanPersistSiteSession)
            return Task.CompletedTask;
        return _playwright.SaveSessionAsync(host, ctx);
    }

    /// <summary>
    /// Passed to CrawlEngine as its login-wall check; when no login is required it answers false
    /// without touching the page.
    /// </summary>
    private Task<bool> PlaywrightLoginWallCheckAsync(IPage page)
    {
        if (!NeedsLogin)
            return Task.FromResult(false);
        return SiteLoginChecker.PageLooksLikeLoginAsync(page);
    }

    /// <summary>
    /// Used when the crawl hits a login wall. It forgets the host's confirmation so the next
    /// analysis waits again, starts a visible browser and shows the login error.
    /// </summary>
    private async Task HandleSiteLoginRequiredDuringCrawlAsync(string host)
    {
        _siteLoginAcknowledgedHosts.Remove(host);
        AwaitingSiteLogin = true;
        await _playwright.EnsureAsync(headless: false).ConfigureAwait(true);
        ShowError(_msg.Get("LOGIN_REQUIRED") + "\n브라우저 창에서 다시 로그인한 뒤 「로그인 완료」→ 분석·수집을 이어 주세요.");
    }

    /// <summary>
    /// Picks the best preprocessor candidate as a container. A candidate needs at least 3 matches
    /// on the page and is scored by how many AI field selectors match inside its first element.
    /// Most hits wins, with more rows breaking ties. Example: A (10 rows, 2 hits), B (20 rows, 2
    /// hits) and C (30 rows, 1 hit) give B.
    /// </summary>
    private async Task<(string? Selector, int RowCount, int FieldHits)> TrySelectFallbackContainerAsync(
        IPage page,
        AnalyzeResponse rules,
        AnalyzeRequest snapshot)
    {
        string? bestSel = null;
        int bestRows = 0;
        // -1 lets a candidate with zero field hits still beat "nothing found".
        int bestHits = -1;

        foreach (var cand in snapshot.RepeatedNodeCandidates)
        {
            if (string.IsNullOrEmpty(cand.Selector))
                continue;

            int rowCount;
            try
            {
                // An invalid or stale selector throws; that candidate is skipped.
                // ConfigureAwait(false) is fine because only locals and the page are touched until
                // the method returns.
                rowCount = await page.Locator(cand.Selector).CountAsync().ConfigureAwait(false);
            }
            catch
            {
                continue;
            }

            // Fewer than 3 matches is not treated as a repeating list.
            if (rowCount < 3)
                continue;

            // With no AI fields every candidate scores 0, so the choice falls to the row count.
            int hits = 0;
            if (rules.Fields.Count > 0)
            {
                var first = page.Locator(cand.Selector).First;
                foreach (var f in rules.Fields)
                {
                    try
                    {
                        if (await first.Locator(f.Selector).CountAsync().ConfigureAwait(false) > 0)
                            hits++;
                    }
                    catch
                    {
                    }
                }
            }

            // A strictly higher hit count wins; on equal hits the candidate with more rows wins.
            if (hits > bestHits || (hits == bestHits && rowCount > bestRows))
            {
                bestSel = cand.Selector;
                bestRows = rowCount;
                bestHits = hits;
            }
        }

        // Returns an empty tuple when no candidate qualified. The selector is the signal the
        // caller checks.
        return bestSel is null
            ? (null, 0, 0)
            : (bestSel, bestRows, Math.Max(bestHits, 0));
    }

    /// <summary>
    /// Copies an analysis result into the bound labels and rebuilds Columns: list fields first,
    /// then detail fields. Detail columns start enabled only once the detail page has been
    /// analyzed. It is called after the main analysis and again after detail fields are merged.
    /// </summary>
    private void ApplyAnalysisToUi(AnalyzeResponse rules, int actualRowCount)
    {
        FoundItemCount = actualRowCount;
        PageTypeLabel = rules.PageType switch
        {
            "list" or "listing" => "목록 페이지",
            "search" => "검색 결과 페이지",
            "detail" => "상세 페이지",
            "feed" => "피드/타임라인",
            _ => "기타 페이지",
        };
        // Unknown pagination kinds are shown as a single page.
        PaginationFriendly = MapPagination(rules.Pagination.Kind);
        DetailAvailable = rules.DetailPage.Enabled
            && !string.IsNullOrEmpty(rules.DetailPage.LinkSelector);
        UpdateDetailFriendly();
        // If detail crawling is no longer possible, the scope falls back to list. Setting "list"
        // does not trigger detail analysis.
        if (!DetailAvailable && ScopeMode == "list_and_detail")
            ScopeMode = "list";
        Confidence = rules.Confidence;
        AnalyzeReason = string.IsNullOrEmpty(rules.Reason) ? "(설명 없음)" : rules.Reason;

        Columns.Clear();
        // The index follows Fields order, the same order BuildPreviewAsync uses for its keys, so
        // preview cells line up with these columns.
        var nc = 0;
        foreach (var f in rules.Fields)
        {
            Columns.Add(new PreviewColumn
            {
                Name = f.Name,
                StorageKey = RowDataHelper.ListColumnKey(nc++),
                Selector = f.Selector,
                Attribute = f.Attribute,
                Source = "list",
                IsEnabled = true,
            });
        }

        // Detail columns are added only when the rules enable a detail page; their keys come from
        // a separate counter through DetailColumnKey.
        if (rules.DetailPage.Enabled)
        {
            var nd = 0;
            foreach (var f in rules.DetailPage.Fields)
            {
                Columns.Add(new PreviewColumn
                {
                    Name = f.Name,
                    StorageKey = RowDataHelper.DetailColumnKey(nd++),
                    Selector = f.Selector,
                    Attribute = f.Attribute,
                    Source = "detail",
                    IsEnabled = DetailAnalyzed,
                });
            }
        }

        // Uses the row count actually matched on the page as the rows-per-page estimate.
        UpdateCrawlPlanHint(actualRowCount);
    }

    /// <summary>
    /// Rebuilds the results table from plain dictionaries, making one new PreviewRow per entry.
    /// </summary>
    private void ReplaceFullResultsFromRows(IReadOnlyList<Dictionary<string, string>> rows)
    {
        FullResults.Clear();
        foreach (var r in rows)
        {
            var pr = new PreviewRow();
            foreach (var kv in r)
                pr.Values[kv.Key] = kv.Value;
            FullResults.Add(pr);
        }
    }

    /// <summary>Updates the live result table without rebuilding the entire grid when possible.</summary>
    private void AppendFullResultsFromRows(IReadOnlyList<Dictionary<string, string>> rows)
    {
        // Treats each engine snapshot as the full list so far. A shorter snapshot means the list
        // was replaced, so the table is rebuilt.
        if (rows.Count < FullResults.Count)
        {
            ReplaceFullResultsFromRows(rows);
            return;
        }

        // Only the new tail is added: with 40 rows shown and a 60-row snapshot, rows 40 through 59
        // are appended and the first 40 stay as they are.
        for (var i = FullResults.Count; i < rows.Count; i++)
        {
            var pr = new PreviewRow();
            foreach (var kv in rows[i])
                pr.Values[kv.Key] = kv.Value;
            FullResults.Add(pr);
        }
    }

    /// <summary>
    /// Explains the maximum crawl size as rows per page times the page limit. A non-positive row
    /// count clears the hint.
    /// </summary>
    private void UpdateCrawlPlanHint(int rowsPerPage)
    {
        if (rowsPerPage <= 0)
        {
            CrawlPlanHint = string.Empty;
            return;
        }

        var maxPage = MaxPages;
        // Example: 24 rows × 20 pages gives about 480 rows. MaxPages stays at 500 or less, so the
        // product stays small.
        var limited = rowsPerPage * maxPage;
        CrawlPlanHint =
            $"한 페이지에서 확인된 목록 행은 약 {rowsPerPage}개예요. 1단계의 최대 {maxPage}페이지까지 이어서 수집하며, " +
            $"실제로 다음 페이지가 없으면 거기서 멈춥니다. " +
            $"(예: 행 {rowsPerPage}개 × 최대 {maxPage}페이지 → 최대 약 {limited}개 행)";
    }

    /// <summary>
    /// The explicit button forces a new detail analysis even if one was already done.
    /// </summary>
    [RelayCommand]
    private async Task AnalyzeDetailPageAsync() => await AnalyzeDetailIfNeededAsync(true).ConfigureAwait(true);

    /// <summary>
    /// Opens the list URL again, takes the first usable detail link, snapshots that detail page in
    /// "detail" mode and asks the server for fields. It merges them into `_rules` and rebuilds the
    /// columns. Every failure path reverts the scope to "list" so the crawl does not include detail
    /// pages.
    /// </summary>
    private async Task AnalyzeDetailIfNeededAsync(bool force)
    {
        // Needs rules, a host, a URL and a detected detail link; otherwise it does nothing.
        if (_rules is null || string.IsNullOrEmpty(_lastHost) || string.IsNullOrEmpty(Url) || !DetailAvailable)
            return;
        // Prevents overlap with any other busy operation, including the scope-change trigger
        // firing during a crawl.
        if (IsBusy || IsDetailAnalyzing)
            return;
        // Without `force`, an already analyzed detail page is not opened again.
        if (DetailAnalyzed && !force)
            return;

        ClearError();
        IsBusy = true;
        IsDetailAnalyzing = true;
        DetailAnalysisStatus = "대표 상세 페이지를 열어 AI가 실제 상세 필드를 분석 중입니다.";
        UpdateDetailFriendly();
        Stage = "상세 페이지 분석 중";

        IPage? listPage = null;
        IPage? detailPage = null;
        try
        {
            // Reuses the host's context (visible when login is required) so the saved login
            // cookies apply.
            var ctx = await _playwright.GetOrCreateContextAsync(_lastHost, headless: !NeedsLogin).ConfigureAwait(true);
            listPage = await ctx.NewPageAsync().ConfigureAwait(true);
            await listPage.GotoAsync(Url, new PageGotoOptions
            {
                WaitUntil = WaitUntilState.Load,
                Timeout = 30000,
            }).ConfigureAwait(true);
            // A login wall on the list page stops detail analysis and puts the app back into the
            // login wait.
            if (NeedsLogin && await SiteLoginChecker.PageLooksLikeLoginAsync(listPage).ConfigureAwait(true))
            {
                AwaitingSiteLogin = true;
                DetailAnalysisStatus = _msg.Get("LOGIN_REQUIRED");
                ScopeMode = "list";
                return;
            }

            // The list page is opened in this method, and only its first few items are searched
            // for a link.
            var detailUrl = await FindRepresentativeDetailUrlAsync(listPage, _rules).ConfigureAwait(true);
            if (string.IsNullOrEmpty(detailUrl))
            {
                DetailAnalysisStatus = "상세 링크 후보는 있었지만 실제 href를 찾지 못했어요. 목록만 수집할 수 있습니다.";
                ScopeMode = "list";
                return;
            }

            detailPage = await ctx.NewPageAsync().ConfigureAwait(true);
            await detailPage.GotoAsync(detailUrl, new PageGotoOptions
            {
                WaitUntil = WaitUntilState.Load,
                Timeout = 30000,
            }).ConfigureAwait(true);
            if (NeedsLogin && await SiteLoginChecker.PageLooksLikeLoginAsync(detailPage).ConfigureAwait(true))
            {
                AwaitingSiteLogin = true;
                DetailAnalysisStatus = "상세 페이지가 로그인 화면으로 보여요. 로그인 후 「로그인 완료」를 눌러 주세요.";
                ScopeMode = "list";
                return;
            }

            // Fixed instruction for the server's detail mode.
            var detailHint = "Analyze this real detail page and return detail-page fields only.";
            var snapshot = await BuildSnapshotWithRetryAsync(
                    detailPage,
                    "detail",
                    NormalizeExtractionGoal(ExtractHint),
                    detailHint)
                .ConfigureAwait(true);

            // A failed token refresh is ignored; the analyze call that follows reports any
            // authentication failure itself.
            try
            {
                await _license.EnsureFreshTokenAsync(_shutdownCoopCts.Token).ConfigureAwait(true);
            }
            catch (Exception)
            {
            }

            var analyze = await _api.AnalyzeAsync(snapshot, _shutdownCoopCts.Token).ConfigureAwait(true);
            if (!analyze.Success || analyze.Response is null)
            {
                DetailAnalysisStatus = "상세 페이지 분석을 완료하지 못했어요. " + analyze.Error;
                ScopeMode = "list";
                return;
            }

            // Replaces the detail fields with the merged set. The analysis counts as successful
            // only if at least one field survived the merge.
            MergeDetailFields(analyze.Response.Fields);
            DetailAnalyzed = _rules.DetailPage.Fields.Count > 0;
            DetailAnalysisStatus = DetailAnalyzed
                ? $"상세 페이지에서 추가 필드 {_rules.DetailPage.Fields.Count}개를 찾았어요."
                : "상세 페이지를 열었지만 추가로 안정적인 필드를 찾지 못했어요.";
            // Rebuilds the columns so the new detail columns appear, enabled because
            // DetailAnalyzed is now true; the row count is kept as it was.
            ApplyAnalysisToUi(_rules, FoundItemCount);
            StatusMessage = DetailAnalysisStatus;
        }
        catch (Exception ex)
        {
            DetailAnalysisStatus = FriendlyAnalyzeException(ex, Stage);
            ScopeMode = "list";
        }
        finally
        {
            // Each page closes in its own try so one failed close cannot leave the other open or
            // skip the flag resets below.
            try
            {
                if (detailPage is not null)
                    await detailPage.CloseAsync().ConfigureAwait(true);
            }
            catch (Exception)
            {
            }

            try
            {
                if (listPage is not null)
                    await listPage.CloseAsync().ConfigureAwait(true);
            }
            catch (Exception)
            {
            }

            IsDetailAnalyzing = false;
            IsBusy = false;
            UpdateDetailFriendly();
            // The stage label is restored only when the app is at the results step; other steps
            // keep their own label.
            if (Step == 2) Stage = "분석 완료";
        }
    }

    /// <summary>
    /// Looks through the first 8 items at most and returns the first non-blank link. It returns
    /// null when either selector is missing or no item yields an href.
    /// </summary>
    private static async Task<string?> FindRepresentativeDetailUrlAsync(IPage listPage, AnalyzeResponse rules)
    {
        if (string.IsNullOrEmpty(rules.ItemContainerSelector) ||
            string.IsNullOrEmpty(rules.DetailPage.LinkSelector))
            return null;

        var items = listPage.Locator(rules.ItemContainerSelector);
        var n = await items.CountAsync().ConfigureAwait(false);
        // Limits the number of items checked, so a large list costs at most 8 link lookups.
        var count = Math.Min(n, 8);
        for (var i = 0; i < count; i++)
        {
            var candidate = items.Nth(i).Locator(rules.DetailPage.LinkSelector).First;
            if (await candidate.CountAsync().ConfigureAwait(false) == 0)
                continue;
            try
            {
                // Uses the element itself if it is an anchor, otherwise its closest ancestor
                // anchor. The resolved `href` property gives an absolute URL, and the raw
                // attribute is the fallback.
                var href = await candidate.EvaluateAsync<string?>(
                    "(el) => { const a = el instanceof HTMLAnchorElement ? el : el.closest('a'); return a ? (a.href || a.getAttribute('href')) : null; }")
                    .ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(href))
                    return href;
            }
            catch (PlaywrightException)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Replaces the detail fields with a cleaned copy. Entries with a blank name or selector are
    /// dropped. Names that clash with a list field (ignoring case) get a 상세_ prefix, and later
    /// duplicates of a resulting name are dropped. Example: with a list field "Price" and detail
    /// fields "price" and "Price", the first becomes 상세_price; the second would be 상세_Price, which
    /// clashes ignoring case, so it is dropped.
    /// </summary>
    private void MergeDetailFields(IEnumerable<FieldRule> fields)
    {
        if (_rules is null)
            return;

        // Clashes are checked against list field names only.
        var existing = new HashSet<string>(_rules.Fields.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
        var merged = new List<FieldRule>();
        foreach (var f in fields)
        {
            if (string.IsNullOrWhiteSpace(f.Name) || string.IsNullOrWhiteSpace(f.Selector))
                continue;
            // Only the first of several entries that end up with the same name is kept.
            var name = existing.Contains(f.Name) ? $"상세_{f.Name}" : f.Name;
            if (!merged.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                merged.Add(new FieldRule
                {
                    Name = name,
                    Selector = f.Selector,
                    Attribute = f.Attribute,
                    Transform = f.Transform,
                    Optional = f.Optional,
                });
            }
        }

        // The list is replaced as a whole, so none of the earlier detail fields remain.
        _rules.DetailPage.Fields = merged;
    }

    /// <summary>
    /// Reads up to 12 items from the live page. Each field becomes one cell under its list storage
    /// key. Several matches are joined with newlines, and a missing or failing field gives a null
    /// cell.
    /// </summary>
    private async Task BuildPreviewAsync(IPage page, AnalyzeResponse rules)
    {
        if (string.IsNullOrEmpty(rules.ItemContainerSelector)) return;

        var items = page.Locator(rules.ItemContainerSelector);
        int count;
        try
        {
            var totalLocatorCount = await items.CountAsync().ConfigureAwait(true);
            // The preview is limited to the first 12 items no matter how many match.
            count = Math.Min(totalLocatorCount, 12);
        }
        catch (PlaywrightException)
        {
            // A selector the browser rejects leaves an empty preview instead of an error.
            Preview.Clear();
            PreviewRowCount = 0;
            return;
        }

        Preview.Clear();
        for (var i = 0; i < count; i++)
        {
            var row = new PreviewRow();
            var item = items.Nth(i);

            // The field index `fi` gives the same key that ApplyAnalysisToUi gave the column at
            // that position.
            for (var fi = 0; fi < rules.Fields.Count; fi++)
            {
                var f = rules.Fields[fi];
                var storageKey = RowDataHelper.ListColumnKey(fi);
                int matchCount;
                ILocator loc;
                try
                {
                    loc = item.Locator(f.Selector);
                    matchCount = await loc.CountAsync().ConfigureAwait(true);
                }
                catch (PlaywrightException)
                {
                    // A broken field selector nulls that one cell; the other fields of the row are
                    // still read.
                    row.Values[storageKey] = null;
                    continue;
                }

                if (matchCount == 0)
                {
                    row.Values[storageKey] = null;
                    continue;
                }

                // Collects every match inside the item, so a field with three tags gives three
                // lines.
                var values = new List<string>(matchCount);
                for (var j = 0; j < matchCount; j++)
                {
                    var el = loc.Nth(j);
                    string? raw;
                    try
                    {
                        // Without an attribute the trimmed visible text is read; with one, the raw
                        // attribute value is used untrimmed.
                        raw = string.IsNullOrEmpty(f.Attribute)
                            ? (await el.InnerTextAsync().ConfigureAwait(true))?.Trim()
                            : await el.GetAttributeAsync(f.Attribute).ConfigureAwait(true);
                    }
                    catch (PlaywrightException)
                    {
                        // A failing element is skipped, and the other matches still count.
                        continue;
                    }

                    if (!string.IsNullOrEmpty(raw))
                        values.Add(raw);
                }

                // Empty values are dropped, and a cell with nothing left stays null instead of an
                // empty string.
                row.Values[storageKey] = values.Count == 0 ? null : string.Join("\n", values);
            }

            Preview.Add(row);
        }

        // Matches the number of rows actually added.
        PreviewRowCount = Preview.Count;
    }

    /// <summary>
    /// Builds a page snapshot with up to 3 attempts. Attempt 0 runs at once; if the snapshot is too
    /// empty, the method waits 1.5 s. Attempt 1 first waits up to 12 s for renderable content.
    /// Attempt 2 returns whatever it gets. Transient navigation errors on attempts 0 and 1 wait 1 s
    /// and retry; other errors propagate.
    /// </summary>
    private async Task<AnalyzeRequest> BuildSnapshotWithRetryAsync(
        IPage page,
        string analysisMode,
        string userExtractionGoal,
        string? userHint = null)
    {
        var attempt = 0;
        AnalyzeRequest? last = null;
        // The loop ends by returning or throwing; attempt is increased after both the
        // empty-snapshot wait and the transient-error wait.
        while (attempt < 3)
        {
            try
            {
                // From the second attempt on, the method waits for content because an empty first
                // snapshot usually means the page is still rendering.
                if (attempt > 0)
                    await DomPreprocessor.WaitForRenderableContentAsync(page, 12_000).ConfigureAwait(true);
                var snapshot = await _preprocessor.BuildAsync(page, userHint).ConfigureAwait(true);
                snapshot.AnalysisMode = analysisMode;
                snapshot.UserExtractionGoal = userExtractionGoal;
                last = snapshot;
                // The last attempt is returned even if still empty, so the caller always gets a
                // snapshot.
                if (!DomPreprocessor.IsSnapshotTooEmpty(snapshot) || attempt >= 2)
                    return snapshot;
                await page.WaitForTimeoutAsync(1500).ConfigureAwait(true);
            }
            catch (PlaywrightException ex) when (attempt < 2 && IsTransientAnalyzePageException(ex))
            {
                // Short pause before retrying after the page navigated or its context reset.
                await page.WaitForTimeoutAsync(1000).ConfigureAwait(true);
            }

            attempt++;
        }

        // Only runs if the loop exits without returning; the exception marks that state.
        return last ?? throw new InvalidOperationException("페이지 스냅샷 재시도 로직이 비정상 종료되었습니다.");
    }

    /// <summary>
    /// Treats navigation and context-loss messages from Playwright as transient; any other message
    /// is a real failure.
    /// </summary>
    private static bool IsTransientAnalyzePageException(PlaywrightException ex)
    {
        var message = ex.Message ?? string.Empty;
        return message.Contains("Execution context was destroyed", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Target closed", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Cannot find context with specified id", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Most likely because of a navigation", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// UI entry for a manual crawl; it ignores the success flag.
    /// </summary>
    [RelayCommand]
    private async Task StartCrawlAsync()
    {
        await ExecuteCrawlCoreAsync(scheduled: false).ConfigureAwait(true);
    }

    /// <summary>Shared crawl pipeline for the UI button and scheduled project runs. Returns true on success.</summary>
    private async Task<bool> ExecuteCrawlCoreAsync(bool scheduled)
    {
        // Needs a recipe from analysis, manual mode or a project, plus a host and a URL.
        if (_rules is null || string.IsNullOrEmpty(_lastHost) || string.IsNullOrEmpty(Url))
        {
            ShowError("먼저 분석을 실행해주세요.");
            return false;
        }

        // A crawl with no enabled columns would produce empty rows, so it is refused.
        if (!Columns.Any(c => c.IsEnabled))
        {
            ShowError("가져올 열이 하나도 선택되지 않았어요. 위의 「가져올 열」에서 최소 한 개 이상 체크해 주세요.");
            return false;
        }

        ClearError();
        IsBusy = true;
        Step = 3;
        FullResults.Clear();
        ProgressPage = 0;
        ProgressRows = 0;
        // The previous source is disposed and replaced, so CancelCrawl always targets this run.
        _crawlCts?.Dispose();
        _crawlCts = new CancellationTokenSource();
        try
        {
            // Uses the same host context as analysis, visible only when login is required.
            var ctx = await _playwright.GetOrCreateContextAsync(_lastHost, headless: !NeedsLogin).ConfigureAwait(true);

            // Detail pages are visited only when the user picked that scope and the rules still
            // allow it.
            var includeDetail = ScopeMode == "list_and_detail" && DetailAvailable;
            var listCols = Columns.Where(c => c.IsEnabled && c.Source == "list").ToList();
            var detailCols = Columns.Where(c => c.IsEnabled && c.Source == "detail").ToList();

            // Builds a crawl-only recipe from the enabled columns, so unchecked columns are never
            // extracted. Every field is marked non-optional, and `_rules` itself is not changed.
            var effective = new AnalyzeResponse
            {
                PageType = _rules.PageType,
                ItemContainerSelector = _rules.ItemContainerSelector,
                Fields = listCols.Select(c => new FieldRule
                {
                    Name = c.Name,
                    Selector = c.Selector,
                    Attribute = c.Attribute,
                    Optional = false,
                }).ToList(),
                Pagination = _rules.Pagination,
                DetailPage = new DetailPageStrategy
                {
                    Enabled = includeDetail,
                    LinkSelector = includeDetail ? _rules.DetailPage.LinkSelector : null,
                    Fields = includeDetail
                        ? detailCols.Select(c => new FieldRule
                        {
                            Name = c.Name,
                            Selector = c.Selector,
                            Attribute = c.Attribute,
                            Optional = false,
                        }).ToList()
                        : [],
                },
                WaitPolicy = _rules.WaitPolicy,
                Confidence = _rules.Confidence,
                Reason = _rules.Reason,
            };

            var detailFailureCount = 0;
            string? engineNote = null;
            var blockedOrCaptcha = false;

            // Progress<T> created here posts callbacks to the UI thread, so they can set bound
            // properties directly.
            var progress = new Progress<CrawlEngine.Progress>(p =>
            {
                Stage = p.Stage switch
                {
                    "collecting" => $"수집 중 (페이지 {p.Page})",
                    "done" => "수집 완료",
                    "cancelled" => "수집 중지",
                    "blocked" => "사이트 차단 감지",
                    "captcha" => "보안문자 감지",
                    _ => p.Stage,
                };
                ProgressPage = p.Page;
                ProgressRows = p.RowsAccumulated;
                // Keeps the highest failure count reported, so a later report with a lower count
                // cannot hide earlier failures.
                detailFailureCount = Math.Max(detailFailureCount, p.DetailFailures);
                if (!string.IsNullOrEmpty(p.UserNote))
                {
                    engineNote = p.UserNote;
                    StatusMessage = p.UserNote;
                    // Block and captcha notes also set the flag that picks the interrupted summary
                    // below.
                    if (p.Stage is "blocked" or "captcha")
                        blockedOrCaptcha = true;
                }

                // Live table update while the crawl runs; empty snapshots are ignored.
                if (p.RowsSnapshot is { Count: > 0 })
                    AppendFullResultsFromRows(p.RowsSnapshot);
            });

            // The login check callback lets the engine detect a login wall; it then throws
            // SiteLoginRequiredException, caught below.
            var rows = await _engine.RunAsync(
                ctx,
                effective,
                Url,
                MaxPages,
                includeDetail,
                progress,
                _crawlCts.Token,
                PlaywrightLoginWallCheckAsync)
                .ConfigureAwait(true);

            // The engine's final list replaces the live rows, correcting any drift from the
            // incremental appends.
            ReplaceFullResultsFromRows(rows);

            // Cancellation can also end with rows returned instead of an exception; that case is
            // handled here.
            var stoppedEarly = _crawlCts.Token.IsCancellationRequested;

            var detailNote = detailFailureCount > 0
                ? $" 상세 페이지 {detailFailureCount}건은 열지 못해 목록 값만 채웠어요."
                : string.Empty;

            // Step 4 applies to stopped, blocked and finished crawls alike.
            Step = 4;

            if (stoppedEarly)
            {
                StatusMessage = rows.Count > 0
                    ? $"수집을 멈췄어요. 지금까지 {rows.Count}개 행을 남겨 두었어요. CSV·Excel·JSON으로 저장할 수 있어요.{detailNote}"
                    : "수집을 멈췄어요. 아직 모인 행이 없어요.";
                Stage = rows.Count > 0 ? "부분 수집" : "취소됨";
            }
            else if (blockedOrCaptcha)
            {
                Stage = rows.Count > 0 ? "부분 수집" : "수집 중단";
                StatusMessage = (engineNote ?? "사이트 응답 문제로 수집을 중단했어요.") +
                                (rows.Count > 0 ? " CSV·Excel·JSON으로 저장할 수 있어요." : string.Empty) +
                                detailNote;
            }
            else
            {
                StatusMessage = $"수집 완료: 총 {rows.Count}개 행{detailNote}";
                if (!string.IsNullOrEmpty(engineNote))
                    StatusMessage += " · " + engineNote;
                Stage = "완료";
            }

            // The session is saved and results uploaded only when something was collected.
            if (rows.Count > 0)
            {
                await PersistSiteSessionIfNeededAsync(_lastHost!, ctx).ConfigureAwait(true);
                await SaveCurrentResultsToServerAsync(stoppedEarly ? "자동 수집(중지)" : "자동 수집 결과")
                    .ConfigureAwait(true);
            }

            // Usage tracking is not awaited, so a slow or failed report does not delay the result.
            _ = _license.TrackUsageEventAsync(
                "crawl",
                new
                {
                    url = Url,
                    mode = IsManualMode ? "manual" : "auto",
                    rows = rows.Count,
                    scope = ScopeMode,
                    stoppedEarly,
                    maxPages = MaxPages,
                    pagesCrawled = ProgressPage,
                    scheduled,
                },
                _shutdownCoopCts.Token);

            return true;
        }
        catch (SiteLoginRequiredException)
        {
            // Keeps the analyzed results screen (Step 2) and switches to waiting for a login.
            Step = 2;
            Stage = "로그인 필요";
            await HandleSiteLoginRequiredDuringCrawlAsync(_lastHost!).ConfigureAwait(true);
            return false;
        }
        catch (OperationCanceledException)
        {
            // Rows already appended live through progress are kept as a partial result and count
            // as success.
            if (FullResults.Count > 0)
            {
                Step = 4;
                Stage = "부분 수집";
                StatusMessage = $"수집을 멈췄어요. 지금까지 {FullResults.Count}개 행을 남겨 두었어요. " +
                                "CSV·Excel·JSON으로 저장할 수 있어요.";
                return true;
            }

            // Nothing collected: back to the results stage with a cancel message.
            Step = 2;
            Stage = "취소됨";
            StatusMessage = "수집을 멈췄어요. 아직 모인 행이 없어요.";
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure is shown as an error and returns to Step 2 so the user can retry.
            ShowError(FriendlyExceptionMessage.Describe("데이터 수집", ex));
            Step = 2;
            return false;
        }
        finally
        {
            // Busy is cleared on every path, including the early returns inside the try.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Has no effect before the first crawl; a cancelled run may still return rows.
    /// </summary>
    [RelayCommand]
    private void CancelCrawl() => _crawlCts?.Cancel();

    /// <summary>
    /// Read from the license each time; it does not raise change notifications.
    /// </summary>
    public bool ScheduleFeatureAllowed => _license.ScheduleAllowed;

    /// <summary>
    /// Deep copy through a JSON round trip, so a saved project and the live `_rules` never share
    /// objects. Later changes such as MergeDetailFields or a fallback selector then leave the other
    /// copy untouched.
    /// </summary>
    private static AnalyzeResponse? CloneRules(AnalyzeResponse? rules)
    {
        if (rules is null) return null;
        var json = System.Text.Json.JsonSerializer.Serialize(rules);
        return System.Text.Json.JsonSerializer.Deserialize<AnalyzeResponse>(json);
    }

    /// <summary>
    /// Saves the current recipe, URL, options and column choices as a named project after asking
    /// for a name; the name defaults to the host and today's date.
    /// </summary>
    [RelayCommand]
    private void SaveProject()
    {
        if (_rules is null || string.IsNullOrWhiteSpace(Url))
        {
            ShowError("저장할 수집 설정이 없어요. 먼저 분석(또는 수동 모드 학습)을 끝낸 뒤 저장해 주세요.");
            return;
        }

        // A URL that does not parse falls back to a generic site word in the default name.
        var host = Uri.TryCreate(Url, UriKind.Absolute, out var u) ? u.Host : "사이트";
        var dialog = new SaveProjectWindow($"{host} {DateTime.Now:yyyy-MM-dd}") { Owner = Application.Current?.MainWindow };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.ProjectName))
            return;

        // A null clone is treated as a save failure.
        var rules = CloneRules(_rules);
        if (rules is null)
        {
            ShowError("수집 설정을 저장하지 못했어요. 다시 시도해 주세요.");
            return;
        }

        // Columns are stored with their storage keys and enabled flags so a later load restores
        // the same layout.
        var project = new CrawlProject
        {
            Name = dialog.ProjectName.Trim(),
            Url = Url,
            NeedsLogin = NeedsLogin,
            ScopeMode = ScopeMode,
            MaxPages = MaxPages,
            Rules = rules,
            Columns = Columns.Select(c => new ProjectColumn
            {
                Name = c.Name,
                StorageKey = c.StorageKey,
                Selector = c.Selector,
                Attribute = c.Attribute,
                Source = c.Source,
                IsEnabled = c.IsEnabled,
            }).ToList(),
        };

        // Storage details belong to CrawlProjectStore.
        _projects.Save(project);
        ClearError();
        StatusMessage = $"프로젝트 「{project.Name}」을 저장했어요. 상단 「프로젝트」에서 다시 실행하거나 예약할 수 있어요.";
    }

    /// <summary>Restores a saved project's settings (URL, plan, columns) so the user can run a new crawl on demand.</summary>
    public bool LoadProjectIntoUi(CrawlProject project)
    {
        // Loading would replace data that a running task is still using, so it is refused while
        // busy or exporting.
        if (IsBusy || IsExportInProgress)
        {
            ShowError("지금 다른 작업이 진행 중이에요. 끝난 뒤 프로젝트를 불러와 주세요.");
            return false;
        }

        // Cloned so the live `_rules` cannot change the project object that the caller keeps and
        // later saves.
        var rules = CloneRules(project.Rules);
        if (rules is null || string.IsNullOrWhiteSpace(project.Url))
        {
            ShowError("프로젝트 파일이 손상되었거나 설정이 비어 있어요.");
            return false;
        }

        // Projects always run in auto mode because the recipe already holds the selectors.
        Mode = "auto";
        Url = project.Url;
        NeedsLogin = project.NeedsLogin;
        // A URL that does not parse leaves `_lastHost` null, which later stops the crawl with the
        // "analyze first" error.
        _lastHost = Uri.TryCreate(project.Url, UriKind.Absolute, out var projectUri) ? projectUri.Host : null;
        _rules = rules;
        _lastServerSaveSignature = null;
        AwaitingSiteLogin = false;
        Preview.Clear();
        FullResults.Clear();
        Columns.Clear();
        // Blank column names get a generic placeholder; storage keys are kept exactly.
        foreach (var c in project.Columns)
        {
            Columns.Add(new PreviewColumn
            {
                Name = string.IsNullOrWhiteSpace(c.Name) ? "열" : c.Name,
                StorageKey = c.StorageKey,
                Selector = c.Selector,
                Attribute = c.Attribute,
                Source = c.Source,
                IsEnabled = c.IsEnabled,
            });
        }

        // No page was opened, so there are no preview rows or per-page counts.
        FoundItemCount = 0;
        PreviewRowCount = 0;
        PageTypeLabel = "저장된 프로젝트";
        PaginationFriendly = MapPagination(rules.Pagination.Kind);
        DetailAvailable = rules.DetailPage.Enabled && !string.IsNullOrEmpty(rules.DetailPage.LinkSelector);
        // A project that saved detail fields counts as detail-analyzed, so no new detail analysis
        // is needed.
        DetailAnalyzed = DetailAvailable && rules.DetailPage.Fields.Count > 0;
        DetailAnalysisStatus = string.Empty;
        Confidence = rules.Confidence;
        AnalyzeReason = "저장된 프로젝트에서 불러온 설정이에요.";
        UpdateDetailFriendly();

        // Assigned through the property, so the plan cap and 1–500 range still apply.
        MaxPages = project.MaxPages;
        // Suppressed so restoring the scope does not open a browser for detail analysis.
        _suppressScopeDetailAnalyze = true;
        try
        {
            // The detail scope is restored only if the rules can still serve it.
            ScopeMode = project.ScopeMode == "list_and_detail" && DetailAvailable && DetailAnalyzed
                ? "list_and_detail"
                : "list";
        }
        finally
        {
            _suppressScopeDetailAnalyze = false;
        }

        HasPreview = false;
        CrawlPlanHint = string.Empty;
        // Step 2 is the results stage, so the crawl button is available right away.
        Step = 2;
        Stage = "프로젝트 불러옴";
        StatusMessage = $"프로젝트 「{project.Name}」을 불러왔어요. 「수집 시작 ▶」으로 바로 수집할 수 있어요.";
        ClearError();
        return true;
    }

    /// <summary>
    /// Runs a crawl with the saved recipe.
    /// No analysis step — the recipe's selectors drive the crawl directly.
    /// </summary>
    public async Task RunScheduledProjectAsync(CrawlProject project)
    {
        // A busy app skips the run without touching the project or its status.
        if (IsBusy || IsExportInProgress)
            return;

        try
        {
            // Forced refresh bypasses the 60-second throttle so the schedule permission below
            // reflects the current plan.
            await RefreshQuotaFromServerAsync(force: true).ConfigureAwait(true);
        }
        catch (Exception)
        {
        }

        // The attempt time is recorded before any check so every attempt is logged.
        project.Schedule.LastAttemptAt = DateTimeOffset.Now;
        // Without the schedule permission the run is recorded as skipped and saved right away.
        if (!_license.ScheduleAllowed)
        {
            project.LastRunStatus = "예약 실행은 Pro 플랜 전용이에요. webtool.example/pricing 에서 업그레이드할 수 있어요.";
            _projects.Save(project);
            StatusMessage = $"예약 수집 「{project.Name}」을 건너뛰었어요 — 예약 실행은 Pro 플랜 전용이에요.";
            return;
        }

        // Results on screen would be cleared by LoadProjectIntoUi, so they are first saved to a
        // backup CSV; a failed backup does not stop the run.
        if (FullResults.Count > 0)
        {
            try
            {
                await ExportScheduledCsvAsync("화면결과-자동백업").ConfigureAwait(true);
            }
            catch (Exception)
            {
            }
        }

        StatusMessage = $"예약 수집을 시작해요: {project.Name}";
        try
        {
            // On a load failure the finally block below still saves the failure status.
            if (!LoadProjectIntoUi(project))
            {
                project.LastRunStatus = "실패 — 프로젝트 설정을 불러오지 못했어요.";
                return;
            }

            var ok = await ExecuteCrawlCoreAsync(scheduled: true).ConfigureAwait(true);

            project.LastRunAt = DateTimeOffset.Now;
            // The row count is recorded even for failed runs; it may be 0.
            project.LastRunRowCount = FullResults.Count;

            if (!ok)
            {
                // Uses the error text the crawl displayed, shortened for the status line.
                project.LastRunStatus = string.IsNullOrEmpty(ErrorMessage)
                    ? "실패 — 자세한 내용은 앱 화면을 확인해 주세요."
                    : $"실패 — {TrimForUser(ErrorMessage)}";
            }
            else
            {
                // The completion time is set only for successful crawls, including those that
                // collected nothing.
                project.Schedule.LastCompletedAt = DateTimeOffset.Now;
                if (FullResults.Count > 0)
                {
                    var csvPath = await ExportScheduledCsvAsync(project.Name).ConfigureAwait(true);
                    project.LastRunStatus = $"성공 · {FullResults.Count}행 · {csvPath}";
                    StatusMessage = $"예약 수집 완료: {project.Name} — {FullResults.Count}행을 CSV로 저장했어요. ({csvPath})";
                }
                else
                {
                    project.LastRunStatus = "완료 — 수집된 행이 없어요.";
                }
            }
        }
        catch (Exception ex)
        {
            project.LastRunStatus = $"실패 — {TrimForUser(ex.Message)}";
        }
        finally
        {
            // The project is saved on every path so the attempt and status persist; save errors
            // are ignored.
            try
            {
                _projects.Save(project);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Root for scheduled CSV output: a fixed subfolder under the user's Documents folder.
    /// </summary>
    public static string ScheduledExportRootDir => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "VallaTec", "예약수집");

    /// <summary>
    /// Writes the current results as text-only CSV into a per-project folder, using a timestamped
    /// file name, and returns the full path.
    /// </summary>
    private async Task<string> ExportScheduledCsvAsync(string projectName)
    {
        // Image-looking cells and image columns are left out by BuildTextOnlyRows.
        var (headers, rowValues, _) = BuildTextOnlyRows(FullResults);
        var safeFileToken = MakeSafeFileName(projectName);
        var folder = System.IO.Path.Combine(ScheduledExportRootDir, safeFileToken);
        Directory.CreateDirectory(folder);
        // Second-level timestamps keep repeated runs of the same project from overwriting each
        // other.
        var path = System.IO.Path.Combine(folder, $"{safeFileToken}-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        // The file is written on the thread pool so the UI stays responsive.
        await Task.Run(() => Exporters.WriteCsvOrdered(path, headers, rowValues)).ConfigureAwait(true);
        return path;
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_', trims the result, falls
    /// back to "project" when empty and cuts it to 60 characters. On Windows, "a/b:c" becomes
    /// "a_b_c".
    /// </summary>
    private static string MakeSafeFileName(string name)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        var clean = new string((name ?? string.Empty).Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray())
            .Trim();
        if (clean.Length == 0) return "project";
        return clean.Length > 60 ? clean[..60] : clean;
    }

    /// <summary>
    /// Opens the manual selection window as a modal dialog on the UI thread. If the user confirms a
    /// selection, it converts the picked columns and rows into the same recipe and table state that
    /// auto analysis produces, then uploads and reports usage.
    /// </summary>
    private async Task StartManualModeAsync(Uri uri)
    {
        ClearError();
        IsBusy = true;
        Stage = "수동 모드 준비 중";
        StatusMessage = "브라우저 창을 띄워서 마우스로 항목/열을 선택해요.";

        try
        {
            ManualBrowserWindow? window = null;
            bool? result = null;

            // The window must be created on the UI thread, so a dispatcher is required.
            var dispatcher = Application.Current?.Dispatcher
                ?? throw new InvalidOperationException("UI 스레드를 사용할 수 없어요.");

            void CreateWindow()
            {
                var startUrl = uri.AbsoluteUri;
                // The window gets the analysis client only when logged in.
                var analysisApi = _license.IsLoggedIn ? _api : null;
                // A null cap tells the window that pages are unlimited.
                int? listPageCap = _license.ListPagesUnlimited ? null : _license.MaxListPagesCap;

                window = new ManualBrowserWindow(
                    startUrl,
                    analysisApi,
                    MaxPages,
                    listPageCap,
                    _shutdownCoopCts.Token,
                    NeedsLogin,
                    uri.Host,
                    CanPersistSiteSession,
                    _sessions,
                    _playwright,
                    _preprocessor,
                    _pace,
                    NormalizeExtractionGoal(ExtractHint));

                window.Owner = Application.Current?.MainWindow;
                // ShowDialog blocks until the window closes; the closure records both the window
                // and its result.
                result = window.ShowDialog();
            }

            try
            {
                // Called directly when already on the UI thread; otherwise the call is marshalled
                // there and awaited.
                if (dispatcher.CheckAccess())
                    CreateWindow();
                else
                    await dispatcher.InvokeAsync(CreateWindow).Task.ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ShowError(FriendlyExceptionMessage.DescribeManualModeOpenFailure(ex));
                Stage = "준비됨";
                return;
            }

            // The window stays null only if CreateWindow never assigned it.
            if (window is null)
                return;

            // A cancelled dialog, a missing selection or an empty item selector all count as
            // cancellation.
            if (result != true || window.CapturedSelection is not {} sel || string.IsNullOrEmpty(sel.ItemSelector))
            {
                Stage = "준비됨";
                StatusMessage = "수동 모드를 취소했어요.";
                return;
            }

            _lastHost = uri.Host;

            // Per-column detail flags, in selection order, for the row sanitizer.
            var detailPickedManual = new List<(bool IsDetail, string DisplayName)>(
                sel.Columns.Select(c => (
                    string.Equals(c.Source, "detail", StringComparison.Ordinal),
                    c.Name)));
            List<Dictionary<string, string>> manualImportRows;
            List<ManualColumnSpec> columnSpecs;
            try
            {
                // Sanitizing the rows and building the column specs can throw on conflicting
                // column data; the error is logged and shown as a duplicate-column problem.
                manualImportRows = RowDataHelper.SafeSanitizeManualRowsForImport(
                    sel.PreviewRows,
                    detailPickedManual);
                columnSpecs = BuildManualColumnSpecs(sel.Columns);
            }
            catch (Exception ex)
            {
                ExceptionLog.Write("manual-mode-import", ex);
                ShowError(FriendlyExceptionMessage.DescribeDuplicateColumnDataFailure("수동 모드"));
                Stage = "준비됨";
                return;
            }

            try
            {
                // Applied on the UI thread because it changes bound collections.
                if (dispatcher.CheckAccess())
                    ApplyManualImportToUi(sel, columnSpecs, manualImportRows, uri.Host);
                else
                    await dispatcher.InvokeAsync(() =>
                        ApplyManualImportToUi(sel, columnSpecs, manualImportRows, uri.Host)).Task.ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ExceptionLog.Write("manual-mode-ui", ex);
                ShowError(RowDataHelper.LooksLikeDuplicateKeyError(ex)
                    ? FriendlyExceptionMessage.DescribeDuplicateColumnDataFailure("수동 모드")
                    : FriendlyExceptionMessage.Describe("수동 모드", ex));
                Stage = "준비됨";
                return;
            }

            try
            {
                // A failed upload only adds a note; the imported rows stay on screen.
                await SaveCurrentResultsToServerAsync("수동 수집 결과").ConfigureAwait(true);
            }
            catch (Exception)
            {
                StatusMessage += "\n\n클라우드에 결과를 올리지 못했어요. CSV·Excel로 저장하는 것은 가능해요.";
            }

            // Reports row, item, column and page counts from the selection; not awaited.
            _ = _license.TrackUsageEventAsync(
                "crawl",
                new
                {
                    url = Url,
                    mode = "manual",
                    rows = manualImportRows.Count,
                    items = sel.ItemCount,
                    columns = sel.Columns.Count,
                    maxPages = MaxPages,
                    pagesCrawled = sel.PagesCrawled,
                },
                _shutdownCoopCts.Token);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Applies the synthesized recipe and preview, then fills FullResults from the sanitized rows
    /// with SetCell.
    /// </summary>
    private void ApplyManualImportToUi(
        ManualSelection sel,
        IReadOnlyList<ManualColumnSpec> columnSpecs,
        IReadOnlyList<Dictionary<string, string>> sanitizedRows,
        string host)
    {
        ApplyManualSelectionToUi(sel, columnSpecs, sanitizedPreviewRows: sanitizedRows);

        FullResults.Clear();
        foreach (var r in sanitizedRows)
        {
            var pr = new PreviewRow();
            foreach (var kv in r)
                RowDataHelper.SetCell(pr.Values, kv.Key, kv.Value);
            FullResults.Add(pr);
        }

        Stage = "수동 수집 완료";
        StatusMessage = $"수동 모드로 항목 {sel.ItemCount}개, 열 {sel.Columns.Count}개, 결과 {FullResults.Count}행을 받아왔어요.";
        // The saved-session note appears only when saving was allowed and a session file now
        // exists for the host.
        if (CanPersistSiteSession && _sessions.Exists(host))
            StatusMessage += $"\n{host} 로그인 세션을 이 PC에 저장했어요. 다음 자동 모드 분석·수집에 재사용할 수 있어요.";
        // Collected rows go to Step 4; an empty import stays at the results stage.
        Step = FullResults.Count > 0 ? 4 : 2;
    }

    /// <summary>
    /// Pairs each picked column with the spec built at the same index, adding its selector,
    /// attribute and source. The helper is expected to return one spec per column in the same
    /// order.
    /// </summary>
    private static List<ManualColumnSpec> BuildManualColumnSpecs(IReadOnlyList<ManualColumn> columns)
    {
        var fieldSpecs = RowDataHelper.BuildSpecsFromManualColumns(
            columns.Select(c => (string.Equals(c.Source, "detail", StringComparison.Ordinal), c.Name)));

        var list = new List<ManualColumnSpec>(columns.Count);
        // Index `i` links each column to its spec, so the helper's output order must follow the
        // input order.
        for (var i = 0; i < columns.Count; i++)
        {
            var c = columns[i];
            var spec = fieldSpecs[i];
            list.Add(new ManualColumnSpec(
                spec.IsDetail,
                spec.Index,
                spec.DisplayName,
                spec.StorageKey,
                c.Selector,
                c.Attribute,
                spec.IsDetail ? "detail" : "list"));
        }

        return list;
    }

    /// <summary>
    /// One manual column after naming: detail flag, position within its group, display name,
    /// storage key, selector, optional attribute and source string.
    /// </summary>
    private sealed record ManualColumnSpec(
        bool IsDetail,
        int Index,
        string DisplayName,
        string StorageKey,
        string Selector,
        string? Attribute,
        string Source);

    /// <summary>
    /// Builds an AnalyzeResponse from a manual selection so crawling, exports and projects can
    /// treat it like an AI result. It then refreshes labels, columns and up to 12 preview rows.
    /// </summary>
    private void ApplyManualSelectionToUi(
        ManualSelection sel,
        IReadOnlyList<ManualColumnSpec> columnSpecs,
        IReadOnlyList<Dictionary<string, string>>? sanitizedPreviewRows = null)
    {
        var listColsInfo = columnSpecs.Where(c => !c.IsDetail).ToList();
        var detailColsInfo = columnSpecs.Where(c => c.IsDetail).ToList();
        // Detail crawling needs both a link selector and at least one detail column.
        var hasDetail = !string.IsNullOrWhiteSpace(sel.DetailLinkSelector) && detailColsInfo.Count > 0;

        // Maps the manual pagination choice to a strategy. "next" needs a next selector and "url"
        // needs a pattern containing {page}; any other case becomes "none", so a URL pattern
        // without {page} gives a single page.
        var pagination = sel.PaginationMode switch
        {
            "next" when !string.IsNullOrWhiteSpace(sel.NextSelector) =>
                new PaginationStrategy
                {
                    Kind = "next_button",
                    NextSelector = sel.NextSelector,
                },
            "url" when !string.IsNullOrWhiteSpace(sel.UrlPattern)
                       && sel.UrlPattern.Contains("{page}", StringComparison.Ordinal) =>
                new PaginationStrategy
                {
                    Kind = "url_template",
                    UrlTemplate = sel.UrlPattern,
                },
            "infinite" => new PaginationStrategy { Kind = "infinite_scroll" },
            _ => new PaginationStrategy { Kind = "none" },
        };

        // Manual choices are treated as certain, hence confidence 1.0.
        var synthesized = new AnalyzeResponse
        {
            PageType = "list",
            ItemContainerSelector = sel.ItemSelector,
            Fields = listColsInfo.Select(c => new FieldRule
            {
                Name = c.DisplayName,
                Selector = c.Selector,
                Attribute = c.Attribute,
                Optional = false,
            }).ToList(),
            Pagination = pagination,
            DetailPage = new DetailPageStrategy
            {
                Enabled = hasDetail,
                LinkSelector = hasDetail ? sel.DetailLinkSelector : null,
                Fields = hasDetail
                    ? detailColsInfo.Select(c => new FieldRule
                    {
                        Name = c.DisplayName,
                        Selector = c.Selector,
                        Attribute = c.Attribute,
                        Optional = false,
                    }).ToList()
                    : [],
            },
            Confidence = 1.0,
            Reason = "manual selection",
        };

        // Replaces any earlier recipe, including one from auto analysis.
        _rules = synthesized;
        FoundItemCount = sel.ItemCount;
        PageTypeLabel = "수동 선택";
        // Pages with no pagination get their own manual-mode label; other kinds reuse the standard
        // label with a suffix.
        PaginationFriendly = synthesized.Pagination.Kind switch
        {
            "none" => "한 페이지짜리 (수동 모드)",
            var kind => MapPagination(kind) + " (수동 학습)",
        };
        DetailAvailable = hasDetail;
        // Manually chosen detail fields count as already analyzed.
        DetailAnalyzed = hasDetail;
        DetailAnalysisStatus = hasDetail
            ? "수동 모드에서 상세 링크와 열을 지정했어요. 메인 화면에서 «목록 + 상세 페이지»로 다시 수집할 수 있어요."
            : string.Empty;
        Confidence = 1.0;
        AnalyzeReason = "사용자가 브라우저에서 직접 항목/열을 선택했어요.";

        Columns.Clear();
        foreach (var c in columnSpecs)
        {
            Columns.Add(new PreviewColumn
            {
                Name = string.IsNullOrWhiteSpace(c.DisplayName) ? "열" : c.DisplayName.Trim(),
                StorageKey = c.StorageKey,
                Selector = c.Selector,
                Attribute = c.Attribute,
                Source = c.Source,
                IsEnabled = true,
            });
        }

        Preview.Clear();
        // Sanitized rows are preferred; the raw selection rows are used only when none are passed.
        var previewSource = sanitizedPreviewRows ?? sel.PreviewRows;
        var specs = columnSpecs.Select(s => (s.IsDetail, s.Index, s.DisplayName, s.StorageKey)).ToList();
        // Only the first 12 rows are turned into preview rows.
        foreach (var r in RowDataHelper.MaterializeManualRows(previewSource.Take(12), specs))
        {
            var pr = new PreviewRow();
            foreach (var kv in r)
                RowDataHelper.SetCell(pr.Values, kv.Key, kv.Value);
            Preview.Add(pr);
        }

        PreviewRowCount = Preview.Count;
        HasPreview = true;
        UpdateDetailFriendly();
        UpdateCrawlPlanHint(sel.ItemCount);
        // Suppressed because the detail fields were picked by hand and must not trigger an AI
        // detail analysis.
        _suppressScopeDetailAnalyze = true;
        try
        {
            ScopeMode = hasDetail ? "list_and_detail" : "list";
        }
        finally
        {
            _suppressScopeDetailAnalyze = false;
        }
    }

    /// <summary>
    /// Clears the recipe, login state and every table. It asks first only when the app is at the
    /// results stage and holds data.
    /// </summary>
    [RelayCommand]
    private void Reset()
    {
        // The warning dialog appears only at Step 2 or later with rules or rows present, and
        // defaults to No.
        if (Step >= 2 && (_rules is not null || FullResults.Count > 0 || Preview.Count > 0 || Columns.Count > 0))
        {
            var r = MessageBox.Show(
                Application.Current?.MainWindow,
                "지금까지의 분석·수집 결과가 모두 지워져요. 파일로 저장하지 않은 내용은 되돌릴 수 없어요.\n\n처음부터 다시 할까요?",
                "다시 분석",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (r != MessageBoxResult.Yes)
                return;
        }

        _rules = null;
        _lastHost = null;
        AwaitingSiteLogin = false;
        // Forgetting the confirmed hosts means the next analysis asks for the site login again.
        _siteLoginAcknowledgedHosts.Clear();
        HasPreview = false;
        Step = 0;
        Stage = "준비됨";
        StatusMessage = string.Empty;
        ClearError();
        Preview.Clear();
        FullResults.Clear();
        Columns.Clear();
        FoundItemCount = 0;
        PreviewRowCount = 0;
        CrawlPlanHint = string.Empty;
    }

    /// <summary>
    /// Each export command passes its format to the shared export routine.
    /// </summary>
    [RelayCommand]
    private async Task ExportCsv() => await ExportInternalAsync("csv").ConfigureAwait(true);

    [RelayCommand]
    private async Task ExportXlsx() => await ExportInternalAsync("xlsx").ConfigureAwait(true);

    [RelayCommand]
    private async Task ExportJson() => await ExportInternalAsync("json").ConfigureAwait(true);

    /// <summary>
    /// Exports either FullResults or, if empty, Preview. With duplicate enabled column names the
    /// text is written by position. Otherwise image URLs are downloaded next to the file, and the
    /// file is written with keyed rows. The export gate is held from the dialog until the end and
    /// released on every exit.
    /// </summary>
    private async Task ExportInternalAsync(string fmt)
    {
        if (FullResults.Count == 0 && Preview.Count == 0)
        {
            ShowError("아직 저장할 데이터가 없어요. 먼저 분석/수집을 실행해주세요.");
            return;
        }

        // CompareExchange sets the gate to 1 only if it was 0; a non-zero previous value means
        // another export holds it.
        if (Interlocked.CompareExchange(ref _exportInFlight, 1, 0) != 0)
        {
            StatusMessage = "다른 저장이 진행 중이에요. 잠시만 기다렸다가 다시 눌러 주세요.";
            return;
        }

        // Updates the close and save flags now that the gate is held.
        NotifyExportGateChanged();

        ClearError();
        SaveFileDialog dlg;
        // The default name carries a timestamp and the chosen format's extension.
        dlg = new SaveFileDialog
        {
            Filter = fmt switch
            {
                "csv" => "CSV (*.csv)|*.csv",
                "xlsx" => "Excel (*.xlsx)|*.xlsx",
                _ => "JSON (*.json)|*.json",
            },
            FileName = $"vallatec-{DateTime.Now:yyyyMMdd-HHmmss}.{fmt}",
        };
        // Cancelling the dialog releases the gate without writing anything.
        if (dlg.ShowDialog() != true)
        {
            Interlocked.Exchange(ref _exportInFlight, 0);
            NotifyExportGateChanged();
            return;
        }

        string outPath;
        try
        {
            // GetFullPath throws on malformed paths; that case releases the gate and shows a hint.
            outPath = Path.GetFullPath(dlg.FileName);
        }
        catch (Exception)
        {
            Interlocked.Exchange(ref _exportInFlight, 0);
            NotifyExportGateChanged();
            ShowError("저장할 위치를 인식하지 못했어요. 다른 폴더나 파일 이름을 선택해 주세요.");
            return;
        }

        // Falls back to the preview rows when no crawl has run.
        var source = FullResults.Count > 0 ? FullResults : Preview;
        var enabledColumns = Columns.Where(c => c.IsEnabled).ToList();
        // Names are compared exactly (ordinal); a list with no enabled columns counts as having no
        // duplicates.
        var hasDuplicateNames = enabledColumns.Count > 0
            && enabledColumns.Select(c => c.Name).Distinct(StringComparer.Ordinal).Count() != enabledColumns.Count;
        var hasImageColumns = enabledColumns.Any(c => LooksLikeImageColumn(c.Name, c.Attribute));

        // The warning is added only for non-CSV formats above 200,000 rows.
        var largeRowNote =
            source.Count > 200_000 && fmt != "csv"
                ? $" 행이 {source.Count:N0}개로 많아요. 저장이 느리거나 실패하면 CSV로 먼저 저장해 보세요."
                : string.Empty;

        try
        {
            StatusMessage = "파일로 저장하는 중이에요…" + largeRowNote;

            // Positional writers keep columns with the same name apart. Image cells are removed,
            // so this path saves text only.
            if (hasDuplicateNames)
            {
                var (headers, rowValues, _) = BuildTextOnlyRows(source);

                await Task.Run(() =>
                {
                    switch (fmt)
                    {
                        case "csv":
                            Exporters.WriteCsvOrdered(outPath, headers, rowValues);
                            break;
                        case "xlsx":
                            Exporters.WriteXlsxOrdered(outPath, "data", headers, rowValues);
                            break;
                        default:
                            Exporters.WriteJsonOrdered(outPath, headers, rowValues);
                            break;
                    }
                }).ConfigureAwait(true);

                StatusMessage = $"저장 완료: {outPath}";
                if (hasImageColumns)
                    StatusMessage += " · 열 이름이 중복되어 이미지 내려받기는 건너뛰고 텍스트만 저장했어요. 열 이름을 다르게 바꾸면 이미지도 저장돼요.";
                StatusMessage += largeRowNote;
                return;
            }

            // Rows are keyed by storage key; each ColumnInfo carries the name, attribute and
            // storage key for the image helper.
            var colInfos = enabledColumns.Select(c => new ImageAssetExporter.ColumnInfo(c.Name, c.Attribute, c.StorageKey)).ToList();
            var workingRows = new List<Dictionary<string, string>>(source.Count);
            foreach (var r in source)
            {
                var dict = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var c in enabledColumns)
                {
                    // A missing cell is stored as null.
                    r.Values.TryGetValue(c.StorageKey, out var val);
                    dict[c.StorageKey] = val!;
                }
                workingRows.Add(dict);
            }

            // The helper may add columns and an images folder. It receives the shutdown token, so
            // app shutdown stops downloads.
            var (colsA, rowsA, imagesDir) = await ImageAssetExporter
                .AugmentWithLocalImagesAsync(colInfos, workingRows, outPath, _shutdownCoopCts.Token)
                .ConfigureAwait(true);

            // When images were downloaded, the URL cell is blanked wherever a matching "_파일명"
            // column received a file name.
            if (imagesDir is not null)
            {
                foreach (var row in rowsA)
                {
                    foreach (var c in colInfos)
                    {
                        if (!row.TryGetValue(c.LookupKey, out var v) || !LooksLikeImageValue(v))
                            continue;
                        // Only cells that look like image URLs and have a non-empty file name next
                        // to them are blanked.
                        if (row.TryGetValue(c.Name + "_파일명", out var fn) && !string.IsNullOrEmpty(fn))
                            row[c.LookupKey] = null!;
                    }
                }
            }

            // Copies each value from its LookupKey to the column's display name as well; the
            // blanking above runs first, so blanked cells copy as null.
            foreach (var row in rowsA)
            {
                foreach (var c in colInfos)
                {
                    if (row.TryGetValue(c.LookupKey, out var scalar))
                        row[c.Name] = scalar;
                }
            }

            // Files are written on the thread pool; the format picks the writer.
            await Task.Run(() =>
            {
                switch (fmt)
                {
                    case "csv":
                        Exporters.WriteCsv(outPath, colsA, rowsA);
                        break;
                    case "xlsx":
                        Exporters.WriteXlsx(outPath, "data", colsA, rowsA);
                        break;
                    default:
                        Exporters.WriteJson(outPath, colsA, rowsA);
                        break;
                }
            }).ConfigureAwait(true);

            // The message names the images folder only when images were saved.
            StatusMessage = imagesDir is not null
                ? $"저장 완료: {outPath} · 이미지는 {imagesDir} 폴더에 내려받았고, 파일 이름은 «_파일명» 열에 넣었어요."
                : $"저장 완료: {outPath}";
            StatusMessage += largeRowNote;
        }
        catch (OperationCanceledException)
        {
            // A cancelled export may leave a partial file, so the user is told to save again.
            ShowError("저장이 중단되었어요. 파일이 일부만 저장되었을 수 있으니 다시 저장해 주세요.");
        }
        catch (Exception ex)
        {
            ShowError("내보내기 중 문제가 생겼어요.\n\n" + DescribeExportFailure(ex));
        }
        finally
        {
            // The gate is released last, on every path that got past the dialog.
            Interlocked.Exchange(ref _exportInFlight, 0);
            NotifyExportGateChanged();
        }
    }

    /// <summary>
    /// Turns export exceptions into user advice. An InvalidOperationException whose message already
    /// mentions saving is shown as is, access and IO errors get fixed hints, and anything else goes
    /// to the shared describer.
    /// </summary>
    private static string DescribeExportFailure(Exception ex)
    {
        // The ordinal Contains check means only messages containing that exact word pass through
        // unchanged.
        if (ex is InvalidOperationException && ex.Message.Contains("저장", StringComparison.Ordinal))
            return ex.Message;

        if (ex is UnauthorizedAccessException)
            return "이 위치에 쓸 권한이 없거나 읽기 전용 폴더일 수 있어요. 다른 폴더나 바탕화면을 선택해 보세요.";
        if (ex is IOException)
            return "파일을 저장하지 못했어요. 같은 파일을 다른 프로그램에서 열지 않았는지, 디스크 공간이 충분한지 확인한 뒤 다시 시도해 주세요.";
        return FriendlyExceptionMessage.Describe("저장", ex);
    }

    /// <summary>
    /// Uploads the current results as text. It does nothing when logged out, when there are no rows
    /// or when the data matches the last upload. On a plan without cloud save it adds a note
    /// instead. The result of the attempt is appended to StatusMessage.
    /// </summary>
    private async Task SaveCurrentResultsToServerAsync(string label)
    {
        // Anonymous users never upload.
        if (!_license.IsLoggedIn) return;
        var source = FullResults.Count > 0 ? FullResults : Preview;
        if (source.Count == 0) return;

        // Only the keyed maps are used; image values in them are already null.
        var (_, _, rows) = BuildTextOnlyRows(source);
        if (rows.Count == 0)
            return;

        // Same column filter as BuildTextOnlyRows, so the server never receives image columns.
        var enabled = Columns.Where(c => c.IsEnabled && !LooksLikeImageColumn(c.Name, c.Attribute)).ToList();
        // A shared set makes duplicate display names unique before they become dictionary keys.
        var used = new HashSet<string>(StringComparer.Ordinal);
        var serverColumns = enabled
            .Select(c => RowDataHelper.EnsureUniqueColumnName(c.Name, used, false))
            .ToList();
        // Rows are re-keyed from storage keys to the unique server names; cells missing from a row
        // are left out.
        var normalizedRows = rows.Select(row =>
        {
            var normalized = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var i = 0; i < enabled.Count; i++)
            {
                if (row.TryGetValue(enabled[i].StorageKey, out var value))
                    normalized[serverColumns[i]] = value;
            }
            return normalized;
        }).ToList();

        // The signature combines the URL, the column and row counts, the column names joined by
        // the ASCII unit separator, and a SHA-256 of the serialized rows, so any changed cell
        // gives a new signature.
        var signature = $"{Url}|{serverColumns.Count}|{normalizedRows.Count}|{string.Join("\u001F", serverColumns)}|"
            + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(normalizedRows)));
        // An identical dataset is skipped quietly and the status text is left as it is.
        if (signature == _lastServerSaveSignature) return;
        // The plan check runs after the duplicate check, so an unchanged dataset produces no plan
        // notice.
        if (!_license.CloudSaveAllowed)
        {
            StatusMessage += " · 무료 플랜은 웹(마이페이지)에 결과를 저장할 수 없어요. Plus 이상에서 가능합니다.";
            return;
        }

        try
        {
            var save = await _license.SaveCrawlDatasetAsync(
                    string.IsNullOrWhiteSpace(Url) ? null : Url,
                    label,
                    serverColumns,
                    normalizedRows,
                    _shutdownCoopCts.Token)
                .ConfigureAwait(true);
            // The signature is stored only after the server confirms, so a failed upload can be
            // retried.
            if (save?.Success == true)
            {
                _lastServerSaveSignature = signature;
                StatusMessage += $" · 텍스트 데이터 {save.RowCount}행을 서버에 저장했어요.";
            }
            else if (!string.IsNullOrWhiteSpace(save?.ErrorBody))
            {
                // An error body that names the free-plan restriction gets the plan notice; any
                // other error gets a retry notice.
                StatusMessage += CloudSaveBlockedMessage(save.ErrorBody)
                    ? " · 무료 플랜은 웹(마이페이지) 백업을 쓸 수 없어요. https://webtool.example/pricing"
                    : " · 서버 저장은 잠시 후 다시 시도해주세요.";
            }
        }
        catch
        {
            // Exceptions only add a retry notice; the caller's work is not interrupted.
            StatusMessage += " · 서버 저장은 잠시 후 다시 시도해주세요.";
        }
    }

    /// <summary>
    /// Looks for a fixed refusal phrase, ignoring case, either anywhere in the raw body or in the
    /// string "detail" property of a JSON body.
    /// </summary>
    private static bool CloudSaveBlockedMessage(string? raw)
    {
        const string blockedPhrase = "cloud dataset save not available on free plan";
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        // The plain-text check comes first, so a non-JSON body can still match.
        if (raw.Contains(blockedPhrase, StringComparison.OrdinalIgnoreCase))
            return true;

        // A body that is not valid JSON ends as no match.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            if (doc.RootElement.TryGetProperty("detail", out var detail)
                && detail.ValueKind == System.Text.Json.JsonValueKind.String)
                return (detail.GetString() ?? "").Contains(blockedPhrase, StringComparison.OrdinalIgnoreCase);
        }
        catch (System.Text.Json.JsonException)
        {
        }

        return false;
    }

    /// <summary>
    /// Builds the export columns and rows without images. Headers come from the enabled non-image
    /// columns, blank names getting a placeholder. If there are none, the keys starting "__c" or
    /// "__d" found in the rows are used, each key doubling as its header. Cells that look like
    /// image URLs become null.
    /// </summary>
    private (List<string> Headers, List<List<string>> RowValues, List<Dictionary<string, string>> RowMaps) BuildTextOnlyRows(
        IEnumerable<PreviewRow> source)
    {
        // Column order follows Columns, which gives the order of the headers and of each
        // positional row.
        var exportColsFlat = Columns.Where(c => c.IsEnabled && !LooksLikeImageColumn(c.Name, c.Attribute)).ToList();
        // The fallback keeps keys in the order they are first met in the rows.
        var columnSpecs = exportColsFlat.Count > 0
            ? exportColsFlat.Select(c => (c.StorageKey, string.IsNullOrWhiteSpace(c.Name) ? "열" : c.Name.Trim())).ToList()
            : source
                .SelectMany(r => r.Values.Keys)
                .Where(k => k.StartsWith("__c", StringComparison.Ordinal)
                    || k.StartsWith("__d", StringComparison.Ordinal))
                .Distinct(StringComparer.Ordinal)
                .Select(k => (k, k))
                .ToList();

        var headers = columnSpecs.Select(s => s.Item2).ToList();
        var rowValues = new List<List<string>>();
        var rowMaps = new List<Dictionary<string, string>>();

        foreach (var r in source)
        {
            var values = new List<string>();
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (storageKey, _) in columnSpecs)
            {
                r.Values.TryGetValue(storageKey, out var cell);
                // A cell that holds any image URL is dropped entirely, not just the URL part.
                var val = LooksLikeImageValue(cell) ? null : cell;
                values.Add(val!);
                map[storageKey] = val!;
            }
            rowValues.Add(values);
            rowMaps.Add(map);
        }

        return (headers, rowValues, rowMaps);
    }

    /// <summary>
    /// Treats a column as an image column when its attribute is one of the listed source-style
    /// attributes, or when its lower-cased name contains one of the image words.
    /// </summary>
    private static bool LooksLikeImageColumn(string? name, string? attribute)
    {
        var attr = attribute?.Trim().ToLowerInvariant();
        if (attr is "src" or "srcset" or "data-src" or "data-img" or "data-original" or "data-lazy-src" or "data-lazy" or "data-srcset" or "data-image")
            return true;

        // Lower-casing with the invariant culture lets English names match in any letter case.
        var n = name.ToLowerInvariant();
        return n.Contains("이미지") || n.Contains("사진") || n.Contains("썸네일") || n.Contains("image") || n.Contains("img") || n.Contains("photo") || n.Contains("thumb") || n.Contains("thumbnail") || n.Contains("picture");
    }

    /// <summary>
    /// Splits the cell on newlines, pipes and commas, trims the pieces and checks each with the
    /// image-URL helper. For example, a two-line cell whose second line is an image link counts as
    /// an image value.
    /// </summary>
    private static bool LooksLikeImageValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        return value.Split(['\n', '|', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(ImageAssetExporter.IsLikelyImageHttpUrl);
    }

    // --- helpers -----------------------------------------------------------

    private void UpdateDetailFriendly()
    {
        // Picks the detail summary in priority order: no link detected, analysis running, last
        // analysis failed, then the field summary.
        if (!DetailAvailable)
        {
            DetailFriendly = "AI가 상세 페이지 링크를 감지하지 못했어요";
            return;
        }

        if (IsDetailAnalyzing)
        {
            DetailFriendly = "상세 링크 감지됨. 대표 상세 페이지를 열어 필드를 분석 중입니다.";
            return;
        }

        // A status message with no analyzed fields means the last attempt failed, so that message
        // is shown.
        if (!string.IsNullOrWhiteSpace(DetailAnalysisStatus) && !DetailAnalyzed)
        {
            DetailFriendly = DetailAnalysisStatus;
            return;
        }

        // Before any rules exist the field list is empty, which leads to the "choose list +
        // detail" hint.
        var fields = _rules?.DetailPage.Fields ?? new List<FieldRule>();
        DetailFriendly = DetailPageSummary(fields.Count, fields.Select(f => f.Name).Take(4).ToList());
    }

    /// <summary>
    /// Zero fields gives the hint to choose the detail scope. Otherwise it shows the count and up
    /// to four names; for example, 6 fields list the first four followed by an ellipsis.
    /// </summary>
    private static string DetailPageSummary(int count, List<string> fieldNamesPreview)
    {
        const string ScopeListPlusHint =
            "상세 링크 감지됨. '목록 + 상세 페이지'를 선택하면 대표 상세 페이지를 열어 추가 필드를 분석합니다.";

        if (count <= 0) return ScopeListPlusHint;
        var preview = string.Join(", ", fieldNamesPreview);
        // The ellipsis is added only when names were left out of the preview.
        if (count > 4) preview += "…";
        return $"각 항목 클릭 시 상세 페이지에서 채우는 정보 {count}개 ({preview})";
    }

    /// <summary>
    /// Any unknown or "none" kind is shown as a single page.
    /// </summary>
    private static string MapPagination(string kind) => kind switch
    {
        "next_button" => "다음 페이지 버튼이 있는 페이지",
        "infinite_scroll" => "스크롤하면 더 보이는 무한 스크롤 페이지",
        "url_template" => "URL의 page 번호로 이동하는 페이지",
        _ => "한 페이지짜리 (페이지 이동 없음)",
    };

    /// <summary>
    /// Clears the status line so only the error is shown; ClearError undoes the flag and text.
    /// </summary>
    private void ShowError(string msg)
    {
        HasError = true;
        ErrorMessage = msg;
        StatusMessage = string.Empty;
    }

    /// <summary>Shows a user-safe error and refreshes the quota badge.</summary>
    public void NotifyLicenseProblem(string message)
    {
        // Shows the message through the normal error path.
        ShowError(message);
        // Starts a quota refresh without waiting and without `force`, so the 60-second throttle
        // still applies.
        _ = RefreshQuotaFromServerAsync();
    }

    /// <summary>
    /// Only the sanitized goal text is sent to the server.
    /// </summary>
    private static string NormalizeExtractionGoal(string raw) =>
        ExtractionGoalSanitizer.Sanitize(raw).Goal;

    /// <summary>
    /// Maps exceptions to user messages in order: Playwright navigation or closed-tab errors,
    /// cancellation (timeout or not), timeout text, DNS failure, connection text. Anything else
    /// falls through to a line with the stage, the exception type and a shortened message.
    /// </summary>
    private static string FriendlyAnalyzeException(Exception ex, string? stage = null)
    {
        var step = string.IsNullOrWhiteSpace(stage) ? "분석" : stage.Trim();

        // Playwright messages that match neither case fall through to the general checks below.
        if (ex is PlaywrightException pe)
        {
            var m = pe.Message ?? string.Empty;
            if (m.Contains("Execution context was destroyed", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("Most likely because of a navigation", StringComparison.OrdinalIgnoreCase))
                return "페이지가 분석 도중 다시 로드되었어요. 로그인/팝업 처리가 끝난 뒤 다시 시도해 주세요.";
            if (m.Contains("Target closed", StringComparison.OrdinalIgnoreCase))
                return "브라우저 탭이 닫혔거나 새로 고침되었어요. 페이지를 다시 연 뒤 재시도해 주세요.";
        }

        // A cancellation whose message mentions a timeout is reported as a slow response;
        // otherwise as an interruption.
        if (ex is OperationCanceledException oce)
        {
            if (oce.Message.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                || oce.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
                return "페이지 분석 응답이 지연되고 있어요. 잠시 후 다시 시도해 주세요.";
            return "분석이 중단되었어요. 필요하면 다시 시도해 주세요.";
        }

        var msg = ex.Message;
        if (msg.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("timeout", StringComparison.OrdinalIgnoreCase))
            return "페이지 분석 응답이 지연되고 있어요. 잠시 후 다시 시도해 주세요.";

        if (msg.Contains("No such host", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("Name or service not known", StringComparison.OrdinalIgnoreCase))
            return "분석 서버 주소를 찾지 못했어요. 인터넷 연결이나 서버 주소를 확인해 주세요.";

        if (msg.Contains("connection", StringComparison.OrdinalIgnoreCase))
            return "분석 서버와 연결하지 못했어요. 잠시 후 다시 시도해 주세요.";

        // Without a stage the step word defaults to analysis.
        return $"{step} 단계에서 문제가 생겼어요. {ex.GetType().Name}: {TrimForUser(msg)}";
    }

    /// <summary>
    /// Flattens line breaks to spaces and shortens messages over 180 characters, adding an
    /// ellipsis; a blank message gets fixed placeholder text.
    /// </summary>
    private static string TrimForUser(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return "상세 오류가 비어 있습니다.";
        // Line breaks are replaced before measuring the length, so the 180-character limit applies
        // to the single-line text.
        message = message.Replace("\r", " ").Replace("\n", " ").Trim();
        return message.Length <= 180
            ? message
            : message[..180] + "…";
    }

    /// <summary>
    /// Resets only the error flag and text; the status message is left alone.
    /// </summary>
    private void ClearError()
    {
        HasError = false;
        ErrorMessage = string.Empty;
    }
}
