/*
 * Sends opt-in usage reports. SetEnabled creates or tears down one TelemetrySession under a lock,
 * and first makes sure a persisted installation GUID exists. The session counts frames on each WPF
 * Rendering callback, turns them into roughly one-second FPS samples, and keeps a running sum,
 * minimum and maximum. Hardware details are read once from WMI on a worker thread and followed by
 * an immediate report. A 30-second dispatcher timer then posts the cumulative payload as JSON, and
 * closing the owner window sends a final report and disposes the session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LannoFen;

/// <summary>
/// Optionally records hardware information and an aggregate of frame rates while the owner window
/// is open and periodically sends it to an HTTPS endpoint.
/// </summary>
internal static class UsageReporter
{
    /// <summary>
    /// Serializes SetEnabled calls, so two concurrent enables cannot create two sessions and a
    /// disable cannot interleave with a create.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Holds at most one live session; it is null while reporting is off.
    /// </summary>
    private static TelemetrySession? _current;

    public static void SetEnabled(Window owner, bool enabled)
    {
        lock (Sync)
        {
            // Disposing stops the timer and detaches the Rendering and Closed handlers, so the
            // session stops sampling and reporting.
            if (!enabled)
            {
                _current?.Dispose();
                _current = null;
                return;
            }

            // Enabling again is a no-op and ignores the new owner. The running session keeps its
            // session id and its accumulated statistics.
            if (_current is not null)
                return;

            var settings = AppSettings.Load();
            // A missing or malformed stored id is replaced and saved. If saving throws, no session
            // starts, so nothing is sent under an id that was not persisted.
            if (!Guid.TryParse(settings.TelemetryInstallationId, out _))
            {
                settings.TelemetryInstallationId = Guid.NewGuid().ToString("D");
                try { settings.Save(); } catch { return; }
            }

            _current = new TelemetrySession(owner, settings.TelemetryInstallationId);
        }
    }

    private sealed class TelemetrySession : IDisposable
    {
        private static readonly Uri Endpoint = new("https://stats.example/updates/usage.php");
        /// <summary>
        /// Shared by all sessions. The 10-second timeout is shorter than the 30-second report
        /// interval.
        /// </summary>
        private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

        private readonly Window _owner;
        private readonly string _installationId;
        /// <summary>
        /// A new id for each session, so every enable after a disable reports as a separate
        /// session.
        /// </summary>
        private readonly string _sessionId = Guid.NewGuid().ToString("D");
        private readonly DispatcherTimer _reportTimer = new() { Interval = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Times the current FPS sampling window. It starts at construction and restarts after each
        /// sample.
        /// </summary>
        private readonly Stopwatch _fpsInterval = Stopwatch.StartNew();
        /// <summary>
        /// Stays at its defaults until Collect finishes, so any report sent before then carries
        /// null hardware fields and only the Windows version.
        /// </summary>
        private HardwareSpecs _specs = new();
        private long _framesInInterval;
        private long _sampleCount;
        private double _fpsTotal;
        private double? _fpsMinimum;
        private double? _fpsMaximum;
        private bool _disposed;
        /// <summary>
        /// ToString(3) keeps major.minor.build, for example 2.4.1 from 2.4.1.0. The literal is used
        /// when there is no entry assembly or version.
        /// </summary>
        private readonly string _appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";

        public TelemetrySession(Window owner, string installationId)
        {
            _owner = owner;
            _installationId = installationId;
            // WPF raises Rendering on the UI thread once per composed frame, which gives the frame
            // count.
            CompositionTarget.Rendering += OnRendering;
            // ReportAsync catches its own exceptions, so the async lambda cannot crash the
            // dispatcher.
            _reportTimer.Tick += async (_, _) => await ReportAsync();
            _reportTimer.Start();
            // Fire-and-forget. InitializeAndReportAsync swallows every exception, so the discarded
            // task never faults.
            _ = InitializeAndReportAsync();
            owner.Closed += OnOwnerClosed;
        }

        private async Task InitializeAndReportAsync()
        {
            try
            {
                // WMI queries can be slow and run on the thread pool. The await resumes on the
                // captured UI context before reporting.
                _specs = await Task.Run(HardwareSpecs.Collect);
                await ReportAsync();
            }
            catch
            {
                // Telemetry must never delay or break karaoke playback.
            }
        }

        private void OnRendering(object? sender, EventArgs e)
        {
            // Keeps a disposed session from changing the counters.
            if (_disposed)
                return;

            // Hidden or minimized windows do not present new frames; record only active display time.
            if (!_owner.IsVisible || _owner.WindowState == WindowState.Minimized)
            {
                // Discards the partial window, so hidden time neither counts as frames nor
                // stretches the next sample's elapsed time.
                _framesInInterval = 0;
                _fpsInterval.Restart();
                return;
            }

            _framesInInterval++;
            // A sample forms only after at least one second. For example, 61 frames over 1.016 s
            // gives 60.04 FPS.
            if (_fpsInterval.Elapsed < TimeSpan.FromSeconds(1))
                return;

            var seconds = _fpsInterval.Elapsed.TotalSeconds;
            var framesPerSecond = _framesInInterval / seconds;
            // The reported average is the mean of the per-window samples, not total frames divided
            // by total time.
            _sampleCount++;
            _fpsTotal += framesPerSecond;
            _fpsMinimum = _fpsMinimum is null ? framesPerSecond : Math.Min(_fpsMinimum.Value, framesPerSecond);
            _fpsMaximum = _fpsMaximum is null ? framesPerSecond : Math.Max(_fpsMaximum.Value, framesPerSecond);
            _framesInInterval = 0;
            _fpsInterval.Restart();
        }

        /// <summary>
        /// The statistics are never reset, so each post carries everything accumulated since the
        /// session started, not just the last interval.
        /// </summary>
        private async Task ReportAsync()
        {
            if (_disposed)
                return;

            try
            {
                // Rounds to two decimals. Samples of 60, 58 and 30 give average 49.33, minimum 30,
                // maximum 60 and 3 samples. With no samples, the three values serialize as null.
                var payload = new TelemetryPayload
                {
                    InstallationId = _installationId,
                    SessionId = _sessionId,
                    AppVersion = _appVersion,
                    Specs = _specs,
                    Fps = new FpsStats
                    {
                        Average = _sampleCount == 0 ? null : Math.Round(_fpsTotal / _sampleCount, 2),
                        Minimum = _fpsMinimum is null ? null : Math.Round(_fpsMinimum.Value, 2),
                        Maximum = _fpsMaximum is null ? null : Math.Round(_fpsMaximum.Value, 2),
                        Samples = _sampleCount
                    }
                };
                var body = JsonSerializer.SerializeToUtf8Bytes(payload);
                using var content = new ByteArrayContent(body);
                content.Headers.ContentType = new("application/json");
                using var response = await Client.PostAsync(Endpoint, content);
                // A non-success status throws here and is swallowed like a network error.
                response.EnsureSuccessStatusCode();
            }
            catch
            {
                // The next interval will retry; never block karaoke playback on the network.
            }
        }

        /// <summary>
        /// Timer and sampling stop before the final send, so no tick or frame runs during it.
        /// Dispose follows the await, so _disposed is still false when ReportAsync checks it.
        /// </summary>
        private async void OnOwnerClosed(object? sender, EventArgs e)
        {
            _reportTimer.Stop();
            CompositionTarget.Rendering -= OnRendering;
            await ReportAsync();
            Dispose();
        }

        /// <summary>
        /// Safe to call repeatedly because of the _disposed flag. The static HttpClient is left
        /// open for other sessions.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _reportTimer.Stop();
            CompositionTarget.Rendering -= OnRendering;
            _owner.Closed -= OnOwnerClosed;
        }
    }

    /// <summary>
    /// Snake-case JSON names define the wire format the endpoint receives.
    /// </summary>
    private sealed class TelemetryPayload
    {
        [JsonPropertyName("installation_id")] public string InstallationId { get; init; } = "";
        [JsonPropertyName("session_id")] public string SessionId { get; init; } = "";
        [JsonPropertyName("app_version")] public string AppVersion { get; init; } = "";
        [JsonPropertyName("specs")] public HardwareSpecs Specs { get; init; } = new();
        [JsonPropertyName("fps")] public FpsStats Fps { get; init; } = new();
    }

    private sealed class FpsStats
    {
        [JsonPropertyName("average")] public double? Average { get; init; }
        [JsonPropertyName("minimum")] public double? Minimum { get; init; }
        [JsonPropertyName("maximum")] public double? Maximum { get; init; }
        [JsonPropertyName("samples")] public long Samples { get; init; }
    }

    private sealed class HardwareSpecs
    {
        [JsonPropertyName("computer_manufacturer")] public string? ComputerManufacturer { get; init; }
        [JsonPropertyName("computer_model")] public string? ComputerModel { get; init; }
        [JsonPropertyName("motherboard_manufacturer")] public string? MotherboardManufacturer { get; init; }
        [JsonPropertyName("motherboard_model")] public string? MotherboardModel { get; init; }
        [JsonPropertyName("cpu_model")] public string? CpuModel { get; init; }
        [JsonPropertyName("cpu_cores")] public int? CpuCores { get; init; }
        [JsonPropertyName("cpu_threads")] public int? CpuThreads { get; init; }
        [JsonPropertyName("ram_mb")] public ulong? RamMb { get; init; }
        [JsonPropertyName("ram_speed_mhz")] public int? RamSpeedMhz { get; init; }
        [JsonPropertyName("windows_version")]
        public string WindowsVersion { get; init; } = Environment.OSVersion.VersionString;
        [JsonPropertyName("graphics_cards")] public string? GraphicsCards { get; init; }

        /// <summary>
        /// Each query is independent, and a failed one only leaves its fields null. A callback
        /// returns true to stop after the first object, or false to visit every instance.
        /// </summary>
        public static HardwareSpecs Collect()
        {
            string? computerManufacturer = null, computerModel = null;
            ulong? ramBytes = null;
            ReadWmi("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem", item =>
            {
                computerManufacturer = ReadString(item, "Manufacturer");
                computerModel = ReadString(item, "Model");
                ramBytes = ReadUInt64(item, "TotalPhysicalMemory");
                return true;
            });

            string? boardManufacturer = null, boardModel = null;
            ReadWmi("SELECT Manufacturer, Product FROM Win32_BaseBoard", item =>
            {
                boardManufacturer = ReadString(item, "Manufacturer");
                boardModel = ReadString(item, "Product");
                return true;
            });

            string? cpuModel = null;
            // Cores and threads are summed over every processor instance, for example two 8-core
            // sockets give 16. A total of zero becomes null.
            var cores = 0;
            var threads = 0;
            ReadWmi("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor", item =>
            {
                cpuModel ??= ReadString(item, "Name");
                cores += ReadInt(item, "NumberOfCores") ?? 0;
                threads += ReadInt(item, "NumberOfLogicalProcessors") ?? 0;
                return false;
            });

            int? ramSpeed = null;
            var speeds = new List<int>();
            ReadWmi("SELECT ConfiguredClockSpeed FROM Win32_PhysicalMemory", item =>
            {
                var speed = ReadInt(item, "ConfiguredClockSpeed");
                // The pattern rejects both null and zero, which also covers a null property that
                // ReadInt turns into 0.
                if (speed is > 0)
                    speeds.Add(speed.Value);
                return false;
            });
            if (speeds.Count > 0)
                ramSpeed = (int)Math.Round(speeds.Average());

            var graphics = new List<string>();
            ReadWmi("SELECT Name FROM Win32_VideoController", item =>
            {
                var name = ReadString(item, "Name");
                // Removes duplicate names case-insensitively, since identical adapters report the
                // same name. Names are later joined with "; ".
                if (!string.IsNullOrWhiteSpace(name) && !graphics.Contains(name, StringComparer.OrdinalIgnoreCase))
                    graphics.Add(name);
                return false;
            });

            return new()
            {
                ComputerManufacturer = computerManufacturer,
                ComputerModel = computerModel,
                MotherboardManufacturer = boardManufacturer,
                MotherboardModel = boardModel,
                CpuModel = cpuModel,
                CpuCores = cores > 0 ? cores : null,
                CpuThreads = threads > 0 ? threads : null,
                RamMb = ramBytes is null ? null : ramBytes.Value / 1024 / 1024,
                RamSpeedMhz = ramSpeed,
                GraphicsCards = graphics.Count == 0 ? null : string.Join("; ", graphics)
            };
        }

        /// <summary>
        /// Disposes each ManagementObject as it goes. Any exception from the query or the callback
        /// ends the loop silently and keeps values captured so far.
        /// </summary>
        private static void ReadWmi(string query, Func<ManagementObject, bool> read)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(query);
                using var collection = searcher.Get();
                foreach (ManagementObject item in collection)
                    using (item)
                        if (read(item))
                            break;
            }
            catch
            {
                // Hardware details are best-effort; the report still contains performance data.
            }
        }

        private static string? ReadString(ManagementObject item, string property)
        {
            // Blank or whitespace-only values count as absent.
            var value = item[property]?.ToString()?.Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        private static int? ReadInt(ManagementObject item, string property)
        {
            // Convert.ToInt32 returns 0 for a null property value, so only a missing property or
            // an unconvertible value yields null.
            try { return Convert.ToInt32(item[property]); } catch { return null; }
        }

        private static ulong? ReadUInt64(ManagementObject item, string property)
        {
            // As with ReadInt, a null value becomes 0 rather than null, which would report RamMb
            // as 0.
            try { return Convert.ToUInt64(item[property]); } catch { return null; }
        }
    }
}
