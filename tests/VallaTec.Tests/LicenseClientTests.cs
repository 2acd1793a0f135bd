/*
 * Drives LicenseClient against a new StubServer in each test, covering sign-up, login, token
 * refresh, logout, refusals, plan quotas and cloud save. Refusals come back as results carrying
 * the HTTP status and the server's detail text in ErrorBody, while HeartbeatAsync without a
 * session throws instead. The quota test shows the client keeps its last plan values when the
 * server can no longer be reached.
 */
using VallaTec.Licensing;
using Xunit;

namespace VallaTec.Tests;

public class LicenseClientTests
{
    private const string Password = "password-123";

    private static async Task<LicenseClient> SignedUpAsync(StubServer stub, string email)
    {
        var client = new LicenseClient(stub.Url);
        Assert.True((await client.RegisterAsync(email, Password)).Success);
        return client;
    }

    [Fact]
    public async Task Account_register_login_refresh_and_logout()
    {
        await using var stub = await StubServer.StartAsync();
        // The sign-up client is disposed at once; only the account remains on the server, and a
        // separate client logs in to it.
        using (await SignedUpAsync(stub, "user@example.com")) { }

        using var client = new LicenseClient(stub.Url);
        var login = await client.LoginAsync("user@example.com", Password);
        Assert.True(login.Success);
        Assert.True(client.IsLoggedIn);
        Assert.Equal("user@example.com", client.Email);
        // The token was just issued, so EnsureFreshTokenAsync reports true.
        Assert.True(await client.EnsureFreshTokenAsync());

        var oldAccess = client.AccessToken;
        // A refresh must issue a new access token and keep the email.
        var refreshed = await client.RefreshAsync(client.RefreshToken!);
        Assert.True(refreshed.Success);
        Assert.NotEqual(oldAccess, client.AccessToken);
        Assert.Equal("user@example.com", client.Email);

        // Logout is synchronous and clears the session fields kept in the client.
        client.Logout();
        Assert.False(client.IsLoggedIn);
        Assert.Null(client.Email);
        Assert.Null(client.RefreshToken);
    }

    [Fact]
    public async Task Refusals_come_back_with_status_and_detail()
    {
        await using var stub = await StubServer.StartAsync();
        using var client = await SignedUpAsync(stub, "user@example.com");
        // Logged out first, so the refusals below are tested without a session.
        client.Logout();

        var again = await client.RegisterAsync("user@example.com", Password);
        Assert.Equal(409, again.StatusCode);
        Assert.Contains("email already registered", again.ErrorBody);

        var wrong = await client.LoginAsync("user@example.com", "wrong-password");
        Assert.False(wrong.Success);
        Assert.Equal(401, wrong.StatusCode);
        Assert.Contains("invalid credentials", wrong.ErrorBody);

        // An unknown email gives 404 while a wrong password gives 401, so the two cases can be
        // told apart.
        Assert.Equal(404, (await client.LoginAsync("nobody@example.com", Password)).StatusCode);
        Assert.Equal(401, (await client.RefreshAsync("unknown-token")).StatusCode);

        // HeartbeatAsync needs a login and throws instead of returning a refusal.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => client.HeartbeatAsync("1.0.0"));
        Assert.Contains("Not logged in", ex.Message);
    }

    [Fact]
    public async Task Free_plan_quota_and_fallback_when_server_is_down()
    {
        // Not disposed with await using, because the test shuts the server down partway through.
        var stub = await StubServer.StartAsync();
        using var client = await SignedUpAsync(stub, "free@example.com");

        Assert.True(await client.RefreshMonthlyQuotaAsync());
        // Free-plan figures: 10 list pages, 30 AI analyses a month, no cloud save and no schedule.
        Assert.Equal(10, client.MaxListPagesCap);
        Assert.False(client.ListPagesUnlimited);
        Assert.Equal(30, client.MonthlyAiAllowance);
        Assert.False(client.CloudSaveAllowed);
        Assert.False(client.ScheduleAllowed);

        await stub.DisposeAsync();
        // The refresh now fails and returns false, but the earlier values stay: the cap is still
        // 10 and cloud save is still off.
        Assert.False(await client.RefreshMonthlyQuotaAsync());
        Assert.Equal(10, client.MaxListPagesCap);
        Assert.False(client.CloudSaveAllowed);
    }

    [Fact]
    public async Task Paid_plan_set_by_the_test_allows_schedule_and_cloud_save()
    {
        await using var stub = await StubServer.StartAsync();
        using var client = await SignedUpAsync(stub, "pro@example.com");
        // Raised to pro after sign-up and before the quota refresh, so the refresh picks up the
        // paid plan.
        stub.State.SetPlan("pro@example.com", "pro");

        Assert.True(await client.RefreshMonthlyQuotaAsync());
        Assert.True(client.ScheduleAllowed);
        Assert.True(client.ListPagesUnlimited);

        var save = await client.SaveCrawlDatasetAsync("https://example.com/list", "목록",
            ["제목", "가격"], [new() { ["제목"] = "상품 1", ["가격"] = "100원" }]);
        Assert.True(save.Success);
        // RowCount echoes the single row sent, and the server assigns a non-empty Id.
        Assert.Equal(1, save.RowCount);
        Assert.False(string.IsNullOrEmpty(save.Id));
    }

    [Fact]
    public async Task Licence_stays_in_force_and_free_plan_cannot_save_to_cloud()
    {
        await using var stub = await StubServer.StartAsync();
        using var client = await SignedUpAsync(stub, "free@example.com");

        // Activation and sync both return null here, and ActivePlan stays null.
        Assert.Null(await client.ActivateAsync("ANY-KEY", "1.0.0", "test"));
        Assert.Null(await client.SyncLicenseAsync("1.0.0", "test"));
        Assert.Null(client.ActivePlan);

        var beat = await client.HeartbeatAsync("1.0.0");
        Assert.NotNull(beat);
        Assert.True(beat.ok);
        // The heartbeat still answers ok for a signed-in account whose licence is not valid.
        Assert.False(beat.license_valid);

        var save = await client.SaveCrawlDatasetAsync("https://example.com/list", null, ["제목"], [new() { ["제목"] = "x" }]);
        Assert.False(save.Success);
        // A free account is refused with the server's detail in ErrorBody; a null title is
        // accepted as an argument.
        Assert.Contains("cloud dataset save not available on free plan", save.ErrorBody);
    }
}
