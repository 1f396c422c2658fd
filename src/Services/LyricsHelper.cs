using System.Globalization;
using System.Text.RegularExpressions;

namespace LannoFen.Services;

/// <summary>
/// Finds, reads and parses the lyrics files (.lrc or .txt) that go with media files, and reads
/// song titles and artists from lyrics tags and file names.
/// </summary>
public static class LyricsHelper
{
    private static readonly Regex Timestamp = new(@"\[(\d+):(\d+(?:[.:]\d+)?)\]", RegexOptions.Compiled);
    private static readonly Regex IdTag = new(@"^\s*\[([A-Za-z]+):(.*)\]\s*$", RegexOptions.Compiled);

    /// <summary>
    /// The lyrics files that may belong to a media file, in priority order: same folder and name,
    /// ".lrc" then ".txt".
    /// </summary>
    public static IEnumerable<string> GetCandidateLyricsFiles(string? mediaPath)
    {
        if (string.IsNullOrWhiteSpace(mediaPath))
            return [];

        return [Path.ChangeExtension(mediaPath, ".lrc"), Path.ChangeExtension(mediaPath, ".txt")];
    }

    /// <summary>
    /// One entry per [mm:ss.xx] timestamp, with the text of its line, sorted by time. ID tags and
    /// lines without a timestamp give none.
    /// </summary>
    public static List<(TimeSpan Time, string Text)> ParseLrcEntries(string path)
    {
        var entries = new List<(TimeSpan Time, string Text)>();
        foreach (string line in File.ReadLines(path))
        {
            MatchCollection stamps = Timestamp.Matches(line);
            string text = Timestamp.Replace(line, string.Empty).Trim();
            foreach (Match stamp in stamps)
            {
                double seconds = double.Parse(stamp.Groups[2].Value.Replace(':', '.'), CultureInfo.InvariantCulture);
                entries.Add((TimeSpan.FromMinutes(int.Parse(stamp.Groups[1].Value, CultureInfo.InvariantCulture)) + TimeSpan.FromSeconds(seconds), text));
            }
        }

        // OrderBy is stable, so entries sharing a time keep their file order.
        return entries.OrderBy(entry => entry.Time).ToList();
    }

    /// <summary>
    /// Plain lyrics text: the lyrics file when it exists (timestamps and tags stripped), else the
    /// stored lyrics, else the media file's first existing candidate lyrics file, else "".
    /// </summary>
    public static string ResolveForSong(string? mediaPath, string? storedLyrics, string lyricsPath)
    {
        if (File.Exists(lyricsPath))
            return ReadPlainLyrics(lyricsPath);
        if (!string.IsNullOrWhiteSpace(storedLyrics))
            return storedLyrics;

        string? candidate = GetCandidateLyricsFiles(mediaPath).FirstOrDefault(File.Exists);
        return candidate is null ? string.Empty : ReadPlainLyrics(candidate);
    }

    private static string ReadPlainLyrics(string path)
    {
        IEnumerable<string> lines = File.ReadLines(path)
            .Where(line => !IdTag.IsMatch(line))
            .Select(line => Timestamp.Replace(line, string.Empty).Trim());
        return string.Join(Environment.NewLine, lines).Trim();
    }

    /// <summary>
    /// Title and artist from the [ti:] and [ar:] tags of the media file's first existing candidate
    /// lyrics file; "" where absent.
    /// </summary>
    public static (string Title, string Artist) ReadSongMetadataForMediaFile(string mediaPath)
    {
        string title = string.Empty, artist = string.Empty;
        string? lyricsPath = GetCandidateLyricsFiles(mediaPath).FirstOrDefault(File.Exists);
        if (lyricsPath is null)
            return (title, artist);

        foreach (string line in File.ReadLines(lyricsPath))
        {
            Match tag = IdTag.Match(line);
            if (!tag.Success) continue;
            string value = tag.Groups[2].Value.Trim();
            if (tag.Groups[1].Value.Equals("ti", StringComparison.OrdinalIgnoreCase) && title.Length == 0) title = value;
            if (tag.Groups[1].Value.Equals("ar", StringComparison.OrdinalIgnoreCase) && artist.Length == 0) artist = value;
        }

        return (title, artist);
    }

    /// <summary>
    /// Title and artist from a file name: "Artist - Title" (split at the first " - "), or
    /// "Title by Artist" (split at the last " by "); any other name is all title.
    /// </summary>
    public static (string Title, string Artist) ReadFileNameMetadata(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        int dash = name.IndexOf(" - ", StringComparison.Ordinal);
        if (dash >= 0)
            return (name[(dash + 3)..].Trim(), name[..dash].Trim());

        int by = name.LastIndexOf(" by ", StringComparison.OrdinalIgnoreCase);
        if (by >= 0)
            return (name[..by].Trim(), name[(by + 4)..].Trim());

        return (name.Trim(), string.Empty);
    }

    /// <summary>
    /// True for a "Title by Artist" file name, the title-then-artist order.
    /// </summary>
    public static bool HasTitleThenArtistFileName(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        return !name.Contains(" - ", StringComparison.Ordinal)
            && name.Contains(" by ", StringComparison.OrdinalIgnoreCase);
    }
}
