using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LannoFen;

/// <summary>
/// A newer version offered by the update manifest, and the address of its installer.
/// </summary>
public sealed record AvailableUpdate(Version Version, Uri InstallerUri);

/// <summary>
/// Checks the update manifest at AppSettings.UpdateManifestUrl, a JSON document
/// {"version": "x.y.z", "installer": "address, absolute or relative to the manifest"}, and
/// downloads and starts the installer of a newer version.
/// </summary>
public static class AutoUpdate
{
    private static readonly HttpClient Client = new();

    /// <summary>
    /// The update when the manifest's version is newer than this program's, else null. Throws
    /// when the manifest can't be fetched or read.
    /// </summary>
    public static async Task<AvailableUpdate?> CheckAsync()
    {
        var manifestUri = new Uri(AppSettings.Load().UpdateManifestUrl);
        string json = await Client.GetStringAsync(manifestUri);
        UpdateManifest manifest = JsonSerializer.Deserialize<UpdateManifest>(json)
            ?? throw new InvalidDataException("The update manifest is empty.");
        var version = Version.Parse(manifest.Version);
        Version current = typeof(AutoUpdate).Assembly.GetName().Version ?? new Version(0, 0);
        return version > current ? new AvailableUpdate(version, new Uri(manifestUri, manifest.Installer)) : null;
    }

    /// <summary>
    /// Downloads the installer into the temp folder, reporting fractions 0..1, then starts it.
    /// </summary>
    public static async Task DownloadAndLaunchInstallerAsync(AvailableUpdate update, IProgress<double>? progress = null)
    {
        string installerPath = await DownloadInstallerAsync(update, progress);
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
    }

    internal static async Task<string> DownloadInstallerAsync(AvailableUpdate update, IProgress<double>? progress)
    {
        using HttpResponseMessage response = await Client.GetAsync(update.InstallerUri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        long? total = response.Content.Headers.ContentLength;
        string installerPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(update.InstallerUri.LocalPath));

        await using (Stream source = await response.Content.ReadAsStreamAsync())
        await using (FileStream target = File.Create(installerPath))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                if (total > 0) progress?.Report((double)received / total.Value);
            }
        }

        progress?.Report(1);
        return installerPath;
    }

    private sealed class UpdateManifest
    {
        [JsonPropertyName("version")] public string Version { get; init; } = "";
        [JsonPropertyName("installer")] public string Installer { get; init; } = "";
    }
}
