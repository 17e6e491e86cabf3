// Local stand-ins for the two outside servers the app talks to, for tries and tests only.
// - The Lemon Squeezy license API (POST /v1/licenses/activate): a license server stand-in, so it
//   refuses every key in the API's answer shape and never activates one.
// - The crash-report endpoint (POST /crash_api.php): checks the X-Crash-Secret header against
//   --crash-secret and stores each JSON report as a file in --crash-dir.
// Start: dotnet run --project stubs -- --urls http://127.0.0.1:5180 --crash-secret SECRET --crash-dir DIR
using System.Text.Json;

public static class StubServer
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        string? crashSecret = app.Configuration["crash-secret"];
        string crashDir = Directory.CreateDirectory(app.Configuration["crash-dir"] ?? "received_crashes").FullName;

        app.MapPost("/v1/licenses/activate", async (HttpRequest request) =>
        {
            string key = request.HasFormContentType ? (await request.ReadFormAsync())["license_key"].ToString() : "";
            return string.IsNullOrWhiteSpace(key)
                ? Results.Json(new { activated = false, error = "The license key field is required." }, statusCode: 400)
                : Results.Json(new { activated = false, error = "This license key is not valid." }, statusCode: 404);
        });

        app.MapPost("/crash_api.php", async (HttpRequest request) =>
        {
            if (string.IsNullOrEmpty(crashSecret) || request.Headers["X-Crash-Secret"] != crashSecret) return Results.StatusCode(403);
            try
            {
                using var report = await JsonDocument.ParseAsync(request.Body);
                if (report.RootElement.ValueKind != JsonValueKind.Object || !report.RootElement.TryGetProperty("exception_class", out _)) return Results.BadRequest();
                await File.WriteAllTextAsync(Path.Combine(crashDir, $"report_{Guid.NewGuid():N}.json"), report.RootElement.GetRawText());
                return Results.Ok();
            }
            catch (JsonException)
            {
                return Results.BadRequest();
            }
        });

        return app;
    }

    public static void Main(string[] args) => Build(args).Run();
}
