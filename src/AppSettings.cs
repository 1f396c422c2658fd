using System.Text.Json;

namespace LannoFen;

/// <summary>
/// The user's settings, kept as one JSON file beside the song library.
/// </summary>
public class AppSettings
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LannoFen",
        "settings.json");

    public string BackgroundMediaPath { get; set; } = "";
    public string BackgroundVideoFolderPath { get; set; } = "";
    /// <summary>"Image", "Video" or "None".</summary>
    public string BackgroundMediaType { get; set; } = "None";
    public string SoundFontPath { get; set; } = "";
    /// <summary>"Top", "Center" or "Bottom".</summary>
    public string LyricPosition { get; set; } = "Bottom";
    public double LyricFontSize { get; set; } = 32;
    public double LyricPanelHeight { get; set; } = 180;
    /// <summary>Percent.</summary>
    public double LyricPanelOpacity { get; set; } = 80;
    public string LyricTextColor { get; set; } = "White";
    public string LyricHighlightColor { get; set; } = "Blue";
    public string LyricPanelColor { get; set; } = "Black";
    public bool ShowNowPlaying { get; set; } = true;
    /// <summary>Null while the user has not answered the question.</summary>
    public bool? PerformanceTelemetryEnabled { get; set; }
    public string TelemetryInstallationId { get; set; } = "";
    public string PickerTitle { get; set; } = "LANNOFEN";
    /// <summary>Percent.</summary>
    public double PickerOpacity { get; set; } = 90;
    public double PickerFontSize { get; set; } = 20;
    public string PickerBackgroundColor { get; set; } = "Navy";
    public string PickerAccentColor { get; set; } = "Gold";
    public string PickerTextColor { get; set; } = "White";
    public string UpdateManifestUrl { get; set; } = "https://stats.example/updates/latest.json";

    /// <summary>
    /// The stored settings, or the defaults when the file is missing or unreadable.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception)
        {
            return new AppSettings();
        }
    }

    /// <summary>
    /// Writes the settings; a failure throws to the caller.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// "Video" or "Image" by the file's extension, else the fallback.
    /// </summary>
    public static string GetMediaType(string path, string fallback)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".mp4" or ".mpg" or ".mkv" or ".avi" or ".wmv" or ".mov" or ".flv" or ".3gp" or ".m4v" or ".webm" or ".mpeg" => "Video",
            ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif" or ".webp" or ".tif" or ".tiff" => "Image",
            _ => fallback
        };
    }
}
