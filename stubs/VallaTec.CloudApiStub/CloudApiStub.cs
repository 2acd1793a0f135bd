// STAND-IN for the maker's cloud API (see Program.cs). Routes and JSON names are the ones LicenseClient and
// AnalyzeApiClient read; nothing more.
using System.Collections.Concurrent;

namespace VallaTec.CloudApiStub;

public sealed class StubUser
{
    public required string Email { get; init; }
    public required string Password { get; init; }
    public string Plan { get; set; } = "free";
    public ConcurrentDictionary<string, int> AnalyzeCallsByMonth { get; } = new();
    public ConcurrentDictionary<string, object> Exports { get; } = new();
}

/// <summary>In-memory state of the stand-in: users and the tokens handed out.</summary>
public sealed class StubState
{
    public const int FreeMonthlyAiAllowance = 30;
    public const int FreeMaxListPagesPerRun = 10;

    public ConcurrentDictionary<string, StubUser> Users { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, string> AccessTokens { get; } = new();
    public ConcurrentDictionary<string, string> RefreshTokens { get; } = new();

    /// <summary>Puts a user on a paid plan. Only a test's own in-process call does this; no route does.</summary>
    public void SetPlan(string email, string plan) => Users[email].Plan = plan;

    public static string MonthKey(DateTimeOffset now) => $"{now.Year:D4}-{now.Month:D2}";
}

public static class CloudApiStub
{
    public static WebApplication Build(string[] args, StubState state)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();

        static IResult Detail(int status, string detail) => Results.Json(new { detail }, statusCode: status);

        object IssueTokens(StubUser user)
        {
            var access = Guid.NewGuid().ToString("N");
            var refresh = Guid.NewGuid().ToString("N");
            state.AccessTokens[access] = user.Email;
            state.RefreshTokens[refresh] = user.Email;
            return new { access_token = access, refresh_token = refresh, token_type = "bearer", access_ttl_seconds = 3600 };
        }

        StubUser? Caller(HttpContext http)
        {
            var auth = http.Request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return null;
            return state.AccessTokens.TryGetValue(auth["Bearer ".Length..].Trim(), out var email)
                   && state.Users.TryGetValue(email, out var user) ? user : null;
        }

        app.MapPost("/v1/auth/register", (Credentials body) =>
        {
            if (string.IsNullOrWhiteSpace(body.email) || string.IsNullOrEmpty(body.password))
                return Detail(422, "email and password required");
            var user = new StubUser { Email = body.email.Trim(), Password = body.password };
            return state.Users.TryAdd(user.Email, user)
                ? Results.Json(IssueTokens(user))
                : Detail(409, "email already registered");
        });

        app.MapPost("/v1/auth/login", (Credentials body) =>
        {
            if (!state.Users.TryGetValue(body.email?.Trim() ?? string.Empty, out var user))
                return Detail(404, "user not found");
            return user.Password == body.password
                ? Results.Json(IssueTokens(user))
                : Detail(401, "invalid credentials");
        });

        app.MapPost("/v1/auth/refresh", (RefreshBody body) =>
        {
            if (string.IsNullOrEmpty(body.refresh_token)
                || !state.RefreshTokens.TryRemove(body.refresh_token, out var email)
                || !state.Users.TryGetValue(email, out var user))
                return Detail(401, "invalid refresh token");
            return Results.Json(IssueTokens(user));
        });

        app.MapGet("/v1/usage/monthly", (HttpContext http) =>
        {
            if (Caller(http) is not { } user)
                return Detail(401, "not authenticated");
            var now = DateTimeOffset.UtcNow;
            var used = user.AnalyzeCallsByMonth.GetValueOrDefault(StubState.MonthKey(now));
            var paid = user.Plan != "free";
            return Results.Json(new
            {
                year = now.Year,
                month = now.Month,
                used,
                allowance = paid ? (int?)null : StubState.FreeMonthlyAiAllowance,
                unlimited = paid,
                remaining = paid ? (int?)null : Math.Max(0, StubState.FreeMonthlyAiAllowance - used),
                maxListPagesPerRun = paid ? (int?)null : StubState.FreeMaxListPagesPerRun,
                pagesUnlimited = paid,
                cloudSaveAllowed = paid,
                scheduleAllowed = paid,
            });
        });

        // The licence server always refuses: there is no licence to be had from a stand-in.
        app.MapPost("/v1/license/activate", (HttpContext http) =>
            Caller(http) is null ? Detail(401, "not authenticated") : Detail(403, "license not found"));
        app.MapPost("/v1/license/sync", (HttpContext http) =>
            Caller(http) is null ? Detail(401, "not authenticated") : Detail(403, "license not found"));

        app.MapPost("/v1/heartbeat", (HttpContext http) =>
            Caller(http) is null
                ? Detail(401, "not authenticated")
                : Results.Json(new
                {
                    ok = true,
                    license_valid = false,
                    expires_at = (DateTimeOffset?)null,
                    server_time = DateTimeOffset.UtcNow,
                    next_heartbeat_after_seconds = 3600,
                }));

        app.MapPost("/v1/exports", async (HttpContext http) =>
        {
            if (Caller(http) is not { } user)
                return Detail(401, "not authenticated");
            if (user.Plan == "free")
                return Detail(403, "cloud dataset save not available on free plan");
            var dataset = await http.Request.ReadFromJsonAsync<ExportBody>();
            var id = Guid.NewGuid().ToString("N");
            user.Exports[id] = dataset!;
            return Results.Json(new { ok = true, id, row_count = dataset?.rows?.Count ?? 0 });
        });

        app.MapPost("/v1/usage/event", (HttpContext http) =>
            Caller(http) is null ? Detail(401, "not authenticated") : Results.NoContent());

        app.MapPost("/v1/analyze", async (HttpContext http) =>
        {
            if (Caller(http) is not { } user)
                return Detail(401, "not authenticated");
            var month = StubState.MonthKey(DateTimeOffset.UtcNow);
            if (user.Plan == "free" && user.AnalyzeCallsByMonth.GetValueOrDefault(month) >= StubState.FreeMonthlyAiAllowance)
                return Detail(429, "monthly AI analysis allowance exhausted");
            var request = await http.Request.ReadFromJsonAsync<VallaTec.Ai.AnalyzeRequest>();
            if (request is null)
                return Detail(422, "analyze request required");
            user.AnalyzeCallsByMonth.AddOrUpdate(month, 1, (_, n) => n + 1);
            return Results.Json(AnalyzeStandIn.Analyze(request));
        });

        return app;
    }

    public sealed record Credentials(string? email, string? password);
    public sealed record RefreshBody(string? refresh_token);
    public sealed record ExportBody(string? source_url, string? label, List<string>? columns, List<Dictionary<string, string>>? rows);
}
