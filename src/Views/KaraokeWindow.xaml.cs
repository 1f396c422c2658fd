/*
 * Plays one karaoke song at a time and draws its lyrics over a configurable background. ShowSong
 * resets state and sends each song down one of three paths. MIDI/KAR files go to a
 * MidiKaraokePlayer that pushes highlighted lyric lines. Other audio and video files play in the
 * Video element, with lyric-file lines advanced by a 200 ms timer. Audio files with a same-named
 * .cdg file also drive a muted LibVLC player, and a 250 ms timer polls whichever source is active
 * to refresh both seek sliders and time labels. Cleanup must be called to stop the timers and
 * dispose the MIDI and LibVLC objects.
 */
using LibVLCSharp.Shared;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LannoFen.Models;
using LannoFen.Services;

namespace LannoFen.Views;

public partial class KaraokeWindow : UserControl
{
    /// <summary>
    /// Advances timed lyric lines for Video-backed songs; it is started only when _timedLyrics has
    /// entries and is stopped on pause, stop, media end and song change.
    /// </summary>
    private readonly DispatcherTimer _lyricTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Index into _timedLyrics of the line on screen; UpdateTimedLyrics resumes its scan from here.
    /// </summary>
    private int _currentLyricIndex;
    /// <summary>
    /// Started in the constructor and stopped only in Cleanup, so it ticks even when nothing is
    /// loaded and then shows 00:00.
    /// </summary>
    private readonly DispatcherTimer _positionTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Non-null only while a MIDI/KAR song is loaded; while set, position, duration, seek, pause
    /// and volume go to it instead of Video.
    /// </summary>
    private MidiKaraokePlayer? _midiPlayer;
    /// <summary>
    /// Kept so RefreshAppearance can repaint the current MIDI line with new brushes.
    /// </summary>
    private MidiLyricUpdate? _lastMidiLyricUpdate;
    /// <summary>
    /// Set around code-driven changes to SeekSlider so its ValueChanged handler does not seek back;
    /// the dragging flag stops polling from moving the thumb under the pointer and defers the seek
    /// to mouse release.
    /// </summary>
    private bool _isUpdatingSeekSlider;
    private bool _isDraggingSeekSlider;
    /// <summary>
    /// Same pair of guards for the slider shown with the CD+G screen.
    /// </summary>
    private bool _isUpdatingCdgSeekSlider;
    private bool _isDraggingCdgSeekSlider;
    private Song? _currentSong;
    /// <summary>
    /// Reset by ShowSong and set by NotifyPlaybackEnded, so PlaybackEnded fires at most once per
    /// loaded song.
    /// </summary>
    private bool _playbackEndRaised;
    /// <summary>
    /// Position in _backgroundVideoPlaylist; it wraps to 0 after the last entry.
    /// </summary>
    private int _backgroundVideoIndex;
    /// <summary>
    /// While true, the CD+G player stays stopped and hidden.
    /// </summary>
    private bool _isPickerVisible;
    /// <summary>
    /// Entries parsed from the lyrics file; empty when there is none. UpdateTimedLyrics scans them
    /// forward by time.
    /// </summary>
    private List<(TimeSpan Time, string Text)> _timedLyrics = [];
    private Brush _lyricTextBrush = Brushes.White;
    /// <summary>
    /// Same colour that GetLyricBrush returns for a "Blue" highlight.
    /// </summary>
    private Brush _lyricHighlightBrush = new SolidColorBrush(Color.FromRgb(75, 115, 255));
    /// <summary>
    /// Zero until Video_MediaOpened or a loaded MIDI player supplies it.
    /// </summary>
    private TimeSpan _playbackDuration = TimeSpan.Zero;
    /// <summary>
    /// Unscaled settings values, clamped to 20–56 and 110–320 in RefreshAppearance;
    /// ApplyResponsiveLayout scales them to the window.
    /// </summary>
    private double _configuredLyricFontSize = 32;
    private double _configuredLyricPanelHeight = 180;
    private List<string> _backgroundVideoPlaylist = [];
    /// <summary>
    /// The CD+G player and its media are created from this instance; Cleanup disposes the player
    /// first, then this.
    /// </summary>
    private readonly LibVLC _libVlc = new();
    private readonly LibVLCSharp.Shared.MediaPlayer _cdgPlayer;
    /// <summary>
    /// The .cdg path derived from an audio song's path, set even if no such file exists; null for
    /// MIDI and video songs and after StopCdgPlayback.
    /// </summary>
    private string? _currentCdgPath;
    /// <summary>
    /// Raised when the operator chooses a song from the reserved list.
    /// </summary>
    public event Action<Song>? ReservedSongSelected;

    /// <summary>
    /// Raised when the operator removes a song from the reserved list.
    /// </summary>
    public event Action<Song>? ReservedSongRemoveRequested;
    /// <summary>
    /// Raised once when the current song reaches its natural playback end.
    /// </summary>
    public event Action<Song>? PlaybackEnded;

    /// <summary>
    /// Constructor
    /// </summary>
    public KaraokeWindow()
    {
        // Must run first so named elements such as CdgVideo exist before they are used below.
        InitializeComponent();
        // Muted so the only audible output comes from Video or the MIDI player.
        _cdgPlayer = new LibVLCSharp.Shared.MediaPlayer(_libVlc) { Mute = true };
        CdgVideo.MediaPlayer = _cdgPlayer;
        PreviewKeyDown += KaraokeWindow_PreviewKeyDown;
        _lyricTimer.Tick += (_, _) => UpdateTimedLyrics();
        _positionTimer.Tick += (_, _) => UpdatePlaybackPosition();
        _positionTimer.Start();
        RefreshBackground();
        RefreshAppearance();
    }
    
    /// <summary>
    /// Stops and releases playback resources owned by this screen.
    /// </summary>
    public void Cleanup()
    {
        _lyricTimer.Stop();
        _positionTimer.Stop();
        _midiPlayer?.Dispose();
        _midiPlayer = null;
        // The player is disposed before the LibVLC instance it was created from.
        _cdgPlayer.Dispose();
        _libVlc.Dispose();
        BackgroundVideo.Stop();
    }

    /// <summary>
    /// PreviewKeyDown tunnels, so Z is caught before focused child controls see it; it is marked
    /// handled even when the host is not a MainWindow.
    /// </summary>
    private void KaraokeWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Z) return;
        if (Application.Current.MainWindow is MainWindow main)
            main.ToggleMainUi();
        e.Handled = true;
    }

    /// <summary>
    /// Applies the master volume to source and MIDI playback immediately.
    /// </summary>
    public void SetPlaybackVolume(double volume)
    {
        // Out-of-range input is pinned, e.g. 1.5 becomes 1 and -0.2 becomes 0. The muted CD+G
        // player is not touched.
        var safeVolume = Math.Clamp(volume, 0, 1);
        Video.Volume = safeVolume;
        _midiPlayer?.SetVolume(safeVolume);
    }

    /// <summary>
    /// Recreates an active MIDI player after changing the SoundFont.
    /// Playback position and pause state are preserved so Settings stays responsive.
    /// </summary>
    public void RefreshSoundFont(bool keepPaused = false)
    {
        // Only a loaded MIDI song is rebuilt; for any other media this does nothing.
        if (_currentSong is null || _midiPlayer is null) return;

        var position = _midiPlayer.Position;
        // ShowSong creates a new MIDI player, reading SoundFontPath again, and starts it from
        // zero. The saved position is therefore reapplied afterwards, and pause is applied last if
        // requested.
        ShowSong(_currentSong);
        SeekPlayback(position);
        if (keepPaused) PausePlayback();
    }

    /// <summary>
    /// Hides CD+G while the operator is browsing the library. Playback resumes
    /// from the current position when the picker is closed.
    /// </summary>
    public void SetPickerVisible(bool isVisible)
    {
        _isPickerVisible = isVisible;
        if (isVisible)
        {
            // Stopped rather than paused, which is why closing the picker restarts it with a seek.
            _cdgPlayer.Stop();
        }
        else if (!string.IsNullOrWhiteSpace(_currentCdgPath) &&
                 File.Exists(_currentCdgPath) &&
                 Video.Source is not null)
        {
            // Restarts the companion at Video.Position so the CD+G screen lines up with the audio;
            // a Video source is required because the position comes from it.
            StartCdgPlayback(_currentCdgPath, Video.Position);
        }

        UpdateCdgVisibility();
    }


    /// <summary>
    /// Current playback position for MP3, video, MIDI, and MIDI+CDG.
    /// </summary>
    public TimeSpan PlaybackPosition => _midiPlayer?.Position ?? (Video.Source is null ? TimeSpan.Zero : Video.Position);

    /// <summary>
    /// Current playback duration, if the active media is known.
    /// </summary>
    public TimeSpan PlaybackDuration => _midiPlayer?.Duration ?? _playbackDuration;

    /// <summary>
    /// Moves playback to a new position without replacing the current song.
    /// </summary>
    public void SeekPlayback(TimeSpan position)
    {
        // Negative input becomes zero, e.g. -3 s seeks to 0.
        var safePosition = TimeSpan.FromSeconds(Math.Max(0, position.TotalSeconds));
        if (_midiPlayer is not null)
        {
            // The MIDI seek gets no upper clamp here.
            _midiPlayer.Seek(safePosition);
            return;
        }

        // Video seeks are ignored until MediaOpened has made a duration available.
        if (Video.Source is null || !Video.NaturalDuration.HasTimeSpan) return;
        // Clamped to the media length, e.g. 400 s on a 215 s song seeks to 215 s.
        safePosition = TimeSpan.FromSeconds(Math.Min(safePosition.TotalSeconds, Video.NaturalDuration.TimeSpan.TotalSeconds));
        Video.Position = safePosition;
        // The CD+G player takes milliseconds and follows the audio unless it is hidden by the
        // picker.
        if (_currentCdgPath is not null && !_isPickerVisible)
            _cdgPlayer.Time = (long)safePosition.TotalMilliseconds;
    }

    /// <summary>
    /// Pauses video or MIDI playback when the current media can be paused.
    /// </summary>
    public void PausePlayback()
    {
        if (_midiPlayer is not null)
        {
            _midiPlayer.Pause();
            _cdgPlayer.Pause();
            _lyricTimer.Stop();
            return;
        }

        // If the Video element cannot pause, nothing changes, including the lyric timer.
        if (Video.Source is not null && Video.CanPause)
        {
            Video.Pause();
            if (_currentCdgPath is not null) _cdgPlayer.Pause();
            _lyricTimer.Stop();
        }
    }

    /// <summary>
    /// Resumes paused video or MIDI playback.
    /// </summary>
    public void ResumePlayback()
    {
        if (_midiPlayer is not null)
        {
            _midiPlayer.Resume();
            _cdgPlayer.Play();
            // In MIDI mode this timer only starts when a lyrics file was parsed. UpdateTimedLyrics
            // returns early while Video.Source is null, so the MIDI text is not overwritten.
            if (_timedLyrics.Count > 0) _lyricTimer.Start();
            return;
        }

        if (Video.Source is not null)
        {
            Video.Play();
            if (_currentCdgPath is not null) _cdgPlayer.Play();
            if (_timedLyrics.Count > 0) _lyricTimer.Start();
        }
    }

    /// <summary>
    /// Stops active playback without clearing the selected song.
    /// </summary>
    public void StopPlayback()
    {
        _lyricTimer.Stop();
        _midiPlayer?.Stop();
        // The CD+G path is kept, so resuming plays the companion again from the start with the audio.
        _cdgPlayer.Stop();

        // Stopping the Video element returns it to the beginning, matching the 00:00 labels set
        // below.
        if (Video.Source is not null) Video.Stop();

        // Shows the first timed line again, or clears the text.
        if (_timedLyrics.Count > 0) LyricsText.Text = _timedLyrics[0].Text;
        else LyricsText.Text = string.Empty;

        PlaybackPositionText.Text = FormatTime(TimeSpan.Zero);
        PlaybackDurationText.Text = FormatTime(_playbackDuration);

        // The guard suppresses the seek that setting Value to 0 would trigger; clearing the drag
        // flag lets polling move the thumb again.
        _isUpdatingSeekSlider = true;
        _isDraggingSeekSlider = false;
        SeekSlider.Value = 0;
        _isUpdatingSeekSlider = false;
    }

    /// <summary>
    /// Updates the reserved-song list shown at the top of the player display.
    /// </summary>
    public void SetReservedSongs(IEnumerable<Song> songs)
    {
        // The selection is remembered, the list is replaced with a snapshot, and the selection is
        // restored by matching Id. It becomes null if the song is no longer listed.
        var selected = ReservedSongsList.SelectedItem as Song;
        ReservedSongsList.ItemsSource = songs.ToList();
        if (selected is not null)
            ReservedSongsList.SelectedItem = ReservedSongsList.Items.Cast<Song>()
                .FirstOrDefault(song => song.Id == selected.Id);
    }

    private void ReservedSongsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A click on a row's remove button also selects that row; this check stops that click from
        // also picking the song.
        if (IsReservedSongRemoveButtonUnderPointer())
            return;

        if (ReservedSongsList.SelectedItem is Song song)
        {
            ReservedSongSelected?.Invoke(song);
            // Clearing the selection lets the same song be picked again; the re-entrant call sees
            // no selected Song and does nothing.
            ReservedSongsList.SelectedItem = null;
        }
    }

    private void ReservedSongRemoveButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the Song of its row.
        if (sender is Button { DataContext: Song song })
            ReservedSongRemoveRequested?.Invoke(song);
        // Marked handled so the click does not go on to the list item.
        e.Handled = true;
    }

    private static bool IsReservedSongRemoveButtonUnderPointer()
    {
        // Walks up the visual tree from the element under the mouse, looking for a Button whose
        // Tag is exactly "RemoveReservedSong".
        for (var source = Mouse.DirectlyOver as DependencyObject; source is not null; source = VisualTreeHelper.GetParent(source))
            if (source is Button { Tag: string tag } && tag == "RemoveReservedSong")
                return true;
        return false;
    }

    private void Video_MediaOpened(object sender, RoutedEventArgs e)
    {
        // Media without a known length gives zero, leaving the slider range at its minimum of 0–1.
        _playbackDuration = Video.NaturalDuration.HasTimeSpan
            ? Video.NaturalDuration.TimeSpan
            : TimeSpan.Zero;

        UpdateSeekSliderMaximum();

        // The CD+G companion starts here from the beginning, once the audio has actually opened.
        if (!string.IsNullOrWhiteSpace(_currentCdgPath) && File.Exists(_currentCdgPath))
            StartCdgPlayback(_currentCdgPath);
    }

    private void UpdatePlaybackPosition()
    {
        // Same precedence as PlaybackPosition: MIDI first, then Video, else zero.
        var position = _midiPlayer?.Position ?? (Video.Source is null ? TimeSpan.Zero : Video.Position);

        // MIDI duration is refreshed every tick; Video duration is set only in Video_MediaOpened.
        if (_midiPlayer is not null)
            _playbackDuration = _midiPlayer.Duration;

        UpdateSeekSliderMaximum();

        PlaybackPositionText.Text = FormatTime(position);
        PlaybackDurationText.Text = FormatTime(_playbackDuration);
        CdgPlaybackPositionText.Text = FormatTime(position);
        CdgPlaybackDurationText.Text = FormatTime(_playbackDuration);

        _isUpdatingCdgSeekSlider = true;
        // The maximum is at least 1 so the slider keeps a range, but it is disabled while the
        // duration is zero.
        CdgSeekSlider.Maximum = Math.Max(1, _playbackDuration.TotalSeconds);
        CdgSeekSlider.IsEnabled = _playbackDuration > TimeSpan.Zero;
        // The thumb is not overwritten while the user is dragging it.
        if (!_isDraggingCdgSeekSlider)
        {
            CdgSeekSlider.Value = Math.Clamp(
                position.TotalSeconds,
                0,
                CdgSeekSlider.Maximum);
        }
        _isUpdatingCdgSeekSlider = false;

        if (!_isDraggingSeekSlider)
        {
            _isUpdatingSeekSlider = true;
            // Clamped to the slider's own range, so a position past a stale maximum pins to the
            // end.
            SeekSlider.Value = Math.Clamp(
                position.TotalSeconds,
                SeekSlider.Minimum,
                SeekSlider.Maximum);
            _isUpdatingSeekSlider = false;
        }
    }

    private void UpdateSeekSliderMaximum()
    {
        _isUpdatingSeekSlider = true;
        // Unknown or zero duration still gives a 0–1 range.
        SeekSlider.Maximum = Math.Max(1, _playbackDuration.TotalSeconds);
        _isUpdatingSeekSlider = false;
    }

    private static string FormatTime(TimeSpan time) =>
        $"{(int)time.TotalMinutes:00}:{time.Seconds:00}";

    private void SeekSlider_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _isDraggingSeekSlider = true;
    }

    private void SeekSlider_MouseUp(object sender, MouseButtonEventArgs e)
    {
        _isDraggingSeekSlider = false;
        // A drag seeks once, on release, to the final thumb value.
        SeekToSliderPosition();
    }

    private void SeekSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Seeks for changes not made by dragging; code-driven updates are skipped by the guard.
        if (_isUpdatingSeekSlider || _isDraggingSeekSlider) return;
        SeekToSliderPosition();
    }

    private void CdgSeekSlider_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _isDraggingCdgSeekSlider = true;
    }

    private void CdgSeekSlider_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Ignored unless the press was seen on this slider.
        if (!_isDraggingCdgSeekSlider) return;

        _isDraggingCdgSeekSlider = false;
        SeekPlayback(TimeSpan.FromSeconds(CdgSeekSlider.Value));
    }

    private void CdgSeekSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isUpdatingCdgSeekSlider || _isDraggingCdgSeekSlider) return;
        SeekPlayback(TimeSpan.FromSeconds(CdgSeekSlider.Value));
    }

    private void SeekToSliderPosition()
    {
        var position = TimeSpan.FromSeconds(Math.Max(0, SeekSlider.Value));
        SeekPlayback(position);
    }

    /// <summary>
    /// Reloads and applies the lyric appearance saved in profile settings.
    /// </summary>
    public void RefreshAppearance()
    {
        var settings = AppSettings.Load();
        // Any value other than "Top" or "Center" places the lyrics at the bottom.
        LyricsPanel.VerticalAlignment = settings.LyricPosition switch
        {
            "Top" => VerticalAlignment.Top,
            "Center" => VerticalAlignment.Center,
            _ => VerticalAlignment.Bottom
        };
        // The reserved list sits opposite the lyrics; it goes to the bottom only when the lyrics
        // are at the top.
        ReservedSongsPanel.VerticalAlignment = settings.LyricPosition == "Top"
            ? VerticalAlignment.Bottom
            : VerticalAlignment.Top;
        // E.g. a saved size of 70 becomes 56, and 10 becomes 20.
        _configuredLyricFontSize = Math.Clamp(settings.LyricFontSize, 20, 56);
        _configuredLyricPanelHeight = Math.Clamp(settings.LyricPanelHeight, 110, 320);
        // The text brush is stored for MIDI runs and applied to the plain text too; the highlight
        // brush is used only by UpdateMidiLyrics.
        LyricsText.Foreground = _lyricTextBrush = GetLyricBrush(settings.LyricTextColor, false);
        _lyricHighlightBrush = GetLyricBrush(settings.LyricHighlightColor, true);
        NowPlaying.Visibility = settings.ShowNowPlaying ? Visibility.Visible : Visibility.Collapsed;
        // Run after the font size and NowPlaying visibility change, because the layout sizes
        // depend on both.
        ApplyResponsiveLayout();

        var panelColor = settings.LyricPanelColor switch
        {
            "Navy" => Color.FromRgb(8, 24, 48),
            "Purple" => Color.FromRgb(36, 12, 48),
            "DarkSlateGray" => Colors.DarkSlateGray,
            _ => Colors.Black
        };
        // Percent is mapped to a byte: 100 gives 255, and 50 gives 127.5, which Math.Round takes
        // to the even value 128.
        var alpha = (byte)Math.Round(Math.Clamp(settings.LyricPanelOpacity, 0, 100) * 2.55);
        LyricsPanel.Background = new SolidColorBrush(Color.FromArgb(alpha, panelColor.R, panelColor.G, panelColor.B));

        // Repaints the current MIDI line so the new colours show at once.
        if (_lastMidiLyricUpdate is not null)
            UpdateMidiLyrics(_lastMidiLyricUpdate);
    }

    private void KaraokeWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyResponsiveLayout();
    }

    private void ApplyResponsiveLayout()
    {
        // Skipped before the first layout pass, when sizes are still zero.
        if (ActualWidth <= 0 || ActualHeight <= 0)
            return;

        // Scales against 1280×720 using the tighter axis, limited to 0.45–1; e.g. a 960×720 window
        // gives 0.75.
        var scale = Math.Clamp(Math.Min(ActualWidth / 1280d, ActualHeight / 720d), 0.45, 1);
        // E.g. a configured size of 32 at scale 0.75 gives 24.
        var fontSize = Math.Clamp(_configuredLyricFontSize * scale, 14, 56);
        // Also capped at 45% of the height, e.g. 180×0.75 = 135 versus 324 in a 720-high window,
        // so 135.
        var maxPanelHeight = Math.Min(_configuredLyricPanelHeight * scale, ActualHeight * 0.45);
        LyricsPanel.MaxHeight = Math.Max(80, maxPanelHeight);
        LyricsText.FontSize = fontSize;
        LyricsText.LineHeight = fontSize * 1.2;
        // Leaves room under the text for NowPlaying (58×scale) or padding (20×scale), but never
        // less than one line; e.g. 135 − 43.5 = 91.5.
        LyricsText.MaxHeight = Math.Max(
            fontSize * 1.2,
            maxPanelHeight - (NowPlaying.Visibility == Visibility.Visible ? 58 * scale : 20 * scale));
        NowPlaying.FontSize = Math.Clamp(18 * scale, 12, 18);
        ReservedSongsPanel.MaxWidth = Math.Max(0, ActualWidth - 32);
        ReservedSongsPanel.MaxHeight = Math.Clamp(ActualHeight * 0.20, 64, 160);

        // Fits a 25:18 box into 86% of the width and 72% of the height. At 1280×720, 518.4×25/18 =
        // 720 is below 1100.8, so the box is 720×518.4.
        const double aspectRatio = 25d / 18d;
        var maxWidth = ActualWidth * 0.86;
        var maxHeight = ActualHeight * 0.72;
        CdgVideo.Width = Math.Min(maxWidth, maxHeight * aspectRatio);
        CdgVideo.Height = CdgVideo.Width / aspectRatio;
    }

    private static Brush GetLyricBrush(string name, bool highlight)
    {
        // "Green" and "Lime" both give lime, "Blue" applies only to the highlight, and unknown
        // names give white.
        return name switch
        {
            "Yellow" => Brushes.Yellow,
            "Cyan" => Brushes.Cyan,
            "Green" => Brushes.Lime,
            "Pink" => Brushes.HotPink,
            "Lime" => Brushes.Lime,
            "Orange" => Brushes.Orange,
            "Red" => Brushes.Red,
            "Purple" => Brushes.Purple,
            "Blue" when highlight => new SolidColorBrush(Color.FromRgb(75, 115, 255)),
            _ => Brushes.White
        };
    }

    private void UpdateTimedLyrics()
    {
        // Works only for Video-backed songs; MIDI lyrics arrive through UpdateMidiLyrics instead.
        if (_timedLyrics.Count == 0 || Video.Source is null) return;

        var currentPosition = Video.Position;
        var nextIndex = _currentLyricIndex;

        // After a backward seek the scan restarts at 0. E.g. with lines at 0, 10 and 20 s and
        // index 2, seeking to 12 s resets to 0 and then advances to 1.
        if (_timedLyrics[nextIndex].Time > currentPosition)
            nextIndex = 0;

        // Moves to the last line whose time is not after the position; before the first line's
        // time, index 0 stays shown.
        while (nextIndex + 1 < _timedLyrics.Count &&
               _timedLyrics[nextIndex + 1].Time <= currentPosition)
        {
            nextIndex++;
        }

        // The text is rewritten only when the line changes.
        if (_currentLyricIndex != nextIndex)
        {
            _currentLyricIndex = nextIndex;
            LyricsText.Text = _timedLyrics[_currentLyricIndex].Text;
        }
    }
    /// <summary>
    /// Reloads background media from profile Settings without recreating the window.
    /// </summary>
    public void RefreshBackground()
    {
        // A background video folder takes priority over the single media path.
        var settings = AppSettings.Load();
        if (!string.IsNullOrWhiteSpace(settings.BackgroundVideoFolderPath) &&
            Directory.Exists(settings.BackgroundVideoFolderPath))
        {
            // Keeps files with known video extensions, sorted by file name ignoring case.
            _backgroundVideoPlaylist = Directory.EnumerateFiles(settings.BackgroundVideoFolderPath)
                .Where(IsBackgroundVideo)
                .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                .ToList();
            _backgroundVideoIndex = 0;

            // An existing folder with no videos gives no background; the single media path is not
            // consulted.
            if (_backgroundVideoPlaylist.Count == 0)
            {
                ClearBackgroundVideo();
                BackgroundImage.Visibility = Visibility.Collapsed;
                return;
            }

            BackgroundImage.Visibility = Visibility.Collapsed;
            BackgroundVideo.Visibility = Visibility.Visible;
            // Background video is always silent, so it cannot mix with the song.
            BackgroundVideo.IsMuted = true;
            BackgroundVideo.Volume = 0;
            PlayBackgroundVideo(_backgroundVideoPlaylist[_backgroundVideoIndex]);
            return;
        }

        _backgroundVideoPlaylist.Clear();

        if (string.IsNullOrWhiteSpace(settings.BackgroundMediaPath) ||
            !File.Exists(settings.BackgroundMediaPath))
        {
            BackgroundImage.Visibility = Visibility.Collapsed;
            ClearBackgroundVideo();
            return;
        }

        // Whatever GetMediaType reports other than "Video" is shown as an image.
        if (AppSettings.GetMediaType(settings.BackgroundMediaPath, settings.BackgroundMediaType) == "Video")
        {
            BackgroundImage.Visibility = Visibility.Collapsed;
            BackgroundVideo.Visibility = Visibility.Visible;
            BackgroundVideo.IsMuted = true;
            BackgroundVideo.Volume = 0;
            // The single video becomes a one-item playlist, so BackgroundVideo_MediaEnded loops
            // it.
            _backgroundVideoPlaylist.Add(settings.BackgroundMediaPath);
            _backgroundVideoIndex = 0;
            PlayBackgroundVideo(settings.BackgroundMediaPath);
            return;
        }

        ClearBackgroundVideo();
        BackgroundImage.Visibility = Visibility.Visible;
        BackgroundImage.Source = new BitmapImage(new Uri(settings.BackgroundMediaPath));
    }

    private void BackgroundVideo_MediaEnded(object sender, RoutedEventArgs e)
    {
        if (_backgroundVideoPlaylist.Count == 0)
            return;

        // Wraps around, e.g. with 3 videos index 2 goes to 0; a single video replays itself.
        _backgroundVideoIndex = (_backgroundVideoIndex + 1) % _backgroundVideoPlaylist.Count;
        PlayBackgroundVideo(_backgroundVideoPlaylist[_backgroundVideoIndex]);
    }

    private static bool IsBackgroundVideo(string path)
    {
        // The comparison ignores case because the extension is lower-cased first.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".mp4" or ".mpg" or ".mkv" or ".avi" or ".wmv" or ".mov" or ".flv" or ".3gp" or ".m4v" or ".webm" or ".mpeg";
    }

    private void PlayBackgroundVideo(string path)
    {
        BackgroundVideo.Source = new Uri(path);
        // Reset to zero so a looping one-item playlist starts over.
        BackgroundVideo.Position = TimeSpan.Zero;
        BackgroundVideo.Play();
    }

    private void ClearBackgroundVideo()
    {
        // Emptying the playlist makes BackgroundVideo_MediaEnded stop advancing.
        _backgroundVideoPlaylist.Clear();
        _backgroundVideoIndex = 0;
        BackgroundVideo.Stop();
        BackgroundVideo.Source = null;
        BackgroundVideo.Visibility = Visibility.Collapsed;
    }

    private void Video_MediaEnded(object sender, RoutedEventArgs e)
    {
        _lyricTimer.Stop();

        if (_timedLyrics.Count > 0)
        {
            // Leaves the last timed line on screen after the song ends.
            _currentLyricIndex = Math.Max(0, _timedLyrics.Count - 1);
            LyricsText.Text = _timedLyrics[_currentLyricIndex].Text;
        }
        // MIDI songs reach the same method through the player's PlaybackEnded event.
        NotifyPlaybackEnded();
    }

    private void NotifyPlaybackEnded()
    {
        // A second call for the same song, or a call with no song loaded, raises nothing.
        if (_playbackEndRaised || _currentSong is null) return;
        _playbackEndRaised = true;
        PlaybackEnded?.Invoke(_currentSong);
    }

    /// <summary>
    /// Shows and starts playback for a library song selected for the current guest.
    /// </summary>
    public void ShowSong(Song song)
    {
        if (song is null)
            return;

        // The previous song is torn down first; StopCdgPlayback also clears _currentCdgPath and
        // shows the lyric panel again.
        _lyricTimer.Stop();
        _midiPlayer?.Dispose();
        _midiPlayer = null;
        StopCdgPlayback();
        _currentSong = song;
        _playbackEndRaised = false;
        _playbackDuration = TimeSpan.Zero;

        _isUpdatingSeekSlider = true;
        SeekSlider.Value = 0;
        _isUpdatingSeekSlider = false;
        PlaybackPositionText.Text = "00:00";
        PlaybackDurationText.Text = "00:00";
        UpdateSeekSliderMaximum();

        NowPlaying.Text = song.Title + "  •  " + song.Artist;

        // CD+G companions only accompany audio files; MIDI songs never have one.
        var songExtension = Path.GetExtension(song.FilePath ?? string.Empty);
        // E.g. "song.mp3" gives "song.cdg"; only the audio extensions in IsAudioFile get a
        // companion.
        _currentCdgPath = IsAudioFile(songExtension)
            ? Path.ChangeExtension(song.FilePath, ".cdg")
            : null;
        var hasCdg = !string.IsNullOrWhiteSpace(_currentCdgPath) && File.Exists(_currentCdgPath);

        // Do not draw an empty sentence box over an active CD+G screen.
        LyricsPanel.Visibility = hasCdg ? Visibility.Collapsed : Visibility.Visible;
        UpdateCdgVisibility();

        var isMidiSong = songExtension.Equals(".mid", StringComparison.OrdinalIgnoreCase) ||
                         songExtension.Equals(".midi", StringComparison.OrdinalIgnoreCase) ||
                         songExtension.Equals(".kar", StringComparison.OrdinalIgnoreCase);

        // Uses the song's own lyrics file if it exists, else the first existing candidate from
        // LyricsHelper, else an empty string.
        var explicitLyricsPath = song.LyricsFilePath is not null && File.Exists(song.LyricsFilePath)
            ? song.LyricsFilePath
            : LyricsHelper.GetCandidateLyricsFiles(song.FilePath)
                .FirstOrDefault(File.Exists) ?? string.Empty;
        var resolvedUnsyncedLyrics = LyricsHelper.ResolveForSong(
            song.FilePath,
            song.Lyrics,
            explicitLyricsPath);

        // Any existing lyrics file found above is passed to ParseLrcEntries.
        var hasLrc = !string.IsNullOrWhiteSpace(explicitLyricsPath) && File.Exists(explicitLyricsPath);
        _timedLyrics = hasLrc ? LyricsHelper.ParseLrcEntries(explicitLyricsPath) : [];
        _currentLyricIndex = 0;

        // Video songs with timed lines show the first line and start the timer. MIDI songs show
        // the first line with no timer. With no timed lines, plain lyrics or a placeholder are
        // shown.
        if (_timedLyrics.Count > 0 && !isMidiSong)
        {
            LyricsText.Text = _timedLyrics[0].Text;
            _lyricTimer.Start();
        }
        else if (_timedLyrics.Count > 0)
        {
            LyricsText.Text = _timedLyrics[0].Text;
        }
        else
        {
            _lyricTimer.Stop();
            LyricsText.Text = string.IsNullOrWhiteSpace(resolvedUnsyncedLyrics)
                ? (isMidiSong ? "No lyrics available for this MIDI/KAR file." : "No lyrics available.")
                : resolvedUnsyncedLyrics;
        }

        Video.IsMuted = false;
        // The host window's 0–100 slider becomes 0–1, e.g. 65 gives 0.65; outside a MainWindow the
        // volume is 1.
        Video.Volume = Application.Current.MainWindow is MainWindow main
            ? Math.Clamp(main.VolumeSlider.Value / 100.0, 0, 1)
            : 1;

        // A MIDI song whose file is missing falls through to the media branch, which clears Video
        // because .mid is not in its list.
        if (isMidiSong &&
            !string.IsNullOrWhiteSpace(song.FilePath) &&
            File.Exists(song.FilePath))
        {
            // Clearing Video makes position and seek go to the MIDI player and makes
            // UpdateTimedLyrics return early.
            Video.Stop();
            Video.Source = null;

            try
            {
                _midiPlayer = new MidiKaraokePlayer(song.FilePath, AppSettings.Load().SoundFontPath);
                // Handlers are attached before Play so the first lyric and end events are
                // received.
                _midiPlayer.LyricChanged += UpdateMidiLyrics;
                _midiPlayer.PlaybackEnded += NotifyPlaybackEnded;
                _midiPlayer.SetVolume(Video.Volume);
                _playbackDuration = _midiPlayer.Duration;
                UpdateSeekSliderMaximum();
                // Embedded lyrics replace any lyrics-file or plain text; the line is filled in by
                // LyricChanged.
                if (_midiPlayer.HasLyrics) LyricsText.Text = string.Empty;
                _midiPlayer.Play();
            }
            catch (Exception ex)
            {
                // On failure the song stays selected, with no MIDI player and no end event, and
                // the error text replaces the lyrics.
                _midiPlayer?.Dispose();
                _midiPlayer = null;
                LyricsText.Text = "Could not play the MIDI/KAR file: " + ex.Message;
            }

            return;
        }

        var extension = Path.GetExtension(song.FilePath ?? string.Empty);
        // The audio extensions of IsAudioFile plus the video formats.
        var supportsMedia =
            extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".wav", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".ogg", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".aac", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".m4a", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".avi", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".wmv", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".mov", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".flv", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".webm", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".mpeg", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".mpg", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".3gp", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".m4v", StringComparison.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(song.FilePath) &&
            File.Exists(song.FilePath) &&
            supportsMedia)
        {
            // The duration stays zero until Video_MediaOpened, which also starts any CD+G
            // companion.
            _playbackDuration = TimeSpan.Zero;
            UpdateSeekSliderMaximum();
            Video.IsMuted = false;
            Video.Source = new Uri(song.FilePath);
            Video.Play();
        }
        else
        {
            // A missing or unsupported file plays nothing and never raises PlaybackEnded.
            Video.Stop();
            Video.Source = null;
        }
    }

    private static bool IsAudioFile(string extension) =>
        extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".wav", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".ogg", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".aac", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".m4a", StringComparison.OrdinalIgnoreCase);

    private void StartCdgPlayback(string cdgPath, TimeSpan startPosition = default)
    {
        // While the library picker is open the companion stays stopped; SetPickerVisible restarts
        // it later.
        if (_isPickerVisible)
        {
            _cdgPlayer.Stop();
            UpdateCdgVisibility();
            return;
        }

        try
        {
            _cdgPlayer.Stop();
            using var media = new Media(_libVlc, new Uri(cdgPath));
            _cdgPlayer.Play(media);
            // The default position starts at the beginning; only a positive position is applied as
            // a seek in milliseconds.
            if (startPosition > TimeSpan.Zero)
                _cdgPlayer.Time = (long)startPosition.TotalMilliseconds;
        }
        catch (Exception ex)
        {
            // On failure the companion is dropped and the error is shown in the lyric text.
            StopCdgPlayback();
            LyricsText.Text = "Could not display the CD+G lyrics: " + ex.Message;
        }
    }

    private void StopCdgPlayback()
    {
        // With the path cleared, seek, pause, resume and visibility all skip the CD+G player until
        // the next ShowSong.
        _currentCdgPath = null;
        _cdgPlayer.Stop();
        UpdateCdgVisibility();
        LyricsPanel.Visibility = Visibility.Visible;
        Video.IsMuted = false;
    }

    private void UpdateCdgVisibility()
    {
        // Visible only when a companion file exists and the picker is closed; the CD+G seek panel
        // follows the same rule.
        var showCdg = !string.IsNullOrWhiteSpace(_currentCdgPath) &&
                      File.Exists(_currentCdgPath) &&
                      !_isPickerVisible;
        CdgVideo.Visibility = showCdg ? Visibility.Visible : Visibility.Collapsed;
        CdgSeekPanel.Visibility = showCdg ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateMidiLyrics(MidiLyricUpdate update)
    {
        _lastMidiLyricUpdate = update;
        // Clearing the Inlines also replaces any plain text set earlier.
        LyricsText.Inlines.Clear();

        // Out-of-range values are clamped to the line. E.g. for "Hello world" (11 chars), start 6
        // and length 10 give length 5: "Hello " is plain, "world" is highlighted, and nothing
        // follows.
        var start = Math.Clamp(update.HighlightStart, 0, update.CurrentLine.Length);
        var length = Math.Clamp(update.HighlightLength, 0, update.CurrentLine.Length - start);

        if (start > 0)
            LyricsText.Inlines.Add(new Run(update.CurrentLine[..start]) { Foreground = _lyricTextBrush });

        if (length > 0)
            LyricsText.Inlines.Add(new Run(update.CurrentLine.Substring(start, length))
            {
                Foreground = _lyricHighlightBrush
            });

        var finish = start + length;
        if (finish < update.CurrentLine.Length)
            LyricsText.Inlines.Add(new Run(update.CurrentLine[finish..]) { Foreground = _lyricTextBrush });

        // The upcoming line is shown on a new line in the plain text colour.
        if (!string.IsNullOrWhiteSpace(update.NextLine))
        {
            LyricsText.Inlines.Add(new LineBreak());
            LyricsText.Inlines.Add(new Run(update.NextLine) { Foreground = _lyricTextBrush });
        }
    }
}
