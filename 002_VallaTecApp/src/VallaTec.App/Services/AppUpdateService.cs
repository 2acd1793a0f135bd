/*
 * Checks a configured Velopack feed for a newer release, downloads it behind a progress window,
 * waits until no crawl or manual browser window is active, then applies the update and restarts.
 * The interactive flag decides two things: whether the auto-update config switch is bypassed, and
 * whether outcomes are shown in message boxes. Background checks only log their failures. UI work
 * is marshalled through the WPF dispatcher. Awaits keep the captured context so the message boxes
 * are raised from the UI thread.
 */
using System.Net;
using System.Net.Http;
using VallaTec.App.Views;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Velopack;

namespace VallaTec.App.Services;

public sealed class AppUpdateService(IConfiguration config, ILogger<AppUpdateService> logger)
{
    /// <summary>
    /// When interactive is false, the call returns at once if auto-update is disabled or no feed
    /// URL is configured. Cancellation ends the flow silently at the next checkpoint, including
    /// during the restart wait.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool interactive, CancellationToken cancellationToken = default)
    {
        if (!interactive && !IsAutoUpdateEnabled())
        {
            return;
        }

        var feedUrl = (config["App:UpdateFeedUrl"] ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(feedUrl))
        {
            return;
        }

        // May be null. The message boxes then show without an owner window.
        var owner = System.Windows.Application.Current?.MainWindow;
        var reportFailuresToUser = interactive;
        UpdateManager? manager = null;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            manager = new UpdateManager(feedUrl);
            // A null result means the feed offers nothing newer than the running version.
            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();

            if (update is null)
            {
                if (interactive)
                {
                    System.Windows.MessageBox.Show(
                        owner,
                        "현재 최신 버전을 사용 중이에요.",
                        "모두의크롤러 업데이트",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }

                return;
            }

            var targetVersion = update.TargetFullRelease.Version.ToString();
            logger.LogInformation("Applying mandatory desktop update to {Version}", targetVersion);

            reportFailuresToUser = interactive;
            cancellationToken.ThrowIfCancellationRequested();
            UpdateProgressWindow? progressWindow = null;
            // The inner try/finally closes the progress window even when the download throws or is
            // cancelled. The exception then still reaches the outer handlers.
            try
            {
                await RunOnUiAsync(() =>
                {
                    progressWindow = UpdateProgressWindow.ShowForDownload(owner, targetVersion);
                }).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();
                await manager.DownloadUpdatesAsync(update).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();
            }
            finally
            {
                await RunOnUiAsync(() => UpdateProgressWindow.CloseSafe(progressWindow)).ConfigureAwait(true);
            }

            // Applying is deferred while work is in progress. After two hours the wait gives up
            // and the update is applied anyway.
            await WaitUntilSafeToRestartAsync(cancellationToken).ConfigureAwait(true);
            manager.ApplyUpdatesAndRestart(update.TargetFullRelease);

            // Reached when the manager reports the app is not an installed copy. The user is told
            // to install manually and the download page is opened.
            if (!manager.IsInstalled)
            {
                System.Windows.MessageBox.Show(
                    owner,
                    "설치형 앱이 아니라 자동 재시작이 되지 않았어요.\nhttps://downloads.example/download 에서 설치 파일을 받아 주세요.",
                    "모두의크롤러 업데이트",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                TryOpenManualDownloadPage();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Desktop update check failed.");
            if (reportFailuresToUser)
            {
                // Installation state is read from the manager when it was created. If construction
                // itself threw, this passes false.
                var message = DescribeUpdateFailure(exception, manager?.IsInstalled == true);
                System.Windows.MessageBox.Show(
                    owner,
                    message,
                    "모두의크롤러 업데이트",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Picks a user-facing message by checking the innermost exception in a fixed order: not-found,
    /// then network/TLS, then timeout, then not-installed, then a generic fallback. Order matters.
    /// For example, an HttpRequestException whose text says "timeout" gets the network message,
    /// because that branch is tested first.
    /// </summary>
    private static string DescribeUpdateFailure(Exception ex, bool isInstalled)
    {
        ex = Unwrap(ex);
        var detail = ex.Message ?? "";
        // A 404 is caught either by status code or by "404" anywhere in the message text. This
        // covers errors that carry no status code.
        if (ex is HttpRequestException { StatusCode: HttpStatusCode.NotFound }
            || detail.Contains("404", StringComparison.Ordinal))
        {
            return
                "업데이트 파일을 서버에서 찾지 못했어요.\n\n" +
                "잠시 후 다시 시도하거나, https://downloads.example/download 에서 최신 설치 파일을 받아 주세요.";
        }

        if (ex is HttpRequestException or WebException
            || detail.Contains("connection", StringComparison.OrdinalIgnoreCase)
            || detail.Contains("SSL", StringComparison.OrdinalIgnoreCase))
        {
            return
                "업데이트 파일을 내려받지 못했어요.\n\n" +
                "인터넷 연결을 확인한 뒤 다시 시도해 주세요.\n" +
                "계속되면 https://downloads.example/download 에서 설치 파일을 받아 주세요.";
        }

        if (detail.Contains("timeout", StringComparison.OrdinalIgnoreCase)
            || detail.Contains("timed out", StringComparison.OrdinalIgnoreCase))
        {
            return
                "업데이트 다운로드가 너무 오래 걸려 중단됐어요.\n\n" +
                "Wi-Fi 상태를 확인한 뒤 다시 시도하거나, " +
                "https://downloads.example/download 에서 설치 파일을 받아 주세요.";
        }

        if (!isInstalled)
        {
            return
                "이 실행 방식에서는 자동 업데이트가 지원되지 않을 수 있어요.\n\n" +
                "https://downloads.example/download 에서 설치 파일을 받아 주세요.";
        }

        return
            "업데이트를 마치지 못했어요.\n\n" +
            "앱을 완전히 종료한 뒤 다시 실행해 보시고, 같은 문제가 반복되면 " +
            "https://downloads.example/download 에서 최신 설치 파일을 받아 주세요.";
    }

    /// <summary>
    /// Digs toward the root cause, at most six levels deep. An aggregate holding exactly one
    /// exception is unwrapped to that exception. Any other exception steps to its InnerException
    /// until none is left.
    /// </summary>
    private static Exception Unwrap(Exception ex)
    {
        for (var depth = 0; depth < 6; depth++)
        {
            if (ex is AggregateException { InnerExceptions.Count: 1 } aggregate)
            {
                ex = aggregate.InnerExceptions[0];
                continue;
            }

            if (ex.InnerException is not { } inner)
            {
                break;
            }

            ex = inner;
        }

        return ex;
    }

    /// <summary>
    /// Polls every 15 seconds. The app counts as busy while the main view model reports IsBusy or
    /// any ManualBrowserWindow is open. Returns as soon as a poll finds the app idle.
    /// </summary>
    private static async Task WaitUntilSafeToRestartAsync(CancellationToken token)
    {
        var deadline = DateTimeOffset.UtcNow.AddHours(2);
        while (DateTimeOffset.UtcNow < deadline)
        {
            token.ThrowIfCancellationRequested();
            var busy = false;
            await RunOnUiAsync(() =>
            {
                var app = System.Windows.Application.Current;
                // With no running application there is nothing to protect, so it is treated as
                // idle.
                if (app is null)
                {
                    return;
                }

                if (app.MainWindow?.DataContext is ViewModels.MainViewModel main && main.IsBusy)
                {
                    busy = true;
                    return;
                }

                foreach (System.Windows.Window window in app.Windows)
                {
                    if (window is ManualBrowserWindow)
                    {
                        busy = true;
                        return;
                    }
                }
            }).ConfigureAwait(true);

            if (!busy)
            {
                return;
            }

            await Task.Delay(TimeSpan.FromSeconds(15), token).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Throws when there is no WPF application or dispatcher. Inside CheckForUpdatesAsync this
    /// surfaces as an ordinary update failure.
    /// </summary>
    private static Task RunOnUiAsync(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            throw new InvalidOperationException("WPF dispatcher is not available.");
        }

        return dispatcher.InvokeAsync(action).Task;
    }

    private bool IsAutoUpdateEnabled()
    {
        // Only the literal value false, in any letter case, disables background checks. A missing
        // key or any other value leaves them on.
        return !string.Equals(config["App:EnableAutoUpdateCheck"], "false", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Failure to launch the default browser is swallowed so the informational message remains the
    /// only outcome.
    /// </summary>
    private static void TryOpenManualDownloadPage()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://downloads.example/download",
                UseShellExecute = true,
            });
        }
        catch
        {
            // 기본 브라우저가 없으면 무시 (사용자는 메시지로 다운로드 주소를 확인 가능).
        }
    }
}
