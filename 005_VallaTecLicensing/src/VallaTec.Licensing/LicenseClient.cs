/*
 * Wraps a licensing HTTP API and keeps the signed-in session in its own properties. Register,
 * login and refresh write the token pair and its expiry, and Logout wipes them locally. License,
 * heartbeat and export calls first require an access token, then try a refresh when expiry is
 * near, then send JSON through BuildRequest, which attaches the bearer header. A separate monthly
 * quota snapshot holds AI, page, cloud-save and schedule limits. Permissive defaults apply when
 * signed out, and restrictive ones apply when the quota call fails.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VallaTec.Licensing;

/// <summary>
/// Client cho License API.
/// - Đăng ký / đăng nhập / refresh / logout.
/// - Activate / sync / heartbeat license.
/// - Push kết quả crawl lên cloud.
///
/// <para><b>Lưu ý thread-safety:</b> instance KHÔNG thread-safe. State (AccessToken,
/// RefreshToken, AccessExpiresAt, Email) được các public method ghi không atomic. Caller nên
/// share 1 instance qua phạm vi session đăng nhập, và gọi
/// <see cref="Logout"/> trước khi share với user khác (hoặc dispose+tạo mới).</para>
/// </summary>
public sealed class LicenseClient : IDisposable
{
    /// <summary>
    /// The single HttpClient is created and owned here and released only by Dispose. Paths below
    /// begin with "/", so they resolve against the host root of baseUrl, and any path segment in
    /// baseUrl is not kept.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// new Uri throws UriFormatException for a relative or malformed baseUrl, so construction fails
    /// before any request is made.
    /// </summary>
    public LicenseClient(string baseUrl)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }
    /// <summary>
    /// The default value means the expiry is unknown. EnsureFreshTokenAsync treats it as still
    /// valid and never refreshes.
    /// </summary>
    public DateTimeOffset AccessExpiresAt { get; private set; }
    public string? Email { get; private set; }

    /// <summary>
    /// This checks only that a token is present, not that it has expired.
    /// </summary>
    public bool IsLoggedIn  => !string.IsNullOrEmpty(AccessToken);

    /// <summary>Số AI request đã dùng trong tháng (snapshot từ /v1/usage/monthly).</summary>
    public int     MonthlyAiUsed         { get; private set; }

    /// <summary>Hạn mức AI/tháng server-side (null nếu không có hạn mức).</summary>
    public int?    MonthlyAiAllowance    { get; private set; }

    /// <summary>True nếu plan AI không giới hạn.</summary>
    public bool    AiQuotaUnlimited      { get; private set; }

    /// <summary>
    /// Null when the server sends no remaining count, after ClearQuotaSnapshot, and after the
    /// failure fallback.
    /// </summary>
    public int?    MonthlyAiRemaining    { get; private set; }

    /// <summary>Số trang LIST tối đa mỗi lần chạy (server-side). null = không giới hạn.</summary>
    public int?    MaxListPagesCap { get; private set; }

    /// <summary>True nếu plan không giới hạn trang LIST.</summary>
    public bool    ListPagesUnlimited    { get; private set; }

    /// <summary>Cho phép lưu crawl lên mây.</summary>
    public bool    CloudSaveAllowed      { get; private set; } = true;

    /// <summary>Crawl theo lịch (Pro/Team).</summary>
    public bool    ScheduleAllowed       { get; private set; }

    /// <summary>Plan hiệu lực trên tài khoản (starter / pro / team). Set bởi ActivateAsync hoặc SyncLicenseAsync.</summary>
    public string? ActivePlan            { get; private set; }

    /// <summary>
    /// Behaves like LoginAsync except for the endpoint: a successful registration also signs the
    /// client in by storing the returned tokens.
    /// </summary>
    public async Task<AuthOutcome> RegisterAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        // No serializer options are passed, so the anonymous members are written as the JSON keys
        // exactly as spelled.
        var body = JsonSerializer.SerializeToUtf8Bytes(new { email, password });
        using var req = BuildRequest(HttpMethod.Post, "/v1/auth/register", body);
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            // A non-success status returns the raw response body and the numeric status. Transport
            // errors and malformed JSON are not caught and reach the caller.
            var err = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return new AuthOutcome(false, err, (int)resp.StatusCode);
        }
        var pair = await resp.Content.ReadFromJsonAsync<TokenPair>(cancellationToken).ConfigureAwait(false);
        // Only a JSON literal null gives a null pair here. The session fields stay untouched in
        // that case.
        if (pair is null) return new AuthOutcome(false, "empty response", (int)resp.StatusCode);
        Email = email;
        AccessToken = pair.access_token;
        RefreshToken = pair.refresh_token;
        // Expiry is taken from the local clock at the moment of receipt. Example:
        // access_ttl_seconds 900 gives now plus 15 minutes, so EnsureFreshTokenAsync skips
        // refreshing for the first 10 of them.
        AccessExpiresAt = DateTimeOffset.UtcNow.AddSeconds(pair.access_ttl_seconds);
        return new AuthOutcome(true, null);
    }

    public async Task<AuthOutcome> LoginAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(new { email, password });
        using var req = BuildRequest(HttpMethod.Post, "/v1/auth/login", body);
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return new AuthOutcome(false, err, (int)resp.StatusCode);
        }
        var pair = await resp.Content.ReadFromJsonAsync<TokenPair>(cancellationToken).ConfigureAwait(false);
        if (pair is null) return new AuthOutcome(false, "empty response", (int)resp.StatusCode);
        Email = email;
        AccessToken = pair.access_token;
        RefreshToken = pair.refresh_token;
        AccessExpiresAt = DateTimeOffset.UtcNow.AddSeconds(pair.access_ttl_seconds);
        return new AuthOutcome(true, null);
    }

    /// <summary>Đổi refresh token lấy cặp token mới.</summary>
    public async Task<AuthOutcome> RefreshAsync(string refreshToken, string? emailHint = null, CancellationToken cancellationToken = default)
    {
        // Only the refresh token goes in the body. BuildRequest still adds the current access
        // token as a bearer header if one is stored.
        var body = JsonSerializer.SerializeToUtf8Bytes(new { refresh_token = refreshToken });
        using var req = BuildRequest(HttpMethod.Post, "/v1/auth/refresh", body);
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return new AuthOutcome(false, err, (int)resp.StatusCode);
        }
        var pair = await resp.Content.ReadFromJsonAsync<TokenPair>(cancellationToken).ConfigureAwait(false);
        if (pair is null) return new AuthOutcome(false, "empty response", (int)resp.StatusCode);
        // Without a hint the stored email is kept. On failure nothing is written, so the old
        // tokens remain.
        Email = emailHint ?? Email;
        AccessToken = pair.access_token;
        // The server returns a new refresh token, and it replaces the one just spent.
        RefreshToken = pair.refresh_token;
        AccessExpiresAt = DateTimeOffset.UtcNow.AddSeconds(pair.access_ttl_seconds);
        return new AuthOutcome(true, null);
    }

    /// <summary>
    /// Purely local: no server call is made. The quota snapshot goes back to the signed-out
    /// defaults of ClearQuotaSnapshot.
    /// </summary>
    public void Logout()
    {
        Email = null;
        AccessToken = null;
        RefreshToken = null;
        AccessExpiresAt = default;
        ActivePlan = null;
        ClearQuotaSnapshot();
    }

    /// <summary>Nếu access token còn dưới 5 phút hoặc đã hết hạn → tự refresh. Chưa biết hạn thì coi như còn dùng được.</summary>
    public async Task<bool> EnsureFreshTokenAsync(CancellationToken cancellationToken = default)
    {
        if (!IsLoggedIn) return false;
        // Example: the token expires at 12:10. At 12:04, 6 minutes remain, which is more than 5,
        // so it returns true with no network call. At 12:06, 4 minutes remain and a refresh runs.
        // An already expired token gives a negative span and also refreshes.
        if (AccessExpiresAt == default || AccessExpiresAt - DateTimeOffset.UtcNow > TimeSpan.FromMinutes(5))
            return true;
        var rt = RefreshToken;
        // Returns false without a request when no refresh token is stored.
        if (string.IsNullOrEmpty(rt)) return false;
        // The callers in this class ignore this result. After a failed refresh they go on sending
        // the old access token.
        var outcome = await RefreshAsync(rt, emailHint: Email, cancellationToken).ConfigureAwait(false);
        return outcome.Success;
    }

    /// <summary>
    /// These are the signed-out defaults: list pages unlimited, cloud save allowed, schedule off.
    /// ApplyConservativeQuotaFallback instead sets a 10-page cap and blocks cloud save.
    /// </summary>
    public void ClearQuotaSnapshot()
    {
        MonthlyAiUsed = 0;
        MonthlyAiAllowance = null;
        AiQuotaUnlimited = false;
        MonthlyAiRemaining = null;
        MaxListPagesCap = null;
        ListPagesUnlimited = true;
        CloudSaveAllowed = true;
        ScheduleAllowed = false;
    }

    /// <summary>
    /// The comparison ignores case, so "PRO" counts. Null or any other plan gives false.
    /// </summary>
    private static bool PlanAllowsSchedule(string? plan) =>
        string.Equals(plan, "pro", StringComparison.OrdinalIgnoreCase)
        || string.Equals(plan, "team", StringComparison.OrdinalIgnoreCase);

    /// <summary>Refresh số lần AI/trang mỗi lần gọi.
    /// Không throw — network/auth lỗi thì áp giới hạn an toàn (max 10 trang, không lưu mây) để Cancel không mở khóa.</summary>
    public async Task<bool> RefreshMonthlyQuotaAsync(CancellationToken cancellationToken = default)
    {
        // When signed out, the permissive defaults apply rather than the fallback, and no request
        // is sent.
        if (!IsLoggedIn)
        {
            ClearQuotaSnapshot();
            return false;
        }
        try
        {
            await EnsureFreshTokenAsync(cancellationToken).ConfigureAwait(false);
            // This GET has no body, so the request builder that sets no Content-Type is used.
            using var req = BuildReadonlyRequest(HttpMethod.Get, "/v1/usage/monthly");
            using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                ApplyConservativeQuotaFallback();
                return false;
            }
            // Case-insensitive options also accept keys that differ only in case from the
            // JsonPropertyName names.
            var dto = await resp.Content.ReadFromJsonAsync<MonthlyQuotaDto>(MonthlyQuotaJson, cancellationToken).ConfigureAwait(false);
            if (dto is null)
            {
                ApplyConservativeQuotaFallback();
                return false;
            }
            MonthlyAiUsed = dto.Used;
            MonthlyAiAllowance = dto.Allowance;
            AiQuotaUnlimited = dto.Unlimited;
            MonthlyAiRemaining = dto.Remaining;
            MaxListPagesCap = dto.MaxListPagesPerRun;
            ListPagesUnlimited = dto.PagesUnlimited;
            // A missing cloudSaveAllowed key means allowed.
            CloudSaveAllowed = dto.CloudSaveAllowed ?? true;
            // Server không trả scheduleAllowed thì suy ra từ plan hiện tại.
            ScheduleAllowed = dto.ScheduleAllowed ?? PlanAllowsSchedule(ActivePlan);
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation by the caller's token leaves the previous snapshot untouched. An
            // HttpClient timeout also throws a cancellation exception, but this token is not
            // cancelled then, so it falls through to the general catch and the fallback.
            return false;
        }
        catch
        {
            ApplyConservativeQuotaFallback();
            return false;
        }
    }

    /// <summary>
    /// Schedule permission is still derived from ActivePlan, so a cached "pro" or "team" keeps
    /// scheduling on while the other limits tighten.
    /// </summary>
    private void ApplyConservativeQuotaFallback()
    {
        MonthlyAiUsed = 0;
        MonthlyAiAllowance = null;
        AiQuotaUnlimited = false;
        MonthlyAiRemaining = null;
        MaxListPagesCap = 10;
        ListPagesUnlimited = false;
        CloudSaveAllowed = false;
        ScheduleAllowed = PlanAllowsSchedule(ActivePlan);
    }

    /// <summary>
    /// Throws InvalidOperationException when no access token is stored. Any non-success status
    /// gives null, and its body is discarded.
    /// </summary>
    public async Task<ActivateResult?> ActivateAsync(string licenseKey, string appVersion, string osInfo, CancellationToken cancellationToken = default)
    {
        EnsureAuth();
        await EnsureFreshTokenAsync(cancellationToken).ConfigureAwait(false);
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            license_key = licenseKey,
            device_hash = CachedDeviceHash.Value,
            app_version = appVersion,
            os_info = osInfo,
        });
        using var req = BuildRequest(HttpMethod.Post, "/v1/license/activate", body);
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return null;
        var result = await resp.Content.ReadFromJsonAsync<ActivateResult>(cancellationToken).ConfigureAwait(false);
        // ActivePlan changes only when the server reports activated. A non-activated result is
        // returned but leaves the plan as it was.
        if (result is not null && result.activated) ActivePlan = result.plan;
        return result;
    }

    /// <summary>Đồng bộ plan + hạn mức + hạn dùng từ license gắn tài khoản (không gửi key trong body).</summary>
    public async Task<ActivateResult?> SyncLicenseAsync(string appVersion, string osInfo, CancellationToken cancellationToken = default)
    {
        EnsureAuth();
        await EnsureFreshTokenAsync(cancellationToken).ConfigureAwait(false);
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            device_hash = CachedDeviceHash.Value,
            app_version = appVersion,
            os_info = osInfo,
        });
        using var req = BuildRequest(HttpMethod.Post, "/v1/license/sync", body);
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return null;
        var result = await resp.Content.ReadFromJsonAsync<ActivateResult>(cancellationToken).ConfigureAwait(false);
        if (result is not null && result.activated) ActivePlan = result.plan;
        return result;
    }

    /// <summary>Heartbeat keepalive.
    /// Trả <c>null</c> khi call lỗi server (status không thành công) — caller nên coi là inconclusive, không ngắt license.</summary>
    public async Task<HeartbeatResult?> HeartbeatAsync(string appVersion, CancellationToken cancellationToken = default)
    {
        EnsureAuth();
        await EnsureFreshTokenAsync(cancellationToken).ConfigureAwait(false);
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            app_version = appVersion,
            device_hash = CachedDeviceHash.Value,
            os_info = SafeOsInfo(),
        });
        using var req = BuildRequest(HttpMethod.Post, "/v1/heartbeat", body);
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return null;
        // A success status whose body is a JSON null also gives null.
        return await resp.Content.ReadFromJsonAsync<HeartbeatResult>(cancellationToken).ConfigureAwait(false);
    }

    private static string SafeOsInfo()
    {
        // Any exception while reading the OS version yields "unknown", so the heartbeat body is
        // always built.
        try { return Environment.OSVersion.ToString(); }
        catch { return "unknown"; }
    }

    /// <summary>Cached per-process để không gọi <see cref="DeviceIdProvider.GetDeviceHash"/> nhiều lần.
    /// Giá trị lazy ⇒ thread-safe qua <see cref="Lazy{T}"/>.</summary>
    private static readonly Lazy<string> CachedDeviceHash = new(() =>
    {
        // A failure yields string.Empty. Lazy caches that result, so the provider is not retried
        // for the rest of the process.
        try { return DeviceIdProvider.GetDeviceHash(); }
        catch { return string.Empty; }
    });

    /// <summary>
    /// Rows are sent as JSON objects keyed by column name, and the columns list travels separately.
    /// The stored row count comes back from the server.
    /// </summary>
    public async Task<SaveCrawlDatasetResult> SaveCrawlDatasetAsync(
        string sourceUrl, string? label,
        IReadOnlyList<string> columns,
        IReadOnlyList<Dictionary<string, string>> rows,
        CancellationToken cancellationToken = default)
    {
        EnsureAuth();
        await EnsureFreshTokenAsync(cancellationToken).ConfigureAwait(false);
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            source_url = sourceUrl,
            label,
            columns,
            rows
        });
        using var req = BuildRequest(HttpMethod.Post, "/v1/exports", body);
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return new SaveCrawlDatasetResult(false, null, 0, err);
        }
        var doc = await resp.Content.ReadFromJsonAsync<SaveCrawlDatasetResponse>(cancellationToken).ConfigureAwait(false);
        // Success mirrors the server's ok flag, so a 2xx reply with ok false still reports
        // failure.
        return doc is null
            ? new SaveCrawlDatasetResult(false, null, 0, "empty response")
            : new SaveCrawlDatasetResult(doc.ok, doc.id, doc.row_count, null);
    }

    /// <summary>Ghi nhận sự kiện dùng; lỗi bị bỏ qua. Chỉ gửi khi đã đăng nhập.</summary>
    public async Task TrackUsageEventAsync(string eventType, object? payload, CancellationToken cancellationToken = default)
    {
        // Returns silently when signed out, unlike the methods that call EnsureAuth and throw.
        if (!IsLoggedIn) return;
        try
        {
            await EnsureFreshTokenAsync(cancellationToken).ConfigureAwait(false);
            var body = JsonSerializer.SerializeToUtf8Bytes(new { event_type = eventType, payload });
            using var req = BuildRequest(HttpMethod.Post, "/v1/usage/event", body);
            // The response is disposed unread. Its status is never checked, and every exception,
            // cancellation included, is swallowed below.
            using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Tracking thất bại không được phá tác vụ chính.
        }
    }

    /// <summary>
    /// Shared and static, and used only when reading the monthly quota.
    /// </summary>
    private static readonly JsonSerializerOptions MonthlyQuotaJson = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>GET không Content-Type (không có body).</summary>
    private HttpRequestMessage BuildReadonlyRequest(HttpMethod method, string path)
    {
        var msg = new HttpRequestMessage(method, path);
        // No Authorization header is added when no token is stored, which is how the register,
        // login and refresh calls go out before a session exists.
        if (!string.IsNullOrEmpty(AccessToken))
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        return msg;
    }

    private HttpRequestMessage BuildRequest(HttpMethod method, string path, byte[] body)
    {
        // SerializeToUtf8Bytes already produces UTF-8, so the content is sent as application/json
        // without re-encoding.
        var msg = new HttpRequestMessage(method, path)
        {
            Content = new ByteArrayContent(body) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } }
        };
        if (!string.IsNullOrEmpty(AccessToken))
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        return msg;
    }

    // ---------- DTOs ----------
    public sealed record TokenPair(
        string access_token,
        string refresh_token,
        string token_type,
        int access_ttl_seconds);

    /// <summary>
    /// Member names are snake_case to match the server's keys as read by ReadFromJsonAsync with its
    /// default options.
    /// </summary>
    public sealed record ActivateResult(
        bool activated,
        string plan,
        DateTimeOffset? expires_at,
        int grace_period_days,
        int device_count,
        int max_devices);

    /// <summary>Heartbeat response. <c>ok=true</c> + <c>license_valid=false</c> = server đã thu hồi license.</summary>
    public sealed record HeartbeatResult(
        bool ok,
        bool license_valid,
        DateTimeOffset? expires_at,
        DateTimeOffset server_time,
        int next_heartbeat_after_seconds,
        bool device_valid = true);

    /// <summary>
    /// StatusCode stays 0 on success, so callers cannot read the HTTP status of a successful call
    /// from it.
    /// </summary>
    public sealed record AuthOutcome(bool Success, string? ErrorBody, int StatusCode = 0);
    public sealed record SaveCrawlDatasetResult(bool Success, string? Id, int RowCount, string? ErrorBody);

    /// <summary>
    /// ok, id and row_count are copied into SaveCrawlDatasetResult.
    /// </summary>
    private sealed record SaveCrawlDatasetResponse(
        bool ok,
        string? id,
        int row_count);

    /// <summary>
    /// Year and Month are deserialized but not copied to any property of the client.
    /// </summary>
    private sealed record MonthlyQuotaDto(
        [property: JsonPropertyName("year")] int Year,
        [property: JsonPropertyName("month")] int Month,
        [property: JsonPropertyName("used")] int Used,
        [property: JsonPropertyName("allowance")] int? Allowance,
        [property: JsonPropertyName("unlimited")] bool Unlimited,
        [property: JsonPropertyName("remaining")] int? Remaining,
        [property: JsonPropertyName("maxListPagesPerRun")] int? MaxListPagesPerRun,
        [property: JsonPropertyName("pagesUnlimited")] bool PagesUnlimited,
        [property: JsonPropertyName("cloudSaveAllowed")] bool? CloudSaveAllowed,
        [property: JsonPropertyName("scheduleAllowed")] bool? ScheduleAllowed);

    /// <summary>
    /// Checks only that a token is present, not its expiry. The refresh step after it handles
    /// expiry.
    /// </summary>
    private void EnsureAuth()
    {
        if (string.IsNullOrEmpty(AccessToken)) throw new InvalidOperationException("Not logged in. Call LoginAsync first.");
    }

    /// <summary>
    /// After disposal, further requests through this instance throw ObjectDisposedException from
    /// HttpClient.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
