/*
 * Runs a background loop that, while the license client reports a login, sends a heartbeat
 * carrying the configured app version. It raises LicenseProblemDetected when the reply marks the
 * license or the device as invalid. Start and Stop share one CancellationTokenSource: Start
 * launches the loop once, and Stop cancels and clears it so that a later Start can begin a new
 * loop.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using VallaTec.Licensing;

namespace VallaTec.App.Services;

/// <summary>
/// 로그인 상태에서 기본 5분 간격(서버가 권장하면 1~60분)으로 heartbeat 를 보내
/// 기기 사용 시각을 갱신하고 라이선스 상태를 확인합니다.
/// </summary>
public sealed class HeartbeatService : IDisposable
{
    private readonly LicenseClient _license;
    private readonly ILogger<HeartbeatService> _logger;
    private readonly string _appVersion;
    /// <summary>
    /// This is non-null while a loop is running, and Start checks it to avoid starting a second
    /// loop.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>라이선스 만료/기기 한도 초과/차단 등 — 앱 쪽에서 검증 화면을 다시 띄우도록 알립니다.</summary>
    public event Action<string>? LicenseProblemDetected;

    public HeartbeatService(IConfiguration config, LicenseClient license, ILogger<HeartbeatService> logger)
    {
        _license = license;
        _logger = logger;
        _appVersion = config["App:Version"] ?? "0.0.0";
    }

    public void Start()
    {
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // The loop runs on the thread pool, so LicenseProblemDetected handlers are called off the
        // UI thread.
        _ = Task.Run(() => LoopAsync(token));
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        _cts?.Dispose();
        _cts = null;
    }

    private async Task LoopAsync(CancellationToken token)
    {
        // 첫 heartbeat은 앱 시작 직후 불필요한 트래픽을 줄이려고 20초 뒤에 보냅니다.
        var interval = TimeSpan.FromMinutes(5);
        try { await Task.Delay(TimeSpan.FromSeconds(20), token); } catch (OperationCanceledException) { return; }

        while (!token.IsCancellationRequested)
        {
            try
            {
                // When no one is logged in, no request is sent and the loop only waits the current
                // interval.
                if (_license.IsLoggedIn)
                {
                    var response = await _license.HeartbeatAsync(_appVersion, token);
                    if (response != null)
                    {
                        // An invalid license takes precedence; the device message is raised only
                        // when the license is valid.
                        if (!response.license_valid)
                        {
                            LicenseProblemDetected?.Invoke("라이선스가 만료되었거나 차단되었어요. crawler-app.example 마이페이지에서 구독 상태를 확인해 주세요.");
                        }
                        else if (!response.device_valid)
                        {
                            LicenseProblemDetected?.Invoke("이 계정에 등록된 기기 수가 한도를 초과했어요. 계정 창에서 사용하지 않는 기기를 해제해 주세요.");
                        }

                        if (response.next_heartbeat_after_seconds > 0)
                        {
                            // The server's hint is clamped to 60 to 3600 seconds, so 30 becomes
                            // one minute and 7200 becomes one hour; zero or a negative value keeps
                            // the previous interval.
                            interval = TimeSpan.FromSeconds(Math.Clamp(response.next_heartbeat_after_seconds, 60, 3600));
                        }
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Any other failure is only logged at debug level, and the loop retries after the
                // current interval.
                _logger.LogDebug(ex, "heartbeat failed");
            }

            try { await Task.Delay(interval, token); }
            catch (OperationCanceledException) { break; }
        }
    }

    public void Dispose() => Stop();
}
