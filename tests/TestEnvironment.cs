using Microsoft.AspNetCore.Builder;

// The tests share the process environment (the AppData folder and the server settings).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WhatBeeped.Tests;

/// <summary>
/// Gives each test its own AppData folder (XDG_CONFIG_HOME on Linux) and starts the stubs/
/// stand-ins on a free loopback port.
/// </summary>
public abstract class TestEnvironment : IAsyncLifetime
{
    protected const string AppCrashSecret = "YOUR_CRASH_REPORT_SECRET";

    protected readonly string Root = Directory.CreateTempSubdirectory("whatbeeped-tests-").FullName;
    protected string AppDataDir => Path.Combine(Root, "config", "WhatBeeped");
    protected string ReceivedDir => Path.Combine(Root, "received");
    private readonly List<WebApplication> _servers = new();

    public Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        return Task.CompletedTask;
    }

    /// <summary>Starts the stand-ins and returns their base URL.</summary>
    protected async Task<string> StartStubAsync(string crashSecret = AppCrashSecret)
    {
        var app = StubServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--crash-secret", crashSecret, "--crash-dir", ReceivedDir });
        await app.StartAsync();
        _servers.Add(app);
        return app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        foreach (var app in _servers) await app.DisposeAsync();
        Environment.SetEnvironmentVariable("LICENSE_API_URL", null);
        Environment.SetEnvironmentVariable("CRASH_REPORT_ENDPOINT", null);
        try { Directory.Delete(Root, true); } catch { }
    }
}
