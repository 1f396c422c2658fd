/*
 * Serves a temporary copy of the update-server files over local HTTP and saves each manifest
 * address into the settings, which is where CheckAsync reads it. The tests then check version
 * comparison, error cases and the installer download. The expectations hold only while the program
 * assembly's version is at least 1.0.0 and below 1.0.1.
 */
using System.Net;
using System.Net.Sockets;
using LannoFen;
using Xunit;

namespace Karaoke.Tests;

public class AutoUpdateTests : DataFolderTest
{
    /// <summary>
    /// Serves the files of a folder (a copy of stubs/update-server) on 127.0.0.1.
    /// </summary>
    private sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly string _folder;

        public UpdateServer(string folder)
        {
            _folder = folder;
            // Port 0 makes the system pick a free port. The probe is stopped at once so that
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Address);
            _listener.Start();
            // The serve loop runs without being awaited for the server's whole lifetime.
            _ = ServeAsync();
        }

        public string Address { get; }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener, GetContextAsync throws, and that ends the
                // loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The URL path maps to a file in the folder; a missing file gets 404, which makes
                // GetStringAsync throw in the missing.json case.
                string path = Path.Combine(_folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
                if (File.Exists(path))
                {
                    byte[] body = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    private UpdateServer StartServer()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Root, "server")).FullName;
        string stubs = AppContext.BaseDirectory;
        // Walks up from the test output folder until it finds one that contains
        // stubs/update-server.
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "update-server")))
            stubs = Path.GetDirectoryName(stubs)!;
        foreach (string file in Directory.GetFiles(Path.Combine(stubs, "stubs", "update-server")))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        // This manifest offers version 1.0.0, which is not newer than the program, so CheckAsync
        // returns null.
        File.WriteAllText(Path.Combine(folder, "same.json"), """{"version": "1.0.0", "installer": "KaraokeSetup.cmd"}""");
        // This body is not JSON, so deserialization throws.
        File.WriteAllText(Path.Combine(folder, "broken.json"), "<html>not a manifest</html>");
        return new UpdateServer(folder);
    }

    private static void UseManifest(string address)
    {
        var settings = AppSettings.Load();
        settings.UpdateManifestUrl = address;
        settings.Save();
    }

    [Fact]
    public async Task CheckAsync_offers_a_newer_version_with_the_installer_address_resolved()
    {
        using UpdateServer server = StartServer();
        UseManifest(server.Address + "latest.json");

        AvailableUpdate? update = await AutoUpdate.CheckAsync();

        // The relative installer name is resolved against the manifest address. Record equality
        // compares the Version and the Uri values.
        Assert.Equal(new AvailableUpdate(new Version(1, 0, 1), new Uri(server.Address + "KaraokeSetup.cmd")), update);
    }

    [Fact]
    public async Task CheckAsync_gives_null_for_the_same_version_and_throws_for_an_unreadable_manifest()
    {
        using UpdateServer server = StartServer();
        UseManifest(server.Address + "same.json");
        Assert.Null(await AutoUpdate.CheckAsync());

        UseManifest(server.Address + "broken.json");
        // ThrowsAnyAsync also accepts derived exceptions, whatever the exact type the failing
        // fetch or parse throws.
        await Assert.ThrowsAnyAsync<Exception>(AutoUpdate.CheckAsync);
        UseManifest(server.Address + "missing.json");
        await Assert.ThrowsAnyAsync<Exception>(AutoUpdate.CheckAsync);
    }

    [Fact]
    public async Task The_download_writes_the_installer_and_reports_progress_up_to_one()
    {
        using UpdateServer server = StartServer();
        var progress = new ProgressLog<double>();

        string installer = await AutoUpdate.DownloadInstallerAsync(new AvailableUpdate(new Version(1, 0, 1), new Uri(server.Address + "KaraokeSetup.cmd")), progress);

        Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "server", "KaraokeSetup.cmd")), File.ReadAllBytes(installer));
        // The last report is the explicit 1 sent after the copy. Earlier reports stay within 0..1
        // because the server sets Content-Length.
        Assert.Equal(1, progress.Reports[^1]);
        Assert.All(progress.Reports, value => Assert.InRange(value, 0, 1));
    }
}
