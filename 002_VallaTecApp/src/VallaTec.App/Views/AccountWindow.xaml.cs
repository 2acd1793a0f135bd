using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using VallaTec.App.Services;
using VallaTec.App.ViewModels;
using VallaTec.Core;
using VallaTec.Licensing;
using VallaTec.Session;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace VallaTec.App.Views;

/// <summary>
/// "계정" 팝업 — 이메일/비밀번호로 로그인해요.
///
/// 회원가입은 웹사이트에서 받아요 — 결제 화면이 웹에 붙어 있어서입니다.
/// 그래서 비로그인일 때는 웹 가입 링크를 함께 보여 줘요.
/// </summary>
public partial class AccountWindow : Window
{
    private readonly LicenseClient _license;
    private readonly IConfiguration _config;
    private readonly AuthCredentialStore _authStore;

    public AccountWindow(
        LicenseClient license,
        IConfiguration config,
        AuthCredentialStore authStore,
        SessionStore sessions,
        PlaywrightHost playwright)
    {
        InitializeComponent();
        _license = license;
        _config = config;
        _authStore = authStore;
        Loaded += OnWindowLoaded;
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Only the checkbox state is restored from the store here. The stored token is not read by
        // this window.
        var saved = _authStore.Load();
        if (saved is not null)
            AutoLoginCheck.IsChecked = saved.AutoLogin;

        Refresh();
        // 열릴 때 최신 상태 확인 — 웹에서 구독한 직후일 수 있으니.
        // 로그인된 상태일 때만. 비로그인이면 에러만 띄우니까요.
        // 화면이 열리자마자 패널을 닫지 않으려고 여기선 await하지 않음 — 결과는 아래에서 UI에 반영.
        if (_license.IsLoggedIn)
        {
            // Not awaited on purpose. The method catches its own sync failures and shows them as
            // status text, so discarding the task does not leave the user without a message.
            _ = SyncAndRefreshUiInBackgroundAsync();
        }
    }

    /// <summary>
    /// 로그인 상태이고 인증키가 있을 때만 자동로그인 정보를 유지한다.
    /// </summary>
    private void PersistAuthPreference()
    {
        // Without a refresh token there is nothing to keep, so any stored entry is removed instead
        // of being left stale.
        if (!_license.IsLoggedIn || string.IsNullOrEmpty(_license.RefreshToken))
        {
            _authStore.Clear();
            return;
        }
        // Collapsing the checkbox does not reset IsChecked, so this reads the choice the user made
        // before logging in.
        var autoLogin = AutoLoginCheck.IsChecked == true;
        if (!autoLogin)
        {
            // 사용자가 끈 경우 이전에 저장된 토큰을 지워 재기동 시 남지 않도록.
            _authStore.Clear();
            return;
        }
        _authStore.Save(new AuthCredentialStore.StoredAuth
        {
            Email = _license.Email ?? string.Empty,
            RefreshToken = _license.RefreshToken!,
            AutoLogin = true,
        });
    }

    private void Refresh()
    {
        AutoLoginCheck.Visibility = _license.IsLoggedIn ? Visibility.Collapsed : Visibility.Visible;
        SignupHint.Visibility = _license.IsLoggedIn ? Visibility.Collapsed : Visibility.Visible;
        if (_license.IsLoggedIn)
        {
            EmailBox.Text = _license.Email ?? string.Empty;
            EmailBox.IsEnabled = false;
            PasswordBox.IsEnabled = false;
            LoginBtn.IsEnabled = false;
            LogoutBtn.IsEnabled = true;
            // 상태 패널 text/부속문구는 UpdateLoggedInStatus() / 동기화 이후 갱신 — 지금 덮어쓰면 기존 안내가 사라짐
            return;
        }

        // 비로그인입니다. 로그아웃 직후에 띄웠던 '로그아웃했어요.' 같은 안내나,
        // 오프라인 동기화(SyncLicenseAsync) 에러가 화면에 남아 있으면
        // 다음 로그인 시도에서 "로그인 메시지가 안 사라져요"로 보입니다.
        // 비로그인 상태에서는 상태줄을 비우고, 같이 붙는 부속문구도 숨겨요.
        StatusPanel.Visibility = Visibility.Collapsed;
        StatusText.Text = string.Empty;
        PlanHint.Visibility = Visibility.Collapsed;
        UpgradeHint.Visibility = Visibility.Collapsed;

        EmailBox.IsEnabled = true;
        PasswordBox.IsEnabled = true;
        LoginBtn.IsEnabled = true;
        LogoutBtn.IsEnabled = false;
    }

    private void OnLoginClicked(object sender, RoutedEventArgs e) =>
        UiSafeAsync.Run(this, nameof(OnLoginClicked), OnLoginClickedAsync, false, "계정");

    private async Task OnLoginClickedAsync()
    {
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        if (string.IsNullOrEmpty(email)) { ShowStatus("이메일을 입력해 주세요.", false); return; }
        if (string.IsNullOrEmpty(password)) { ShowStatus("비밀번호를 입력해 주세요.", false); return; }
        // The checks run in order, so an empty password is reported as missing, not as too short.
        if (password.Length < 8) { ShowStatus("비밀번호는 8자 이상이에요.", false); return; }

        // The button stays disabled for the whole request so a second click cannot start a
        // parallel login. The finally block turns it back on.
        LoginBtn.IsEnabled = false;
        ShowStatus("로그인 중…");

        try
        {
            var outcome = await _license.LoginAsync(email, password);

            if (!outcome.Success)
            {
                ShowStatus(LoginFailureMessage(outcome.StatusCode, outcome.ErrorBody), false);
                return;
            }

            PersistAuthPreference();
            UpdateLoggedInStatus();
            // 로그인 HTTP 성공 != 플랜 동기화 성공. UI 갱신은 Sync 이후에 비동기로 진행.
            // SyncLicenseAsync/RefreshQuota가 일시 실패해도 "로그인"은 끝난 상태로 두고 문구로 톤다운.
            ShowStatus("로그인됐어요. 바로 수집을 시작할 수 있습니다.\n플랜 정보는 뒤에서 확인 중이에요.", true);
            _ = SyncAndRefreshUiInBackgroundAsync();
        }
        catch (Exception ex)
        {
            ShowStatus(FriendlyException(ex), false);
        }
        finally
        {
            // 비로그인 Refresh()는 상태줄을 비우므로, 실패 안내가 남도록 버튼만 다시 켜요.
            if (_license.IsLoggedIn) Refresh();
            else LoginBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// 토큰 교환 후: 선택적 동기화·쿼터 새로고침이 실패해도 로그인 상태는 유지. 상태 문구만 교체해 UX를 부드럽게.
    /// </summary>
    private async Task SyncAndRefreshUiInBackgroundAsync()
    {
        if (!_license.IsLoggedIn) return;

        // Falls back to "0.0.0" when the config key is absent, so the sync always receives a
        // version string.
        var version = _config["App:Version"] ?? "0.0.0";
        var osInfo = Environment.OSVersion.VersionString;
        // One 8-second budget covers both the license sync and the quota refresh. A timeout in
        // either call lands in the cancellation branch below.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));

        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which ShowStatus and
            // the control updates after it need.
            await _license.SyncLicenseAsync(version, osInfo, cts.Token).ConfigureAwait(true);
            await _license.RefreshMonthlyQuotaAsync(cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            ShowStatus(
                "로그인됐어요. 플랜 정보 확인이 지연되고 있어요. 수집은 시작할 수 있고, 상태는 곧 다시 갱신됩니다.",
                true);
            return;
        }
        catch (Exception)
        {
            ShowStatus(
                "로그인됐어요. 플랜 정보는 잠시 후 다시 확인할게요.",
                true);
            return;
        }

        try
        {
            // Resolved from the global container at call time. This only runs after both sync
            // calls have succeeded.
            var main = App.Services.GetRequiredService<MainViewModel>();
            await main.RefreshQuotaFromServerAsync(default, force: true).ConfigureAwait(true);
        }
        catch (Exception)
        {
            /* 쿼터 실패는 메인 쿼터 카드에서 재확인 */
        }

        // 성공·동일 톤으로 UI만 맞춤(선택). 과한 '동기화 완료' 배지는 생략해 혼란 최소화.
        UpdateLoggedInStatus();
    }

    private void UpdateLoggedInStatus()
    {
        // If a logout happens while the background sync is still running, this guard keeps the
        // panel as Refresh() left it.
        if (!_license.IsLoggedIn)
        {
            return;
        }

        StatusPanel.Visibility = Visibility.Visible;
        StatusPanel.Background = (System.Windows.Media.Brush)FindResource("Brush.PillSuccessBg");
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("Brush.PillSuccessFg");
        StatusText.Text = "로그인됨 · " + _license.Email;

        var planLabel = PlanDisplayName(_license.ActivePlan);
        if (!string.IsNullOrEmpty(planLabel))
        {
            PlanHint.Visibility = Visibility.Visible;
            if (_license.AiQuotaUnlimited)
            {
                PlanHint.Text = $"{planLabel} · AI 분석 무제한";
            }
            else if (_license.MonthlyAiAllowance is { } allowance)
            {
                // With the N0 format, 1234 used of 3000 shows as "AI 1,234 / 3,000회" in a culture
                // that groups by comma.
                PlanHint.Text = $"{planLabel} · AI {_license.MonthlyAiUsed:N0} / {allowance:N0}회 (이번 달)";
            }
            else
            {
                PlanHint.Text = $"{planLabel} 플랜";
            }
        }
        else
        {
            PlanHint.Visibility = Visibility.Collapsed;
        }

        // A null plan counts as "free", so the upgrade hint shows both for a missing plan and for
        // the free plan.
        var slug = (_license.ActivePlan ?? "free").Trim().ToLowerInvariant();
        var showUpgrade = slug is "" or "free";
        UpgradeHint.Visibility = showUpgrade ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>서버가 돌려주는 plan slug를 표시 이름으로 — 빌링 가격표와 같은 명칭.</summary>
    private static string PlanDisplayName(string? slug) => (slug ?? "").Trim().ToLowerInvariant() switch
    {
        // 웹 슬러그(plus/pro)와 이전 라운드 별칭(team) 모두 정규화합니다.
        "plus" => "Plus",
        "pro" or "team" => "Pro",
        "free" => "Free",
        _ => string.IsNullOrEmpty(slug) ? "" : slug,
    };

    private void OnLogoutClicked(object sender, RoutedEventArgs e)
    {
        var answer = MessageBox.Show(
            this,
            "로그아웃할까요? 이 PC에 저장된 자동 로그인 정보도 지워져요.",
            "계정",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return;

        _license.Logout();
        // Clearing the store here as well means a later window open finds nothing to restore.
        _authStore.Clear();

        // 보안 — 메모리에 남아 있던 자동 로그인 사용자도 로그아웃 후에는 끕니다.
        // 그렇지 않으면 바로 다음에 OnWindowLoaded가 디스크에서 다시 켜 버려요.
        AutoLoginCheck.IsChecked = false;

        PasswordBox.Password = string.Empty;
        Refresh();
        ShowStatus("로그아웃했어요.");
    }

    private void OnSignupLinkClicked(object sender, RoutedEventArgs e) => OpenWebUrl("/register");

    /// <summary>
    /// 무료 플랜일 때 보이는 업그레이드 안내. 클릭은 플랜 비교 웹으로 유도.
    /// </summary>
    private void OnUpgradeLinkClicked(object sender, RoutedEventArgs e) => OpenWebUrl("/pricing");

    private void OpenWebUrl(string path)
    {
        // Trailing slashes are trimmed so "base/" + "/pricing" does not produce a double slash.
        var baseUrl = (_config["Api:BaseUrl"] ?? "https://service.example").TrimEnd('/');
        var url = baseUrl + path;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        catch
        {
            // Any launch failure falls back to showing the full URL so the user can open it by
            // hand.
            ShowStatus($"브라우저를 열지 못했어요. {url} 에 접속해 주세요.");
        }
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();

    private void ShowStatus(string message, bool? success = null)
    {
        StatusPanel.Visibility = Visibility.Visible;
        StatusText.Text = message;
        // Both null (neutral) and false hide the plan hints. Only true leaves them as they were.
        if (success != true)
        {
            // 성공이 아닐 때는 남아 있던 플랜 안내를 숨겨
            // 성공/실패가 한 화면에 섞이지 않게 해요.
            PlanHint.Visibility = Visibility.Collapsed;
            UpgradeHint.Visibility = Visibility.Collapsed;
        }
        // Three tones: true uses the success brushes, false uses a fixed MistyRose background with
        // the error brush, and null uses the neutral resources.
        StatusPanel.Background = success == true
            ? (System.Windows.Media.Brush)FindResource("Brush.PillSuccessBg")
            : success == false
                ? System.Windows.Media.Brushes.MistyRose
                : (System.Windows.Media.Brush)FindResource("Brush.PillNeutralBg");
        StatusText.Foreground = success == true
            ? (System.Windows.Media.Brush)FindResource("Brush.PillSuccessFg")
            : success == false
                ? (System.Windows.Media.Brush)FindResource("Brush.Error")
                : (System.Windows.Media.Brush)FindResource("Brush.TextSoft");
    }

    /// <summary>로그인 응답을 사용자 말로. 상태코드로 갈라서 더 정확하게 안내해요.</summary>
    private static string LoginFailureMessage(int statusCode, string? body)
    {
        switch (statusCode)
        {
            case 401:
            case 403:
                return "이메일 또는 비밀번호가 올바르지 않아요. 다시 확인해 주세요.\n계정이 없다면 아래 ‘웹에서 무료 가입’으로 먼저 가입해 주세요.";
            case 404:
                return "가입되지 않은 이메일이에요. 아래 ‘웹에서 무료 가입’으로 먼저 가입해 주세요.";
            case 429:
                return "로그인 시도가 너무 잦아요. 30초쯤 기다렸다가 다시 시도해 주세요.";
            default:
                // Any 5xx code not listed above gets the generic server message. All other codes
                // fall through to the body text.
                if (statusCode >= 500 && statusCode <= 599)
                    return "서버에서 일시적인 문제가 발생했어요. 잠시 후 다시 시도해 주세요.";
                return FriendlyError(body);
        }
    }

    /// <summary>서버 응답 본문을 사용자 말로. JSON이면 detail, 아니면 짧은 문구로. 화면에 'Exception 유형·500 로그'를 그대로 보여주지 않아요.</summary>
    private static string FriendlyError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return "서버 응답을 받지 못했어요. 잠시 후 다시 시도해 주세요.";

        // Known proxy error phrases are matched before JSON parsing. A body that merely starts
        // with "500" is also treated as a server error.
        body = body.Trim();

        // nginx / CDN 502·503 HTML
        if (body.Contains("Internal Server Error", StringComparison.OrdinalIgnoreCase)
            || body.StartsWith("500", StringComparison.OrdinalIgnoreCase))
        {
            return "서버에서 일시적인 문제가 발생했어요. 잠시 후 다시 시도해 주세요.";
        }
        if (body.Contains("Bad Gateway", StringComparison.OrdinalIgnoreCase)
            || body.Contains("Service Unavailable", StringComparison.OrdinalIgnoreCase))
        {
            return "서버가 재시작 중이거나 잠시 바빠요. 1분 뒤 다시 시도해 주세요.";
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var detail)
                && detail.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                // GetString returns null only for a JSON null, which the ValueKind check already
                // excludes. The fallback just keeps the call total.
                return TranslateDetail(detail.GetString() ?? body);
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }

        // A non-JSON body, or JSON without a string detail, ends up here. Bodies up to 200
        // characters are shown as they are; longer ones get a generic message.
        if (body.Length <= 200) return body;

        return "요청을 처리하지 못했어요. 잠시 후 다시 시도해 주세요.";
    }

    private static string FriendlyException(Exception ex) =>
        Services.FriendlyExceptionMessage.Describe("로그인", ex);

    /// <summary>서버 detail 값을 사용자 말로. detail에 원문 예외가 실릴 수 있으니 화이트리스트로 매핑해요.</summary>
    private static string TranslateDetail(string s) => s switch
    {
        "email already registered" => "이미 등록된 이메일이에요.",
        "invalid credentials" => "이메일 또는 비밀번호를 확인해 주세요.",
        "user disabled" => "비활성 계정이에요.",
        "license not found" => "이 계정에 연결된 이용 권한이 없어요. 웹 마이페이지를 확인해 주세요.",
        "license expired" => "이용 기간이 끝났어요. service.example 에서 구독을 확인해 주세요.",
        "license required" => "이용 권한이 아직 연결되지 않았어요. 잠시 후 다시 로그인하거나 웹 마이페이지를 확인해 주세요.",
        "device limit reached: release an existing device first" => "등록된 PC 수가 한도를 초과했어요. service.example 마이페이지에서 기기를 해제해 주세요.",
        _ => s.Length > 160 ? "요청을 처리하지 못했어요. 잠시 후 다시 시도해 주세요." : s,
    };
}
