/*
 * Records unhandled exceptions and signs of an earlier unclean exit as JSON report files under the
 * user's application data folder, then sends or discards them according to a stored preference of
 * "ask", "always" or "never". Initialize hooks the AppDomain, WPF dispatcher and task scheduler
 * handlers, turns any lock file left by the previous run into a report, writes a fresh lock, and
 * offers pending reports; MarkCleanShutdown removes that lock so the next start sees a clean exit.
 * Each report is written to a pending_crashes folder first and removed only after a successful
 * POST or when the user declines, so unsent reports survive restarts. Uploads run on the thread
 * pool behind a one-slot semaphore, while the "ask" prompt is posted to the WPF dispatcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace WhatBeeped.Diagnostics
{
    /// <summary>
    /// Captures unhandled application crashes, .NET runtime unclean exits, and Windows Event Log errors,
    /// saving them durably in %APPDATA%, and sends them according to the user's crash reporting preference.
    /// </summary>
    public static class CrashReporter
    {
        /// <summary>
        /// Read from the environment on every access, so the endpoint can be changed without
        /// rebuilding; the built-in address is used only when the variable is unset.
        /// </summary>
        private static string CrashEndpoint => Environment.GetEnvironmentVariable("CRASH_REPORT_ENDPOINT") ?? "https://reports.example/crash_api.php";
        private const string CrashSecret = "YOUR_CRASH_REPORT_SECRET";
        private const string AppName = "What Beeped?";
        
        private const string AppVersion = "1.1.6";

        /// <summary>
        /// Creates the folder on every read, so callers can write into it without checking first;
        /// CreateDirectory does nothing when the folder already exists.
        /// </summary>
        internal static string AppDataDir
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WhatBeeped");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static string PendingCrashDir
        {
            get
            {
                var dir = Path.Combine(AppDataDir, "pending_crashes");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// While this file exists a session is considered running; a copy left behind at startup is
        /// taken as evidence of a crash.
        /// </summary>
        private static string RunningLockPath => Path.Combine(AppDataDir, "running.lock");
        private static string CrashLogPath => Path.Combine(AppDataDir, "crash.log");
        private static string DebugLogPath => Path.Combine(AppDataDir, "debug.log");
        private static string PreferenceFilePath => Path.Combine(AppDataDir, "crash_preference.txt");

        /// <summary>
        /// Missing, unreadable or unrecognised contents all read as "ask"; the text is trimmed and
        /// lower-cased first, so " Always" followed by a newline reads as "always".
        /// </summary>
        public static string Preference
        {
            get
            {
                try
                {
                    if (File.Exists(PreferenceFilePath))
                    {
                        var val = File.ReadAllText(PreferenceFilePath).Trim().ToLowerInvariant();
                        if (val is "ask" or "always" or "never") return val;
                    }
                }
                catch { }
                return "ask"; // Default: Ask every time
            }
            // Null or unknown values are stored as "ask"; switching to "never" discards queued
            // reports, and switching to "always" starts an upload without waiting for it. Any
            // write failure is dropped, leaving the previous file in place.
            set
            {
                try
                {
                    var val = (value ?? "ask").Trim().ToLowerInvariant();
                    if (val is not "ask" and not "always" and not "never") val = "ask";
                    File.WriteAllText(PreferenceFilePath, val, Encoding.UTF8);
                    
                    if (val == "never")
                    {
                        DeleteAllPendingReports();
                    }
                    else if (val == "always")
                    {
                        _ = Task.Run(UploadAllPendingReportsAsync);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Handlers are attached first so failures during the rest of startup are captured.
        /// CheckPreviousUncleanExit must run before the new lock is written, otherwise it would
        /// read this session's own lock and report every start as a crash.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    // Marked as terminating so no prompt is queued for a process that is ending; a
                    // thrown non-Exception object is wrapped so it can still be serialised.
                    ReportException(e.ExceptionObject as Exception ?? new Exception("Non-Exception Unhandled Fault: " + e.ExceptionObject), $"AppDomain.UnhandledException (IsTerminating={e.IsTerminating})", isTerminating: true);
                };

                if (Application.Current != null)
                {
                    // Attached only if a WPF Application exists at the time Initialize is called;
                    // setting Handled keeps the app running after the report is saved.
                    Application.Current.DispatcherUnhandledException += (s, e) =>
                    {
                        ReportException(e.Exception, "WPF DispatcherUnhandledException");
                        e.Handled = true;
                    };
                }

                TaskScheduler.UnobservedTaskException += (s, e) =>
                {
                    ReportException(e.Exception, "TaskScheduler.UnobservedTaskException");
                    e.SetObserved();
                };

                CheckPreviousUncleanExit();
                // The UTC timestamp and process id stored here end up in the exception message of
                // the next run's unclean-exit report.
                File.WriteAllText(RunningLockPath, $"{DateTime.UtcNow:O}|PID={Environment.ProcessId}");

                PromptAndFlushPendingReports();
            }
            catch { }
        }

        /// <summary>
        /// If this is never called, the next Initialize finds the lock and files an
        /// UncleanProcessExit report.
        /// </summary>
        public static void MarkCleanShutdown()
        {
            try
            {
                if (File.Exists(RunningLockPath)) File.Delete(RunningLockPath);
            }
            catch { }
        }

        /// <summary>
        /// The lock is deleted before the preference is checked, so each stale lock is consumed
        /// once even when reporting is off. When any crash file is already pending, no unclean-exit
        /// report is added, so a crash a handler already saved is not reported a second time.
        /// </summary>
        private static void CheckPreviousUncleanExit()
        {
            try
            {
                if (!File.Exists(RunningLockPath)) return;

                string lockContent = File.ReadAllText(RunningLockPath).Trim();
                File.Delete(RunningLockPath);

                if (Preference == "never") return;

                if (Directory.Exists(PendingCrashDir) && Directory.GetFiles(PendingCrashDir, "crash_*.json").Length > 0) return;

                string eventLogData = TryReadRecentWindowsEventLogCrash();
                string tail = ReadDebugLogTail(100);

                // Uses the same field names as ReportException, with the event log text standing
                // in the stack trace slot, or a fixed note when nothing matched.
                var payload = new
                {
                    secret = CrashSecret,
                    app = AppName,
                    version = AppVersion,
                    os_name = "Windows",
                    os_version = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                    architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
                    exception_class = "UncleanProcessExit",
                    exception_message = "Previous Windows session exited without clean shutdown (" + lockContent + ")",
                    stack_trace = !string.IsNullOrWhiteSpace(eventLogData) ? eventLogData : "(No CLR crash entry found in Windows Application Event Log)",
                    debug_log_tail = tail,
                    timestamp_utc = DateTime.UtcNow.ToString("O")
                };

                SavePendingReport(payload);
            }
            catch { }
        }

        /// <summary>
        /// Walks the Application event log newest first, at most 150 entries, keeping entries from
        /// three crash-related sources whose message mentions WhatBeeped. Returns an empty string
        /// when the log cannot be read.
        /// </summary>
        private static string TryReadRecentWindowsEventLogCrash()
        {
            try
            {
                var sb = new StringBuilder();
                using var log = new EventLog("Application");
                int entryCount = log.Entries.Count;
                
                int checkedCount = 0;
                for (int i = entryCount - 1; i >= 0 && checkedCount < 150; i--, checkedCount++)
                {
                    var entry = log.Entries[i];
                    // Stops at the first entry older than 48 hours, relying on entries being in
                    // time order; TimeGenerated is local time, hence DateTime.Now.
                    if ((DateTime.Now - entry.TimeGenerated).TotalHours > 48) break;
                    
                    if (entry.Source == ".NET Runtime" || entry.Source == "Application Error" || entry.Source == "Windows Error Reporting")
                    {
                        if (entry.Message != null && entry.Message.Contains("WhatBeeped", StringComparison.OrdinalIgnoreCase))
                        {
                            sb.AppendLine($"[{entry.TimeGenerated:O}] [{entry.Source}] {entry.Message}");
                            sb.AppendLine("--------------------------------------------------");
                            // The check runs after appending, so the result can exceed 8000
                            // characters by up to one entry.
                            if (sb.Length > 8000) break;
                        }
                    }
                }
                return sb.ToString().Trim();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// The line is appended to crash.log before the preference is checked, so a local record
        /// exists even when reporting is "never".
        /// </summary>
        public static void ReportException(Exception ex, string context, bool isTerminating = false)
        {
            try
            {
                // The log line uses local time, while the payload timestamp is UTC.
                string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{context}] {ex}\n";
                File.AppendAllText(CrashLogPath, logEntry);

                if (Preference == "never") return;

                var payload = new
                {
                    secret = CrashSecret,
                    app = AppName,
                    version = AppVersion,
                    os_name = "Windows",
                    os_version = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                    architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
                    exception_class = context + ": " + ex.GetType().FullName,
                    exception_message = ex.Message,
                    stack_trace = ex.ToString(),
                    debug_log_tail = ReadDebugLogTail(100),
                    timestamp_utc = DateTime.UtcNow.ToString("O")
                };

                SavePendingReport(payload);

                if (!isTerminating)
                {
                    PromptAndFlushPendingReports();
                }
            }
            catch { }
        }

        /// <summary>
        /// The millisecond UTC stamp plus a GUID keeps names unique even for two reports in the
        /// same millisecond, and the "crash_" prefix matches the pattern every scan here uses.
        /// Exceptions are not caught here; each caller's try block absorbs them.
        /// </summary>
        private static string SavePendingReport(object payload)
        {
            string fileName = $"crash_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.json";
            string filePath = Path.Combine(PendingCrashDir, fileName);
            string json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(filePath, json, Encoding.UTF8);
            return filePath;
        }

        public static void DeleteAllPendingReports()
        {
            try
            {
                if (!Directory.Exists(PendingCrashDir)) return;
                foreach (var f in Directory.GetFiles(PendingCrashDir, "crash_*.json"))
                {
                    // Each delete has its own try so one locked file does not stop the rest from
                    // being removed.
                    try { File.Delete(f); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// With files pending, "never" deletes them, "always" uploads in the background, and "ask"
        /// posts a prompt to the UI thread; without a dispatcher the files stay for a later call.
        /// </summary>
        public static void PromptAndFlushPendingReports()
        {
            try
            {
                if (!Directory.Exists(PendingCrashDir)) return;
                var files = Directory.GetFiles(PendingCrashDir, "crash_*.json");
                if (files.Length == 0) return;

                string pref = Preference;
                if (pref == "never")
                {
                    DeleteAllPendingReports();
                    return;
                }

                if (pref == "always")
                {
                    _ = Task.Run(UploadAllPendingReportsAsync);
                    return;
                }

                if (Application.Current?.Dispatcher == null) return;

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // BeginInvoke returns at once, so the flag and the second file check guard
                        // against a prompt already on screen and against files uploaded or deleted
                        // after this was queued.
                        if (_isPromptShowing) return;
                        if (Directory.GetFiles(PendingCrashDir, "crash_*.json").Length == 0) return;
                        
                        _isPromptShowing = true;
                        var res = MessageBox.Show(
                            "What Beeped? closed unexpectedly or encountered an unexpected error.\n\n" +
                            "Would you like to send an anonymous diagnostic crash log to support@reports.example to help fix this issue?\n\n" +
                            "• Click [Yes] to send the crash report\n" +
                            "• Click [No] to discard the report without sending\n\n" +
                            "(You can also change Crash Reporting to Always or Never in Settings.)",
                            "Send Anonymous Crash Report?",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);
                        
                        _isPromptShowing = false;
                        // Both choices act on every pending file, including ones left by earlier
                        // runs.
                        if (res == MessageBoxResult.Yes)
                        {
                            _ = Task.Run(UploadAllPendingReportsAsync);
                        }
                        else
                        {
                            DeleteAllPendingReports();
                        }
                    }
                    catch { _isPromptShowing = false; }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Read and written only inside the dispatcher callback.
        /// </summary>
        private static bool _isPromptShowing = false;

        /// <summary>
        /// Lets one upload run at a time, so uploads started together don't send the same files.
        /// </summary>
        private static readonly SemaphoreSlim UploadLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The file list is a snapshot, so reports saved during the loop wait for the next upload;
        /// files are sent one after another.
        /// </summary>
        private static async Task UploadAllPendingReportsAsync()
        {
            await UploadLock.WaitAsync();
            try
            {
                if (!Directory.Exists(PendingCrashDir)) return;
                var files = Directory.GetFiles(PendingCrashDir, "crash_*.json");
                
                foreach (var file in files)
                {
                    await SendReportAsync(file);
                }
            }
            catch { }
            finally { UploadLock.Release(); }
        }

        /// <summary>
        /// One client is shared by all uploads; the 8-second timeout bounds each request, and a
        /// timeout is caught in SendReportAsync, leaving the file pending.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

        /// <summary>
        /// The file is deleted only on a 2xx response; any other status or exception leaves it for
        /// the next flush. The secret travels both in the JSON body and in a header.
        /// </summary>
        private static async Task SendReportAsync(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return;

                string json = await File.ReadAllTextAsync(filePath, Encoding.UTF8);

                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var req = new HttpRequestMessage(HttpMethod.Post, CrashEndpoint) { Content = content })
                {
                    req.Headers.Add("X-Crash-Secret", CrashSecret);

                    using (var resp = await Http.SendAsync(req))
                    {
                        if (resp.IsSuccessStatusCode)
                        {
                            File.Delete(filePath);
                        }
                    }
                }
            }
            catch { }
        }

        private static string ReadDebugLogTail(int maxLines)
        {
            try
            {
                if (!File.Exists(DebugLogPath)) return string.Empty;
                var lines = File.ReadAllLines(DebugLogPath);
                int start = Math.Max(0, lines.Length - maxLines);
                return string.Join("\n", lines, start, lines.Length - start);
            }
            catch { return string.Empty; }
        }
    }
}
