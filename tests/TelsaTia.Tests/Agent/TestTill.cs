using TelsaTia.Agent;
using Microsoft.AspNetCore.Builder;

namespace TelsaTia.Tests.Agent;

/// <summary>The till as its start builds it, on a temporary data folder and a free loopback port.</summary>
public sealed class TestTill : IAsyncDisposable
{
    public WebApplication App { get; }
    public HttpClient Http { get; }
    public string DataDir { get; }

    private TestTill(WebApplication app, string dataDir)
    {
        App = app; DataDir = dataDir;
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(app.Urls.First()) };
    }

    /// <param name="seed">Changes agent.json before the start, the way Setup and Settings change it.</param>
    public static async Task<TestTill> StartAsync(Action<AgentConfig>? seed = null)
    {
        var dir = Path.Combine(Path.GetTempPath(), "telsatia-till-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        if (seed is not null) new AgentConfigStore(dir).Update(seed);
        var app = AgentHost.Build([], dir);
        app.Urls.Add("http://127.0.0.1:0");
        await app.InitialiseAsync();
        await app.StartAsync();
        return new TestTill(app, dir);
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
