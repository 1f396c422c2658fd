/*
 * Shows a splash window and initialises LibVLC. After a 2.5-second delay it checks for an update
 * before opening the main window. If an installer is downloaded and launched, the app shuts down;
 * otherwise the main window opens. When no choice is saved yet, the user is then asked whether to
 * share performance information. A one-minute timer then keeps checking for updates.
 * _lastFailedUpdateVersion is shared by the startup path and the background path, so a version
 * that has already failed is not reported again in the background.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using LibVLCSharp.Shared;

namespace LannoFen;

public partial class App : Application
{
    private readonly DispatcherTimer _updateCheckTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// This flag stops checks from overlapping, because a check plus download can outlast the
    /// one-minute tick.
    /// </summary>
    private bool _isCheckingForUpdates;
    private string _lastFailedUpdateVersion = string.Empty;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // LibVLC's native libraries must be initialised before any player is created, so this runs
        // before either window exists.
        Core.Initialize();

        var splash = new SplashWindow();
        MainWindow = splash;
        splash.Show();

        var splashTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        splashTimer.Tick += async (_, _) =>
        {
            // The timer is stopped on its first tick, so the startup sequence runs only once.
            splashTimer.Stop();
            splash.SetStatus("Checking for updates...");
            AvailableUpdate? update = null;

            try
            {
                update = await AutoUpdate.CheckAsync();
            }
            catch (Exception ex)
            {
                // A failed check only warns the user. update stays null, so startup goes straight
                // to the main window.
                splash.SetStatus("Update check failed");
                MessageBox.Show(splash, "Could not check for updates. The current version will open and retry in the background.\n\n" + ex.Message,
                                "Update check failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            if (update is not null)
            {
                try
                {
                    splash.SetStatus("Downloading update...");
                    var progress = new Progress<double>(value => splash.SetStatus($"Downloading update... {value:P0}"));
                    await AutoUpdate.DownloadAndLaunchInstallerAsync(update, progress);
                    // The installer has been launched, so the app exits here and the return skips
                    // opening the main window.
                    Shutdown();
                    return;
                }
                catch (Exception ex)
                {
                    // Recording the failed version stops the background checker from warning again
                    // about the same version.
                    _lastFailedUpdateVersion = update.Version.ToString();
                    MessageBox.Show(splash, $"Update {update.Version} could not be installed. The current version will open, and the app will try again when possible.\n\n{ex.Message}",
                                    "Update failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            var main = new MainWindow();
            MainWindow = main;
            main.Show();
            splash.Close();

            var settings = AppSettings.Load();
            // A null setting means the user has never answered, so the question is asked, with No
            // as the default button. A failed save is ignored, so the question can come back on
            // the next start.
            if (!settings.PerformanceTelemetryEnabled.HasValue)
            {
                MessageBoxResult answer = MessageBox.Show(main,
                    "Would you like GalveTec Karaoke to send a random installation ID, your PC model, motherboard model (not its serial number), CPU, RAM, graphics card, Windows and app versions, and app rendering FPS to the developer? This helps provide the developer with more information to improve our app. No hardware serial numbers or song/library data are collected. You can change this choice at any time in Settings.",
                    "Share performance information?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                settings.PerformanceTelemetryEnabled = answer == MessageBoxResult.Yes;
                try { settings.Save(); }
                catch (Exception) { }
            }

            UsageReporter.SetEnabled(main, settings.PerformanceTelemetryEnabled.GetValueOrDefault());

            StartBackgroundUpdateChecks(main);
        };
        splashTimer.Start();
    }

    private void StartBackgroundUpdateChecks(Window owner)
    {
        // The handler is attached each time this method is called, and the only call is from the
        // startup tick.
        _updateCheckTimer.Tick += async (_, _) =>
        {
            if (_isCheckingForUpdates)
            {
                return;
            }
            _isCheckingForUpdates = true;
            try
            {
                AvailableUpdate? update;
                // Background check failures are silent, and the next tick simply tries again.
                try { update = await AutoUpdate.CheckAsync(); }
                catch (Exception) { return; }
                if (update is null)
                {
                    return;
                }

                try
                {
                    await AutoUpdate.DownloadAndLaunchInstallerAsync(update);
                    Shutdown();
                }
                catch (Exception ex)
                {
                    string attemptedVersion = update.Version.ToString();
                    // A warning is shown only while the main window is visible and only for a
                    // version not already recorded as failed. A version that keeps failing
                    // therefore produces at most one message.
                    if (owner.IsVisible && _lastFailedUpdateVersion != attemptedVersion)
                    {
                        _lastFailedUpdateVersion = attemptedVersion;
                        MessageBox.Show(owner,
                            $"Update {attemptedVersion} could not be installed. GalveTec Karaoke will retry in the background.\n\n{ex.Message}",
                            "Update will retry", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            finally
            {
                // The flag is cleared in finally so that every exit, including the early returns,
                // lets the next tick check again.
                _isCheckingForUpdates = false;
            }
        };
        _updateCheckTimer.Start();
    }
}
