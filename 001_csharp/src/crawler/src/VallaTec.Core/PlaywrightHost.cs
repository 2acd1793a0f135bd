/*
 * Keeps one Chromium browser and a cache of browser contexts keyed by site host, and starts each
 * new context from that host's storage state. `_gate` serializes browser launch and context
 * creation. `_contexts` and `_importedStates` are guarded by `lock (_contexts)`, because
 * `SaveSessionAsync`, `ImportStorageState` and the context Close handler run outside the gate. A
 * request for a different headless mode, or a disconnected browser, relaunches the browser and
 * drops every cached context. An imported state takes priority over the `SessionStore` copy until
 * `SaveSessionAsync` stores a fresh state for that host.
 */
using Microsoft.Playwright;
using VallaTec.Session;

namespace VallaTec.Core;

/// <summary>
/// One Playwright Chromium browser for the app (relaunched when the headless mode asked for changes) and one
/// context per site host. A new context starts from the host's storage state: the one handed in by
/// <see cref="ImportStorageState"/> until the host's session is saved again, else the one saved in <see cref="SessionStore"/>.
/// </summary>
public sealed class PlaywrightHost : IAsyncDisposable
{
    /// <summary>When set, the Chromium executable to launch; unset, Playwright's own Chromium is used.</summary>
    public const string BrowserPathVariable = "VALLATEC_CHROMIUM_PATH";

    private readonly SessionStore _sessions;
    /// <summary>
    /// The single permit lets only one caller launch or relaunch the browser or create a context at
    /// a time. Without it, two concurrent requests for the same host could each create a context.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Host keys ignore case, so "Example.com" and "example.com" share one context.
    /// </summary>
    private readonly Dictionary<string, IBrowserContext> _contexts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Storage states waiting to seed the next context of a host, guarded by the same lock as
    /// `_contexts`.
    /// </summary>
    private readonly Dictionary<string, string> _importedStates = new(StringComparer.OrdinalIgnoreCase);
    private IPlaywright? _playwright;
    private IBrowser? _browser;
    /// <summary>
    /// The headless mode of the running `_browser`, which `EnsureBrowserAsync` compares against
    /// each request.
    /// </summary>
    private bool _headless;

    public PlaywrightHost(SessionStore sessions)
    {
        _sessions = sessions;
    }

    public async Task EnsureAsync(bool headless)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await EnsureBrowserAsync(headless).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IBrowserContext> GetOrCreateContextAsync(string host, bool headless)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The browser is ensured before the cache lookup because a relaunch clears
            // `_contexts`, so a context of the closed browser is never returned.
            var browser = await EnsureBrowserAsync(headless).ConfigureAwait(false);
            string? imported;
            lock (_contexts)
            {
                if (_contexts.TryGetValue(host, out var existing))
                    return existing;
                _importedStates.TryGetValue(host, out imported);
            }

            var options = new BrowserNewContextOptions();
            // An imported state wins over the saved session; a blank state leaves `StorageState`
            // unset and gives an empty context.
            var state = imported ?? _sessions.Load(host);
            if (!string.IsNullOrWhiteSpace(state))
                options.StorageState = state;

            var ctx = await browser.NewContextAsync(options).ConfigureAwait(false);
            // The entry is removed only if it still maps to this very context, so a stale context
            // closing late cannot evict the replacement created after an import.
            ctx.Close += (_, _) =>
            {
                lock (_contexts)
                {
                    if (_contexts.TryGetValue(host, out var current) && ReferenceEquals(current, ctx))
                        _contexts.Remove(host);
                }
            };
            lock (_contexts)
                _contexts[host] = ctx;
            return ctx;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveSessionAsync(string host, IBrowserContext ctx)
    {
        var state = await ctx.StorageStateAsync().ConfigureAwait(false);
        _sessions.Save(host, state);
        // Dropping the imported state makes the next new context for this host load the just-saved
        // state from `SessionStore`.
        lock (_contexts)
            _importedStates.Remove(host);
    }

    /// <summary>The host's next context starts from this storage state (e.g. the manual window's WebView2 login).</summary>
    public void ImportStorageState(string host, string storageStateJson)
    {
        IBrowserContext? stale;
        lock (_contexts)
        {
            _importedStates[host] = storageStateJson;
            // Evicting the cached context forces the next `GetOrCreateContextAsync` to build a new
            // one from the imported state.
            _contexts.Remove(host, out stale);
        }

        // The close is started but not awaited, so `ImportStorageState` returns at once.
        if (stale is not null)
            _ = stale.CloseAsync();
    }

    private async Task<IBrowser> EnsureBrowserAsync(bool headless)
    {
        // The browser is reused only when it is connected and in the same mode. For example, a
        // headed request against a headless browser relaunches it, and every host then gets a new
        // context.
        if (_browser is { IsConnected: true } && _headless == headless)
            return _browser;

        await CloseBrowserAsync().ConfigureAwait(false);
        // The Playwright driver is created once and kept across browser relaunches; only
        // `DisposeAsync` releases it.
        _playwright ??= await Playwright.CreateAsync().ConfigureAwait(false);
        // A blank or unset variable leaves `ExecutablePath` null, which makes Playwright use its
        // own Chromium.
        var executable = Environment.GetEnvironmentVariable(BrowserPathVariable);
        _browser = await _playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
        {
            Headless = headless,
            ExecutablePath = string.IsNullOrWhiteSpace(executable) ? null : executable,
        }).ConfigureAwait(false);
        _headless = headless;
        return _browser;
    }

    private async Task CloseBrowserAsync()
    {
        lock (_contexts)
            _contexts.Clear();

        if (_browser is null)
            return;

        // A `PlaywrightException` on close, such as one from a browser that is already gone, is
        // ignored so a relaunch can go ahead.
        try
        {
            await _browser.CloseAsync().ConfigureAwait(false);
        }
        catch (PlaywrightException)
        {
        }

        _browser = null;
    }

    public async ValueTask DisposeAsync()
    {
        // The browser is closed before the Playwright driver that owns it is disposed.
        await CloseBrowserAsync().ConfigureAwait(false);
        _playwright?.Dispose();
        _playwright = null;
    }
}
