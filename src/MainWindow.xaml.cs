/*
 * Connects the song picker, the reserved-song queue and the transport bar to KaraokeScreen and
 * KaraokeDatabase. A chosen song plays at once when `_isPlaying` is false; otherwise it joins the
 * end of `_reservedSongs`. The screen's PlaybackEnded event pulls the next song from the head of
 * that queue. `_isPlaying` and `_isPaused` are shared by every transport handler: Stop clears
 * `_isPlaying`, so a song reserved afterwards starts immediately. The picker style is re-read from
 * the settings file each time it is applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LannoFen.Models;
using LannoFen.Services;

namespace LannoFen;

/// <summary>
/// Hosts the karaoke screen with the song picker, the reserved-song queue and the transport bar.
/// </summary>
public partial class MainWindow : Window
{
    private readonly KaraokeDatabase _database = new();
    /// <summary>
    /// First-in, first-out queue: index 0 plays next, and each song's Position is renumbered from 1
    /// whenever the list changes.
    /// </summary>
    private readonly List<Song> _reservedSongs = [];
    /// <summary>
    /// Decides whether Reserve plays a song or queues it. Play sets it; it is cleared when
    /// PlaybackEnded finds the queue empty, or by Stop.
    /// </summary>
    private bool _isPlaying;
    private bool _isPaused;

    public MainWindow()
    {
        InitializeComponent();
        // Choosing a reserved song on the screen lets it jump the queue: it is removed, the rest
        // are renumbered, and it replaces whatever is playing.
        KaraokeScreen.ReservedSongSelected += song =>
        {
            _reservedSongs.Remove(song);
            ShowReservedSongs();
            Play(song);
        };
        // List.Remove drops only the first matching entry and does nothing when the song is
        // absent.
        KaraokeScreen.ReservedSongRemoveRequested += song =>
        {
            _reservedSongs.Remove(song);
            ShowReservedSongs();
        };
        KaraokeScreen.PlaybackEnded += _ => PlayNextReservedSong();
        // Divides the slider value by 100, so 75 gives a volume of 0.75.
        VolumeSlider.ValueChanged += (_, e) => KaraokeScreen.SetPlaybackVolume(e.NewValue / 100);
        Closed += (_, _) => KaraokeScreen.Cleanup();

        KaraokeScreen.SetPickerVisible(true);
        ApplyPickerStyle();
        RefreshSongs();
        RefreshFolders();
        SearchBox.Focus();
    }

    /// <summary>
    /// Hides or shows the song picker and the transport bar.
    /// </summary>
    public void ToggleMainUi()
    {
        // The new state is the opposite of the picker's current visibility, and the transport bar
        // always follows the picker.
        bool visible = PickerPanel.Visibility != Visibility.Visible;
        PickerPanel.Visibility = TransportBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        KaraokeScreen.SetPickerVisible(visible);
        // The screen's Z key only works while it has the focus.
        if (visible) SearchBox.Focus();
        else KaraokeScreen.Focus();
    }

    private void TogglePicker_Click(object sender, RoutedEventArgs e) => ToggleMainUi();

    private void ApplyPickerStyle()
    {
        // Load reads the file on every call, so colours saved by the settings window show up when
        // this runs again through onAppearanceChanged.
        var settings = AppSettings.Load();
        PickerTitleText.Text = settings.PickerTitle;
        PickerTitleText.Foreground = new SolidColorBrush(ColorFromName(settings.PickerAccentColor, Colors.Gold));
        Color background = ColorFromName(settings.PickerBackgroundColor, Colors.Navy);
        // Converts the opacity percent to an alpha byte: 90 × 2.55 = 229.5, which rounds to 230;
        // 100 gives 255; values outside 0..100 are clamped first.
        background.A = (byte)Math.Round(Math.Clamp(settings.PickerOpacity, 0, 100) * 2.55);
        PickerPanel.Background = new SolidColorBrush(background);
        var text = new SolidColorBrush(ColorFromName(settings.PickerTextColor, Colors.White));
        SongList.Foreground = FolderList.Foreground = FoldersHeading.Foreground = PickerMessage.Foreground = text;
        SongList.FontSize = settings.PickerFontSize;
    }

    private static Color ColorFromName(string name, Color fallback)
    {
        // ConvertFromString throws on a name it does not know, such as "Blu", and any exception
        // falls back to the given colour.
        try { return (Color)ColorConverter.ConvertFromString(name); }
        catch (Exception) { return fallback; }
    }

    /// <summary>
    /// Category "ALL" together with an empty search text lists every song.
    /// </summary>
    private void RefreshSongs() => SongList.ItemsSource = _database.Search(SearchBox.Text.Trim(), "ALL");

    /// <summary>
    /// Each folder becomes a path → song-count pair; RemoveFolder_Click reads the paths back from
    /// the pair Keys.
    /// </summary>
    private void RefreshFolders() =>
        FolderList.ItemsSource = _database.GetImportedFolderSummaries()
            .Select(folder => new KeyValuePair<string, int>(folder.Folder, folder.Count))
            .ToList();

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => RefreshSongs();

    private void CodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter acts. A code that matches nothing leaves the text in place for correcting; a
        // match clears both the box and the message.
        if (e.Key != Key.Enter) return;
        string code = CodeBox.Text.Trim();
        Song? song = _database.FindByCode(code);
        PickerMessage.Text = song is null ? $"No song has the code {code}." : string.Empty;
        if (song is not null)
        {
            Reserve(song);
            CodeBox.Clear();
        }
        e.Handled = true;
    }

    private void SongList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with no song selected does nothing.
        if (SongList.SelectedItem is Song song) Reserve(song);
    }

    private void SongList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || SongList.SelectedItem is not Song song) return;
        Reserve(song);
        e.Handled = true;
    }

    /// <summary>
    /// Plays the song at once when nothing is playing, else adds it to the reserved queue.
    /// </summary>
    private void Reserve(Song song)
    {
        if (!_isPlaying)
        {
            Play(song);
            return;
        }
        _reservedSongs.Add(song);
        ShowReservedSongs();
    }

    private void Play(Song song)
    {
        // A new song always starts unpaused, so the pause flag and the button label are reset
        // here.
        _isPlaying = true;
        _isPaused = false;
        PauseButton.Content = "Pause";
        KaraokeScreen.ShowSong(song);
    }

    private void PlayNextReservedSong()
    {
        if (_reservedSongs.Count == 0)
        {
            // With nothing left to play, the window becomes idle, so the next Reserve plays at
            // once instead of queueing.
            _isPlaying = false;
            return;
        }
        Song next = _reservedSongs[0];
        _reservedSongs.RemoveAt(0);
        ShowReservedSongs();
        Play(next);
    }

    private void ShowReservedSongs()
    {
        // For example, after the head of [A, B, C] is taken, B gets Position 1 and C gets Position
        // 2.
        for (int i = 0; i < _reservedSongs.Count; i++)
            _reservedSongs[i].Position = i + 1;
        KaraokeScreen.SetReservedSongs(_reservedSongs);
    }

    private void RemoveSong_Click(object sender, RoutedEventArgs e)
    {
        // Removes by file path, so every selected song is matched through its FilePath. The
        // database renumbers the remaining codes, which is why both lists are reloaded afterwards.
        _database.RemoveSongsByFilePaths(SongList.SelectedItems.Cast<Song>().Select(song => song.FilePath).ToList());
        RefreshSongs();
        RefreshFolders();
    }

    private void AddSongs_Click(object sender, RoutedEventArgs e)
    {
        // The lists are reloaded only when the dialog returns true.
        if (new AddSongWindow { Owner = this }.ShowDialog() != true) return;
        RefreshSongs();
        RefreshFolders();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // keepPaused is evaluated when the sound font changes, so it carries the pause state at
        // that moment.
        new SettingsWindow(
            onAppearanceChanged: () =>
            {
                KaraokeScreen.RefreshAppearance();
                ApplyPickerStyle();
            },
            onBackgroundChanged: KaraokeScreen.RefreshBackground,
            onSoundFontChanged: () => KaraokeScreen.RefreshSoundFont(keepPaused: _isPaused),
            onPerformanceTelemetryChanged: enabled => UsageReporter.SetEnabled(this, enabled))
        {
            Owner = this
        }.ShowDialog();
    }

    private async void RemoveFolder_Click(object sender, RoutedEventArgs e)
    {
        // Nothing selected means nothing to remove.
        List<string> folders = FolderList.SelectedItems.Cast<KeyValuePair<string, int>>().Select(folder => folder.Key).ToList();
        if (folders.Count == 0) return;

        // The button stays disabled while the background removal runs, so removals cannot overlap.
        // The finally block re-enables it and reloads the lists even after a failure.
        RemoveFolderButton.IsEnabled = false;
        // Progress is created on the UI thread, so messages reported from the Task.Run worker are
        // posted back to that thread before they touch PickerMessage.
        var progress = new Progress<(int Done, int Total, string Message)>(update => PickerMessage.Text = update.Message);
        try
        {
            await Task.Run(() => _database.RemoveFolders(folders, progress));
        }
        catch (Exception ex)
        {
            PickerMessage.Text = "Could not remove the folder: " + ex.Message;
        }
        finally
        {
            RemoveFolderButton.IsEnabled = true;
            RefreshSongs();
            RefreshFolders();
        }
    }

    private void PauseResume_Click(object sender, RoutedEventArgs e)
    {
        if (_isPaused)
        {
            KaraokeScreen.ResumePlayback();
            // Setting `_isPlaying` on resume also covers resuming after Stop. While a song is
            // paused, `_isPlaying` stays true, so new reservations are queued.
            _isPlaying = true;
        }
        else
        {
            KaraokeScreen.PausePlayback();
        }
        _isPaused = !_isPaused;
        PauseButton.Content = _isPaused ? "Resume" : "Pause";
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        KaraokeScreen.StopPlayback();
        // Resume starts the stopped song again; a song reserved meanwhile plays at once.
        _isPlaying = false;
        // Marks the song paused, so the next PauseResume_Click takes the resume branch.
        _isPaused = true;
        PauseButton.Content = "Resume";
    }

    private void Back_Click(object sender, RoutedEventArgs e) => SeekBy(TimeSpan.FromSeconds(-10));

    private void Forward_Click(object sender, RoutedEventArgs e) => SeekBy(TimeSpan.FromSeconds(10));

    private void SeekBy(TimeSpan offset)
    {
        TimeSpan target = KaraokeScreen.PlaybackPosition + offset;
        // Clamps the target between zero and the song's duration: at 0:05, going back 10 s gives
        // −0:05, which becomes 0; at 2:55 of a 3:00 song, going forward gives 3:05, which becomes
        // 3:00.
        KaraokeScreen.SeekPlayback(TimeSpan.FromTicks(Math.Clamp(target.Ticks, 0, KaraokeScreen.PlaybackDuration.Ticks)));
    }
}
