using Microsoft.AspNetCore.Builder;
using VallaTec.CloudApiStub;

namespace VallaTec.Tests;

/// <summary>The cloud API stand-in started in-process on 127.0.0.1 at a free port.</summary>
public sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StubServer(WebApplication app, StubState state, string url)
    {
        _app = app;
        State = state;
        Url = url;
    }

    public StubState State { get; }
    public string Url { get; }

    public static async Task<StubServer> StartAsync()
    {
        var url = $"http://127.0.0.1:{TestSite.FreePort()}";
        var state = new StubState();
        var app = CloudApiStub.CloudApiStub.Build(["--urls", url, "--Logging:LogLevel:Default=Warning"], state);
        await app.StartAsync();
        return new StubServer(app, state, url);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
