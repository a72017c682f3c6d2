using TelsaTia.Agent;
using System.Text.RegularExpressions;
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Tenancy;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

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

    /// <summary>A person with a till PIN at this till's branch, as the first sync brings them down.</summary>
    public async Task<Guid> AddUserAsync(UserRole role, string pin)
    {
        using var scope = App.Services.CreateScope();
        var sp = scope.ServiceProvider;
        var cfg = sp.GetRequiredService<AgentConfigStore>().Current;
        var user = new AppUser { TenantId = cfg.TenantId, BranchId = cfg.BranchId, FullName = role + " One", Email = $"{role}@till.test".ToLowerInvariant(),
            Role = role, PinHash = sp.GetRequiredService<IPasswordHasher>().Hash(pin) };
        var db = sp.GetRequiredService<IAppDbContext>();
        db.Users.Add(user);
        await db.SaveChangesAsync();
        return user.Id;
    }

    /// <summary>Posts a page's form as a browser does: the anti-forgery token is read from the page first.</summary>
    public async Task<HttpResponseMessage> PostFormAsync(string path, params (string Name, string Value)[] fields)
    {
        var page = await Http.GetStringAsync(path.Split('?')[0]);
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        return await Http.PostAsync(path, new FormUrlEncodedContent(fields.Append(("__RequestVerificationToken", token))
            .Select(f => KeyValuePair.Create(f.Item1, f.Item2))));
    }

    public Task<HttpResponseMessage> LoginAsync(Guid userId, string pin) =>
        PostFormAsync("/Login", ("userId", userId.ToString()), ("pin", pin));

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
