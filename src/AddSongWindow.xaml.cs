/*
 * Adds karaoke songs to the library, either one file at a time or by importing a whole folder.
 * Picking a MIDI-family file fills the lyrics path, then fills title and artist from, in priority
 * order, the file name, the LyricsHelper text metadata and the embedded MIDI data. Saving writes
 * one Song, using the code that was pre-filled when the window opened. Folder import scans the
 * folder on a worker thread and applies the same title and artist priority to each file. It
 * reports progress to the UI thread and then passes the whole list to the database folder sync.
 * Both a successful save and an import that found files close the window by setting DialogResult
 * to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using LannoFen.Models;
using LannoFen.Services;
using Forms = System.Windows.Forms;

namespace LannoFen;

public partial class AddSongWindow : Window
{
    /// <summary>
    /// This case-insensitive set decides which files folder import accepts, so a name like SONG.MP3
    /// matches. The single-file browse filter is a separate string, so changing the accepted types
    /// means editing both places.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase) { ".kar", ".mid", ".midi", ".mp3", ".wav", ".ogg", ".aac", ".m4a", ".mp4", ".mkv", ".avi", ".wmv", ".mov", ".flv", ".webm", ".mpeg", ".mpg", ".3gp", ".m4v" };

    public AddSongWindow()
    {
        InitializeComponent();
        // The next code is read once, when the window opens. Save_Click stores whatever CodeBox
        // holds at that point, trimmed.
        CodeBox.Text = new KaraokeDatabase().GetNextSongCode();
    }

    /// <summary>
    /// Returns true for the audio and video extensions in SupportedExtensions and false for the
    /// three MIDI-family ones. Path.GetExtension includes the leading dot, so the comparisons use
    /// dotted forms.
    /// </summary>
    private static bool IsDirectlyPlayableMedia(string filePath)
    {
        string extension = Path.GetExtension(filePath);
        return extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".wav", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".ogg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".aac", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".m4a", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".avi", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".wmv", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".mov", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".flv", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".webm", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".mpeg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".mpg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".3gp", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".m4v", StringComparison.OrdinalIgnoreCase);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new OpenFileDialog
        {
            Filter = "Supported Files|*.kar;*.mid;*.midi;*.mp3;*.wav;*.ogg;*.aac;*.m4a;*.mp4;*.mkv;*.avi;*.wmv;*.mov;*.flv;*.webm;*.mpeg;*.mpg;*.3gp|Video Files|*.mp4;*.mkv;*.avi;*.wmv;*.mov;*.flv;*.webm;*.mpeg;*.mpg;*.3gp|Audio Files|*.kar;*.mid;*.midi;*.mp3;*.wav;*.ogg;*.aac;*.m4a|All Files|*.*"
        };

        // ShowDialog returns a nullable bool. Cancelling or closing the dialog gives false or
        // null, and both leave every box unchanged.
        if (openFileDialog.ShowDialog() != true)
        {
            return;
        }

        FileBox.Text = openFileDialog.FileName;
        // Only .kar, .mid and .midi files get lyrics and metadata auto-fill. For audio or video
        // files only FileBox is set, and title, artist and lyrics keep what the user entered.
        if (Path.GetExtension(openFileDialog.FileName).Equals(".kar", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(openFileDialog.FileName).Equals(".mid", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(openFileDialog.FileName).Equals(".midi", StringComparison.OrdinalIgnoreCase))
        {
            // This takes the first candidate lyrics path that exists on disk. When none exists,
            // LyricsFileBox keeps its previous value instead of being cleared.
            string? lyricsPath = LyricsHelper.GetCandidateLyricsFiles(openFileDialog.FileName).FirstOrDefault(File.Exists);
            if (!string.IsNullOrWhiteSpace(lyricsPath))
            {
                LyricsFileBox.Text = lyricsPath;
            }

            (string titleFromText, string artistFromText) = LyricsHelper.ReadSongMetadataForMediaFile(openFileDialog.FileName);
            MidiSongMetadata midiMetadata = MidiKaraokePlayer.ReadEmbeddedMetadata(openFileDialog.FileName);
            (string titleFromFileName, string artistFromFileName) = LyricsHelper.ReadFileNameMetadata(openFileDialog.FileName);
            bool titleThenArtistFileName = LyricsHelper.HasTitleThenArtistFileName(openFileDialog.FileName);
            // For a .kar file, the file-name title wins over every other source, but only when it
            // contains at least one letter. A name whose title part is only digits falls through
            // to the normal chain.
            bool preferFileNameOrder = Path.GetExtension(openFileDialog.FileName).Equals(".kar", StringComparison.OrdinalIgnoreCase)
                && titleFromFileName.Any(char.IsLetter);

            // Title priority runs as follows: the file name for a lettered KAR name, then the text
            // metadata, then the file name when it is in title-then-artist form, then the embedded
            // MIDI title, and finally the file name. Example: a .mid file with empty text
            // metadata, not in title-then-artist form, that has a MIDI title gets that MIDI title.
            string title = preferFileNameOrder
                ? titleFromFileName
                : !string.IsNullOrWhiteSpace(titleFromText)
                    ? titleFromText
                    : titleThenArtistFileName
                        ? titleFromFileName
                        : !string.IsNullOrWhiteSpace(midiMetadata.Title) ? midiMetadata.Title : titleFromFileName;
            // This is the same chain as the title, with one difference. In the KAR step the
            // file-name artist wins only when it is non-blank; otherwise the artist falls through
            // to the text metadata and then the MIDI metadata.
            string artist = preferFileNameOrder && !string.IsNullOrWhiteSpace(artistFromFileName)
                ? artistFromFileName
                : !string.IsNullOrWhiteSpace(artistFromText)
                    ? artistFromText
                    : titleThenArtistFileName
                        ? artistFromFileName
                        : !string.IsNullOrWhiteSpace(midiMetadata.Artist) ? midiMetadata.Artist : artistFromFileName;

            // A blank result leaves the existing box text in place, so a title or artist the user
            // already typed is not wiped.
            if (!string.IsNullOrWhiteSpace(title)) TitleBox.Text = title;
            if (!string.IsNullOrWhiteSpace(artist)) ArtistBox.Text = artist;
        }
    }

    private void BrowseLyrics_Click(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new OpenFileDialog
        {
            Filter = "Lyrics Files|*.lrc;*.txt|All Files|*.*"
        };

        if (openFileDialog.ShowDialog() == true)
        {
            LyricsFileBox.Text = openFileDialog.FileName;
        }
    }

    /// <summary>
    /// Exceptions from the background scan and the database sync come back through the await. The
    /// catch below shows them in a message box.
    /// </summary>
    private async void ImportFolder_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "Select folder with songs and videos",
            UseDescriptionForTitle = true
        };

        if (dialog.ShowDialog() != Forms.DialogResult.OK)
        {
            return;
        }

        // The import button stays disabled for the whole import so that a second import cannot
        // start. The finally block re-enables it and hides the progress UI on every exit,
        // including the early return for an empty folder.
        ImportFolderButton.IsEnabled = false;
        ImportProgressBar.Visibility = Visibility.Visible;
        ImportProgressBar.IsIndeterminate = true;
        ImportStatusText.Text = "Searching for songs...";
        // This Progress instance is created on the UI thread, so its callback runs there even
        // though Report is called from inside Task.Run. Maximum is clamped to at least 1 so that a
        // zero total still gives the bar a valid range.
        IProgress<(string Status, int Completed, int Total, bool Indeterminate)> progress = new Progress<(string Status, int Completed, int Total, bool Indeterminate)>(update =>
        {
            ImportStatusText.Text = update.Status;
            ImportProgressBar.IsIndeterminate = update.Indeterminate;
            if (!update.Indeterminate)
            {
                ImportProgressBar.Maximum = Math.Max(1, update.Total);
                ImportProgressBar.Value = update.Completed;
            }
        });

        try
        {
            string folderPath = dialog.SelectedPath;
            (int totalFiles, (int added, int removed)) = await Task.Run(() =>
            {
                // IgnoreInaccessible makes the scan skip folders it cannot read instead of
                // throwing. The ordinal case-insensitive sort then fixes the order in which files
                // are read and reported.
                var enumeration = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, ReturnSpecialDirectories = false };
                List<string> supportedFiles = Directory.EnumerateFiles(folderPath, "*", enumeration)
                    .Where(file => SupportedExtensions.Contains(Path.GetExtension(file)))
                    .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var imported = new List<Song>(supportedFiles.Count);
                for (int index = 0; index < supportedFiles.Count; index++)
                {
                    string filePath = supportedFiles[index];
                    string fileName = Path.GetFileNameWithoutExtension(filePath);
                    // When no lyrics file exists, the path becomes an empty string rather than
                    // null.
                    string lyricsPath = LyricsHelper.GetCandidateLyricsFiles(filePath).FirstOrDefault(File.Exists) ?? string.Empty;
                    (string textTitle, string textArtist) = LyricsHelper.ReadSongMetadataForMediaFile(filePath);
                    // Embedded metadata is read only for MIDI-family files. Every other file gets
                    // an empty title and artist, so the MIDI step of the chain never wins for
                    // them.
                    MidiSongMetadata midiMetadata = IsMidiOrKarFile(filePath)
                        ? MidiKaraokePlayer.ReadEmbeddedMetadata(filePath)
                        : new MidiSongMetadata(string.Empty, string.Empty);
                    (string fileNameTitle, string fileNameArtist) = LyricsHelper.ReadFileNameMetadata(filePath);
                    bool titleThenArtistFileName = LyricsHelper.HasTitleThenArtistFileName(filePath);
                    bool preferFileNameOrder = Path.GetExtension(filePath).Equals(".kar", StringComparison.OrdinalIgnoreCase)
                        && fileNameTitle.Any(char.IsLetter);

                    // Title and artist use the same priority chain as Browse_Click, so a file gets
                    // the same title whether it is added alone or through folder import.
                    string title = preferFileNameOrder
                        ? fileNameTitle
                        : !string.IsNullOrWhiteSpace(textTitle)
                            ? textTitle
                            : titleThenArtistFileName
                                ? fileNameTitle
                                : !string.IsNullOrWhiteSpace(midiMetadata.Title)
                                    ? midiMetadata.Title
                                    : fileNameTitle;
                    string artist = preferFileNameOrder && !string.IsNullOrWhiteSpace(fileNameArtist)
                        ? fileNameArtist
                        : !string.IsNullOrWhiteSpace(textArtist)
                            ? textArtist
                            : titleThenArtistFileName
                                ? fileNameArtist
                                : !string.IsNullOrWhiteSpace(midiMetadata.Artist)
                                    ? midiMetadata.Artist
                                    : fileNameArtist;
                    string resolvedLyrics = LyricsHelper.ResolveForSong(filePath, null, lyricsPath);
                    // Each imported song is given an empty code. A blank title falls back to the
                    // file name without its extension, and a blank artist falls back to
                    // "Imported". TitleArtistOrderFromFileName is set only when the name is in
                    // title-then-artist form and the text metadata supplied neither title nor
                    // artist.
                    imported.Add(new Song
                    {
                        Code = string.Empty,
                        Title = string.IsNullOrWhiteSpace(title) ? fileName : title,
                        Artist = string.IsNullOrWhiteSpace(artist) ? "Imported" : artist,
                        TitleFromTextMetadata = !string.IsNullOrWhiteSpace(textTitle),
                        ArtistFromTextMetadata = !string.IsNullOrWhiteSpace(textArtist),
                        TitleArtistOrderFromFileName = titleThenArtistFileName && string.IsNullOrWhiteSpace(textTitle) && string.IsNullOrWhiteSpace(textArtist),
                        Category = "OPM",
                        FilePath = filePath,
                        LyricsFilePath = lyricsPath,
                        Lyrics = resolvedLyrics
                    });
                    // Progress is reported every 25 files and on the last file, which limits
                    // UI-thread callbacks. For 60 files, reports go out at 25, 50 and 60.
                    if ((index + 1) % 25 == 0 || index + 1 == supportedFiles.Count)
                    {
                        progress.Report(($"Reading songs: {index + 1} / {supportedFiles.Count}", index + 1, supportedFiles.Count, false));
                    }
                }

                // This switches the bar back to indeterminate because SyncFolder reports no counts
                // while it runs.
                progress.Report(("Updating the song library...", 0, 0, true));
                (int addedSongs, int removedSongs) = new KaraokeDatabase().SyncFolder(folderPath, imported);
                // The file count is returned alongside the sync result, so the UI thread can tell
                // an empty folder apart. SyncFolder has already run with the empty list by the
                // time that check happens.
                return (supportedFiles.Count, (addedSongs, removedSongs));
            });

            // An empty folder leaves DialogResult unset, so the window stays open after the
            // message.
            if (totalFiles == 0)
            {
                MessageBox.Show("No supported songs were found in the folder.");
                return;
            }

            // Only the added count is shown; the removed count is returned but not displayed.
            MessageBox.Show($"Folder added: {added} new songs from {totalFiles} files.");
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not add the song folder: " + ex.Message, "Add folder error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            ImportFolderButton.IsEnabled = true;
            ImportProgressBar.Visibility = Visibility.Collapsed;
            ImportProgressBar.IsIndeterminate = false;
            ImportProgressBar.Value = 0;
            ImportStatusText.Text = string.Empty;
        }
    }

    private static bool IsMidiOrKarFile(string filePath)
    {
        string extension = Path.GetExtension(filePath);
        return extension.Equals(".kar", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".mid", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".midi", StringComparison.OrdinalIgnoreCase);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Title and artist must be non-blank. All other fields go to the database exactly as
        // entered.
        if (string.IsNullOrWhiteSpace(TitleBox.Text) || string.IsNullOrWhiteSpace(ArtistBox.Text))
        {
            MessageBox.Show("Title and Artist are required.");
            return;
        }

        // A whitespace-only lyrics path is stored as an empty string.
        string lyricsPath = string.IsNullOrWhiteSpace(LyricsFileBox.Text) ? string.Empty : LyricsFileBox.Text;
        string resolvedLyrics = LyricsHelper.ResolveForSong(FileBox.Text, null, lyricsPath);
        // Category is fixed to "OPM" here, as it is in folder import. Blank resolved lyrics are
        // normalised to an empty string.
        new KaraokeDatabase().Add(new Song
        {
            Code = CodeBox.Text.Trim(),
            Title = TitleBox.Text,
            Artist = ArtistBox.Text,
            Category = "OPM",
            FilePath = FileBox.Text,
            LyricsFilePath = lyricsPath,
            Lyrics = string.IsNullOrWhiteSpace(resolvedLyrics) ? string.Empty : resolvedLyrics
        });
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
