using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using WhatBeeped.Diagnostics;

namespace WhatBeeped.Licensing
{
    public class LicenseInfo
    {
        public string LicenseKey { get; set; } = string.Empty;
    }

    /// <summary>
    /// Activates a license key with the Lemon Squeezy license API and keeps the activated key in
    /// %APPDATA%, beside the crash reporter's files.
    /// </summary>
    public class LemonSqueezyManager
    {
        /// <summary>
        /// LICENSE_API_URL points the client at another server, such as the local stand-in.
        /// </summary>
        private static string ApiBase => Environment.GetEnvironmentVariable("LICENSE_API_URL") ?? "https://api.lemonsqueezy.com";

        private static string LicenseFilePath => Path.Combine(CrashReporter.AppDataDir, "license_key.txt");

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public LicenseInfo CurrentLicense { get; } = new LicenseInfo();

        public LemonSqueezyManager()
        {
            try
            {
                if (File.Exists(LicenseFilePath)) CurrentLicense.LicenseKey = File.ReadAllText(LicenseFilePath).Trim();
            }
            catch { }
        }

        /// <summary>
        /// Never throws: the dialog awaits it directly. The stored key changes only when the server
        /// answers that the key is activated.
        /// </summary>
        public async Task<(bool success, string message)> ActivateLicenseAsync(string key)
        {
            JsonElement answer;
            try
            {
                var form = new Dictionary<string, string>
                {
                    ["license_key"] = key,
                    ["instance_name"] = Environment.MachineName
                };
                using var req = new HttpRequestMessage(HttpMethod.Post, ApiBase.TrimEnd('/') + "/v1/licenses/activate") { Content = new FormUrlEncodedContent(form) };
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // A refusal comes with a 4xx status, so the body is read whatever the status.
                using var resp = await Http.SendAsync(req);
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                answer = doc.RootElement.Clone();
                if (answer.ValueKind != JsonValueKind.Object) throw new JsonException();
            }
            catch
            {
                return (false, "The license server could not be reached. Please check your internet connection and try again.");
            }

            if (!answer.TryGetProperty("activated", out var activated) || activated.ValueKind != JsonValueKind.True)
            {
                string? error = answer.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
                return (false, string.IsNullOrWhiteSpace(error) ? "The license key could not be activated." : error);
            }

            CurrentLicense.LicenseKey = key;
            try
            {
                File.WriteAllText(LicenseFilePath, key, Encoding.UTF8);
            }
            catch { }
            return (true, "Thank you! Your license is now active.");
        }
    }
}
