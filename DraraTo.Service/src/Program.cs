using System.Management;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DraraTo.Service;

var builder = Host.CreateApplicationBuilder(args);

// Run under the service control manager; harmless no-op when run from a terminal.
builder.Services.AddWindowsService(options => options.ServiceName = ServiceAgent.ServiceName);
builder.Services.AddHostedService<ServiceAgent>();

builder.Logging.ClearProviders();
builder.Logging.AddProvider(new FileLoggerProvider(ServiceAgent.DataDirectory));

// Windows Services are a Windows-only concept; off Windows the host is not run.
if (!OperatingSystem.IsWindows())
{
    return;
}

var host = builder.Build();
host.Run();

namespace DraraTo.Service
{
    /// <summary>
    /// Background worker: watches removable-volume events and periodically
    /// checks for a newer release. Drive activity is appended to devices.log;
    /// the update check refreshes update.json.
    /// </summary>
    public sealed class ServiceAgent : BackgroundService
    {
        public const string ServiceName = "CalviRaRecoverySvc";

        public static readonly string DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DraraTo");

        // DRARATO_UPDATE_ENDPOINT points the check at another server (a local one for testing).
        private static readonly Uri UpdateEndpoint = new(Environment.GetEnvironmentVariable("DRARATO_UPDATE_ENDPOINT")
            ?? "https://vendor.example/updates/data-recovery/latest.json");
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

        private readonly ILogger<ServiceAgent> _log;
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
        private ManagementEventWatcher? _watcher;

        public ServiceAgent(ILogger<ServiceAgent> log) => _log = log;

        protected override async Task ExecuteAsync(CancellationToken ct)
        {
            // Created before the watcher starts, so the first devices.log append and the first
            // update.json write have a folder to go into.
            Directory.CreateDirectory(DataDirectory);
            _log.LogInformation("Service started (version {Version})",
                typeof(ServiceAgent).Assembly.GetName().Version);
            StartVolumeWatcher();
            try
            {
                // Let the machine settle after boot before the first check.
                await Task.Delay(TimeSpan.FromMinutes(1), ct);
                while (!ct.IsCancellationRequested)
                {
                    await CheckForUpdateAsync(ct);
                    // The first check runs one minute after start and then every 24 hours; the
                    // cancellation token cuts the delay short, so stopping does not wait out the
                    // interval.
                    await Task.Delay(CheckInterval, ct);
                }
            }
            catch (OperationCanceledException)
            {
                // Normal shutdown.
            }
            finally
            {
                // Shutdown must still reach the "Service stopped" log line, so WMI errors raised
                // while stopping the watcher are swallowed here.
                try
                {
                    _watcher?.Stop();
                    _watcher?.Dispose();
                }
                catch (Exception ex) when (ex is ManagementException or InvalidOperationException or COMException) { }
                _log.LogInformation("Service stopped");
            }
        }

        private async Task CheckForUpdateAsync(CancellationToken ct)
        {
            LatestInfo? latest = null;
            string status;
            try
            {
                latest = await _http.GetFromJsonAsync<LatestInfo>(UpdateEndpoint, ct);
                // A response that parses but has no version still counts as a completed check and
                // is recorded as "no-version", not as a failure.
                status = latest?.Version is null ? "no-version" : "ok";
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
            {
                status = "unreachable";
                _log.LogWarning("Update check failed: {Message}", ex.Message);
            }

            // The file is rewritten after every check, failures included, so checkedUtc and
            // status always reflect the latest attempt.
            var update = new
            {
                CheckedUtc = DateTime.UtcNow,
                Status = status,
                LatestVersion = latest?.Version,
                DownloadUrl = latest?.Url ?? "https://vendor.example/product/data-recovery-pro/",
                Notes = latest?.Notes
            };
            var path = Path.Combine(DataDirectory, "update.json");
            var temp = path + ".tmp";
            // Writing to a temporary file and then moving it over update.json means a reader never
            // sees a half-written file. A locked or denied update.json costs only this check's
            // record; the service and its drive monitoring keep running.
            try
            {
                await File.WriteAllTextAsync(temp,
                    // camelCase names: the App's ReadUpdateStatus looks them up case-sensitively.
                    JsonSerializer.Serialize(update, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase }), ct);
                File.Move(temp, path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning("Update status not written: {Message}", ex.Message);
            }
            _log.LogInformation("Update check: {Status} latest={Latest}", status, latest?.Version ?? "-");
        }

        private void StartVolumeWatcher()
        {
            try
            {
                var query = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent");
                _watcher = new ManagementEventWatcher(query);
                _watcher.EventArrived += (_, e) =>
                {
                    // The WMI property values are stringified, so EventType 2 becomes "2" and maps
                    // to "arrived"; an unknown code is logged as its raw text.
                    var drive = e.NewEvent["DriveName"]?.ToString() ?? "?";
                    var kind = e.NewEvent["EventType"]?.ToString() switch
                    {
                        "1" => "config-changed",
                        "2" => "arrived",
                        "3" => "removed",
                        "4" => "docked",
                        var other => other ?? "?"
                    };
                    // Device lines use local time, while update.json uses UTC.
                    var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {kind} {drive}{Environment.NewLine}";
                    // A locked or busy log file costs only that one line; the event is still sent
                    // to the service log below.
                    try { File.AppendAllText(Path.Combine(DataDirectory, "devices.log"), line); }
                    catch (IOException) { }
                    _log.LogInformation("Volume {Kind}: {Drive}", kind, drive);
                };
                _watcher.Start();
            }
            catch (Exception ex) when (ex is ManagementException or PlatformNotSupportedException
                                            or UnauthorizedAccessException or TypeInitializationException
                                            or DllNotFoundException or COMException)
            {
                // The update checks still work without WMI.
                _log.LogWarning("Drive monitoring unavailable: {Message}", ex.Message);
            }
        }

        private sealed record LatestInfo(string? Version, string? Url, string? Notes);
    }
}
