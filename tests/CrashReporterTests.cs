using System.Text.Json;
using WhatBeeped.Diagnostics;

namespace WhatBeeped.Tests;

public class CrashReporterTests : TestEnvironment
{
    private string PendingDir => Path.Combine(AppDataDir, "pending_crashes");

    private string[] PendingReports() => Directory.Exists(PendingDir) ? Directory.GetFiles(PendingDir, "crash_*.json") : Array.Empty<string>();

    /// <summary>
    /// Polls up to 100 times, 100 ms apart (about 10 seconds), then returns the condition once
    /// more, so a success on the last try still counts.
    /// </summary>
    private static async Task<bool> WaitUntilAsync(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        return condition();
    }

    [Fact]
    public void Ask_logs_the_exception_and_queues_one_report()
    {
        CrashReporter.ReportException(new InvalidOperationException("boom"), "Test context");

        Assert.Contains("[Test context] System.InvalidOperationException: boom", File.ReadAllText(Path.Combine(AppDataDir, "crash.log")));
        var report = JsonDocument.Parse(File.ReadAllText(Assert.Single(PendingReports()))).RootElement;
        // The test expects the context and the exception's full type name, joined by ": ".
        Assert.Equal("Test context: System.InvalidOperationException", report.GetProperty("exception_class").GetString());
        Assert.Equal("boom", report.GetProperty("exception_message").GetString());
    }

    [Fact]
    public void Never_logs_but_queues_nothing_and_discards_the_queue()
    {
        CrashReporter.ReportException(new Exception("first"), "Before");
        Assert.Single(PendingReports());

        CrashReporter.Preference = "never";
        // Setting "never" is expected to empty the queue by itself, before any new report arrives.
        Assert.Empty(PendingReports());

        CrashReporter.ReportException(new Exception("second"), "After");
        Assert.Contains("second", File.ReadAllText(Path.Combine(AppDataDir, "crash.log")));
        Assert.Empty(PendingReports());
    }

    [Fact]
    public void Unknown_preference_is_stored_and_read_as_ask()
    {
        CrashReporter.Preference = "sometimes";

        Assert.Equal("ask", File.ReadAllText(Path.Combine(AppDataDir, "crash_preference.txt")));
        Assert.Equal("ask", CrashReporter.Preference);
    }

    [Fact]
    public async Task Always_sends_every_queued_report_to_the_server()
    {
        Environment.SetEnvironmentVariable("CRASH_REPORT_ENDPOINT", await StartStubAsync() + "/crash_api.php");
        CrashReporter.ReportException(new Exception("one"), "First");
        CrashReporter.ReportException(new Exception("two"), "Second");

        CrashReporter.Preference = "always";

        Assert.True(await WaitUntilAsync(() => PendingReports().Length == 0));
        // Received files get random GUID names, so the messages are sorted before they are
        // compared.
        var received = Directory.GetFiles(ReceivedDir).Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement.GetProperty("exception_message").GetString());
        Assert.Equal(new[] { "one", "two" }, received.Order());
    }

    [Fact]
    public async Task Reports_rejected_for_a_wrong_secret_stay_queued()
    {
        Environment.SetEnvironmentVariable("CRASH_REPORT_ENDPOINT", await StartStubAsync("ANOTHER_SECRET") + "/crash_api.php");
        CrashReporter.ReportException(new Exception("kept"), "Rejected");

        CrashReporter.Preference = "always";

        // A refused send leaves nothing to poll for, so the test waits a fixed time.
        await Task.Delay(2000);
        Assert.Single(PendingReports());
        Assert.Empty(Directory.GetFiles(ReceivedDir));
    }

    [Fact]
    public void Clean_shutdown_deletes_the_running_lock()
    {
        // No report has created the folder in this test, so it is created here first.
        string lockPath = Path.Combine(Directory.CreateDirectory(AppDataDir).FullName, "running.lock");
        File.WriteAllText(lockPath, "previous run");

        CrashReporter.MarkCleanShutdown();

        Assert.False(File.Exists(lockPath));
    }
}
