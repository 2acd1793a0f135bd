/*
 * Builds configuration and a dependency-injection container at startup, optionally shows a
 * first-run onboarding dialog, then opens the main window bound to the shared MainViewModel. After
 * the window is shown it starts the heartbeat and schedule services and queues an update check
 * followed by a silent login on the UI dispatcher. License problems raised by the heartbeat are
 * sent to the dispatcher before the view model is touched. On exit it cancels pending startup work
 * and stops or disposes the long-lived services one by one, ignoring each failure.
 */
using System.IO;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VallaTec.Ai;
using VallaTec.App.Services;
using VallaTec.App.ViewModels;
using VallaTec.App.Views;
using VallaTec.Core;
using VallaTec.Licensing;
using VallaTec.Session;

namespace VallaTec.App;

public partial class App : Application
{
    /// <summary>
    /// Created in OnStartup and cancelled in OnExit, so the queued update check and silent login
    /// stop once the app is closing.
    /// </summary>
    private CancellationTokenSource? _startupWorkCts;

    /// <summary>
    /// Stays null until BuildServiceProvider runs, which is why OnExit checks it before resolving
    /// anything.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        RegisterGlobalExceptionHandlers();

        // Later sources override earlier ones: environment variables beat appsettings.Local.json,
        // which beats appsettings.json, and both files may be absent.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile("appsettings.Local.json", optional: true)
            .AddEnvironmentVariables()
            .Build();

        var collection = new ServiceCollection();
        collection.AddSingleton<IConfiguration>(configuration);
        collection.AddLogging(b =>
        {
            b.AddConsole();
            b.SetMinimumLevel(LogLevel.Information);
        });

        // Used when no source defines Api:BaseUrl; both LicenseClient and AnalyzeApiClient share
        // this one base address.
        var apiBase = configuration["Api:BaseUrl"] ?? "http://localhost:8080";

        collection.AddSingleton(_ => new SessionStore());
        collection.AddSingleton<AuthCredentialStore>();
        collection.AddSingleton(sp => new PlaywrightHost(sp.GetRequiredService<SessionStore>()));
        collection.AddSingleton<DomPreprocessor>();
        collection.AddSingleton<SelectorValidator>();
        // 크롤 페이스를 DI로 등록해 설정 UI와 엔진 인스턴스가 동일하게 읽고 쓰도록 한다.
        collection.AddSingleton<CrawlPaceSettings>();
        // ICrawlPace resolves to the same CrawlPaceSettings singleton, so pace changes made
        // through the settings object are the values CrawlEngine reads.
        collection.AddSingleton<ICrawlPace>(sp => sp.GetRequiredService<CrawlPaceSettings>());
        collection.AddSingleton(sp => new CrawlEngine(sp.GetRequiredService<ILogger<CrawlEngine>>(), sp.GetRequiredService<ICrawlPace>()));
        collection.AddSingleton(_ => new LicenseClient(apiBase));
        // The lambda resolves LicenseClient and reads AccessToken each time it is invoked, so a
        // token obtained later, such as by silent login, is picked up.
        collection.AddSingleton(sp => new AnalyzeApiClient(apiBase, () => sp.GetRequiredService<LicenseClient>().AccessToken));
        collection.AddSingleton<UserMessages>();
        collection.AddSingleton<AppUpdateService>();
        collection.AddSingleton<HeartbeatService>();
        collection.AddSingleton<CrawlProjectStore>();
        collection.AddSingleton(sp => new MainViewModel(
            sp.GetRequiredService<IConfiguration>(),
            sp.GetRequiredService<PlaywrightHost>(),
            sp.GetRequiredService<DomPreprocessor>(),
            sp.GetRequiredService<SelectorValidator>(),
            sp.GetRequiredService<CrawlEngine>(),
            sp.GetRequiredService<AnalyzeApiClient>(),
            sp.GetRequiredService<LicenseClient>(),
            sp.GetRequiredService<UserMessages>(),
            sp.GetRequiredService<SessionStore>(),
            sp.GetRequiredService<AuthCredentialStore>(),
            sp.GetRequiredService<CrawlPaceSettings>(),
            sp.GetRequiredService<CrawlProjectStore>()));
        collection.AddSingleton<ScheduleService>();
        collection.AddTransient<MainWindow>();
        collection.AddTransient<OnboardingWindow>();
        collection.AddTransient<HelpFlyout>();
        collection.AddTransient<AccountWindow>();
        collection.AddTransient<ProjectsWindow>();

        Services = collection.BuildServiceProvider();

        // 최초 실행 온보딩 (appsettings.json 의 Onboarding:ShowOnFirstRun == true 일 때만 동작)
        var onboardingFlag = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VallaTec", "onboarded.flag");
        // Both conditions must hold: the flag file is absent and the setting equals "true" in any
        // letter case; a missing setting is null and never matches.
        if (!File.Exists(onboardingFlag) && string.Equals(configuration["Onboarding:ShowOnFirstRun"], "true", StringComparison.OrdinalIgnoreCase))
        {
            var originalMode = ShutdownMode;
            // Without this, closing the onboarding dialog while no other window is open could end
            // the application before the main window appears.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var onboarding = Services.GetRequiredService<OnboardingWindow>();
            onboarding.ShowDialog();
            // The flag is written only when the user opts out; only its existence is checked
            // later, so the timestamp written into it is informational.
            if (onboarding.DontShowAgainChecked)
            {
                var flagDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VallaTec");
                try
                {
                    Directory.CreateDirectory(flagDirectory);
                    File.WriteAllText(Path.Combine(flagDirectory, "onboarded.flag"), DateTime.UtcNow.ToString("O"));
                }
                catch
                {
                    // 온보딩 플래그 저장 실패는 앱 흐름에 치명적이지 않으므로 무시한다.
                }
            }
            ShutdownMode = originalMode;
        }

        var window = Services.GetRequiredService<MainWindow>();
        // From here the application ends when its main window closes, not when its last window
        // does.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.DataContext = Services.GetRequiredService<MainViewModel>();
        window.Show();

        var heartbeat = Services.GetRequiredService<HeartbeatService>();
        // 주의: 이 핸들러는 HeartbeatService의 백그라운드 스레드에서 호출되므로
        // MainViewModel(UI 컬렉션을 갖는 ObservableObject)을 백그라운드 스레드에서 해석하면 안 된다
        // (MainViewModel의 ObservableObject 필드 초기화가 UI Dispatcher 전제를 가정하기 때문).
        // 반드시 UI Dispatcher로 넘긴 뒤 해석하고 NotifyLicenseProblem을 호출한다.
        heartbeat.LicenseProblemDetected += (message) =>
        {
            // Current can be null while the application is shutting down; the message is then
            // dropped.
            var dispatcher = Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }
            // The returned operation is discarded; the callback swallows its own exceptions so
            // nothing escapes from a fire-and-forget call.
            _ = dispatcher.InvokeAsync(() =>
            {
                try { Services.GetRequiredService<MainViewModel>().NotifyLicenseProblem(message); } catch { } // 핸들러 교체·종료 경합 시 무시
            });
        };
        heartbeat.Start();

        Services.GetRequiredService<ScheduleService>().Start();

        // Home 첫 화면이 뜬 뒤 업데이트 체크와 자동 로그인을 시작한다.
        // 셧다운 시 취소해 UI 스레드 컨티뉴에서 이미 해제된 서비스를 건드리지 않게 한다.
        _startupWorkCts = new CancellationTokenSource();
        var startupToken = _startupWorkCts.Token;
        // Queued on the dispatcher, so it runs only after OnStartup returns and the main window
        // has been shown; ConfigureAwait(true) keeps each continuation on the UI thread.
        _ = Current.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                await Services.GetRequiredService<AppUpdateService>()
                    .CheckForUpdatesAsync(interactive: false, cancellationToken: startupToken)
                    .ConfigureAwait(true);
                // Checked between the two steps so that closing the app during the update check
                // skips the login.
                startupToken.ThrowIfCancellationRequested();
                await TrySilentLoginAsync(Services, startupToken).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // 앱 종료 중
            }
            catch
            {
                // 첫 화면 이후 부가 기능이라 실패해도 앱 사용을 막지 않는다.
            }
        });

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Each cleanup step sits in its own try so that one failure does not skip the steps
            // after it; startup work is cancelled before the services it uses are stopped or
            // disposed.
            if (Services != null)
            {
                try { _startupWorkCts?.Cancel(); } catch { } // 이미 Dispose된 핸들러 정리 등 종료 시 무시
                try { _startupWorkCts?.Dispose(); } catch { } // 이미 해제된 핸들러 정리 등 종료 시 무시
                _startupWorkCts = null;
                try { Services.GetRequiredService<ScheduleService>().Stop(); } catch { } // 이미 해제된 핸들러 정리 등 종료 시 무시
                try { Services.GetRequiredService<HeartbeatService>().Stop(); } catch { } // 이미 해제된 핸들러 정리 등 종료 시 무시
                // 하트비트 등 UI Dispatcher로 큐된 핸들러가 폐기 후 실행되지 않도록 취소한다.
                try { Services.GetRequiredService<MainViewModel>().PrepareApplicationShutdown(); } catch { } // 이미 해제된 핸들러 정리 등 종료 시 무시
                // OnExit is synchronous, so the asynchronous dispose is blocked on until it
                // finishes.
                try { Services.GetRequiredService<PlaywrightHost>().DisposeAsync().AsTask().GetAwaiter().GetResult(); } catch { } // 이미 해제된 핸들러 정리 등 종료 시 무시
                try { Services.GetRequiredService<AnalyzeApiClient>().Dispose(); } catch { } // 이미 해제된 핸들러 정리 등 종료 시 무시
                try { Services.GetRequiredService<LicenseClient>().Dispose(); } catch { } // 이미 해제된 핸들러 정리 등 종료 시 무시
            }
        }
        finally
        {
            base.OnExit(e);
        }
    }

    private void RegisterGlobalExceptionHandlers()
    {
        // Setting Handled to true keeps the app running after logging and showing the message
        // instead of letting WPF terminate it.
        DispatcherUnhandledException += (_, args) =>
        {
            ExceptionLog.Write("dispatcher-unhandled", args.Exception);
            try
            {
                MessageBox.Show(
                    $"예기치 못한 오류가 발생했어요. 작업 내용을 저장한 뒤 앱을 다시 실행해 주세요.\n\n오류: {args.Exception.Message}",
                    "모두의크롤러", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {
                // 메시지박스 실패는 무시
            }
            args.Handled = true;
        };

        // This handler only logs; the process still terminates after an app-domain unhandled
        // exception.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
            {
                ExceptionLog.Write("appdomain-unhandled", ex);
            }
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            ExceptionLog.Write("task-unobserved", args.Exception);
            // Marking the exception observed stops it from being escalated after logging.
            args.SetObserved();
        };
    }

    /// <summary>
    /// Refreshes the saved session, stores the rotated tokens, updates the account view, then syncs
    /// the license and reloads quota; it returns early and quietly when auto-login is not possible.
    /// </summary>
    private static async Task TrySilentLoginAsync(IServiceProvider services, CancellationToken cancel = default)
    {
        cancel.ThrowIfCancellationRequested();
        var authStore = services.GetRequiredService<AuthCredentialStore>();
        var license = services.GetRequiredService<LicenseClient>();
        var vm = services.GetRequiredService<MainViewModel>();
        var saved = authStore.Load();
        // Silent login needs stored credentials with auto-login on and a non-empty refresh token.
        if (saved == null || !saved.AutoLogin || string.IsNullOrEmpty(saved.RefreshToken))
        {
            return;
        }

        cancel.ThrowIfCancellationRequested();
        // Network calls stop if either startup work is cancelled or the view model begins shutting
        // down.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, vm.ShutdownCooperationToken);
        var httpToken = linked.Token;

        var refreshed = await license.RefreshAsync(saved.RefreshToken, saved.Email, httpToken).ConfigureAwait(true);
        if (!refreshed.Success)
        {
            // A failed refresh clears the stored credentials, so later starts do not retry them.
            authStore.Clear();
            return;
        }

        cancel.ThrowIfCancellationRequested();
        // Keeps the saved email or refresh token when the client did not return a new one.
        authStore.Save(new AuthCredentialStore.StoredAuth
        {
            Email = license.Email ?? saved.Email,
            RefreshToken = license.RefreshToken ?? saved.RefreshToken,
            AutoLogin = true
        });

        vm.RefreshAccount();

        cancel.ThrowIfCancellationRequested();
        // Falls back to "0.0.0" when App:Version is not configured.
        var appVersion = services.GetRequiredService<IConfiguration>()["App:Version"] ?? "0.0.0";
        await license.SyncLicenseAsync(appVersion, Environment.OSVersion.VersionString, httpToken).ConfigureAwait(true);
        await vm.RefreshQuotaFromServerAsync(httpToken, force: true).ConfigureAwait(true);
    }
}
