/*
 * Checks three things against a fresh temporary data folder: settings survive a save and reload; a
 * missing or corrupt settings file yields the defaults; and GetMediaType classifies files by
 * extension.
 */
using LannoFen;
using Xunit;

namespace Karaoke.Tests;

public class AppSettingsTests : DataFolderTest
{
    /// <summary>
    /// This is the path where AppSettings writes once the data folder points at Root.
    /// </summary>
    private string SettingsFile => Path.Combine(Root, "LannoFen", "settings.json");

    [Fact]
    public void Save_then_Load_returns_what_was_saved()
    {
        var settings = AppSettings.Load();
        settings.PickerTitle = "Party";
        settings.LyricFontSize = 48;
        settings.PerformanceTelemetryEnabled = false;
        settings.Save();

        AppSettings loaded = AppSettings.Load();

        Assert.Equal(("Party", 48d, (bool?)false), (loaded.PickerTitle, loaded.LyricFontSize, loaded.PerformanceTelemetryEnabled));
    }

    [Fact]
    public void A_missing_or_corrupt_file_gives_the_defaults()
    {
        AppSettings missing = AppSettings.Load();
        // The first Load above runs before any file exists. The unreadable JSON written here makes
        // deserialization throw, which Load catches.
        WriteFile(SettingsFile, "{ not json");
        AppSettings corrupt = AppSettings.Load();

        foreach (AppSettings settings in new[] { missing, corrupt })
        {
            Assert.Null(settings.PerformanceTelemetryEnabled);
            Assert.Equal(("None", "Bottom", "LANNOFEN", 32d), (settings.BackgroundMediaType, settings.LyricPosition, settings.PickerTitle, settings.LyricFontSize));
        }
    }

    [Fact]
    public void GetMediaType_tells_video_and_image_by_extension_else_the_fallback()
    {
        // The extension is lower-cased before matching, so ".MP4" counts as video.
        Assert.Equal("Video", AppSettings.GetMediaType("loop.MP4", "Image"));
        Assert.Equal("Image", AppSettings.GetMediaType("stage.jpeg", "Video"));
        Assert.Equal("None", AppSettings.GetMediaType("notes.txt", "None"));
    }
}
