using System.Net;
using System.Net.Sockets;
using WhatBeeped.Licensing;

namespace WhatBeeped.Tests;

public class LicensingTests : TestEnvironment
{
    private string LicenseFile => Path.Combine(AppDataDir, "license_key.txt");

    [Fact]
    public async Task Activation_refused_by_the_server_keeps_the_stored_key()
    {
        Directory.CreateDirectory(AppDataDir);
        File.WriteAllText(LicenseFile, "OLD-KEY");
        Environment.SetEnvironmentVariable("LICENSE_API_URL", await StartStubAsync());

        var manager = new LemonSqueezyManager();
        Assert.Equal("OLD-KEY", manager.CurrentLicense.LicenseKey);

        var (success, message) = await manager.ActivateLicenseAsync("NEW-KEY");

        Assert.False(success);
        Assert.Equal("This license key is not valid.", message);
        Assert.Equal("OLD-KEY", manager.CurrentLicense.LicenseKey);
        // The file still holds OLD-KEY because the manager writes it only after the server reports
        // the key as activated.
        Assert.Equal("OLD-KEY", File.ReadAllText(LicenseFile));
    }

    [Fact]
    public async Task Activation_with_no_server_listening_says_it_could_not_be_reached()
    {
        // A port that was free a moment ago has nothing listening on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Environment.SetEnvironmentVariable("LICENSE_API_URL", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        // After the listener stops, connecting to the port fails, and the manager returns its
        // could-not-be-reached message.
        listener.Stop();

        var (success, message) = await new LemonSqueezyManager().ActivateLicenseAsync("ANY-KEY");

        Assert.False(success);
        Assert.Contains("could not be reached", message);
        Assert.False(File.Exists(LicenseFile));
    }
}
