/*
 * Edits the application settings in a window that saves itself: each control change restarts a 250
 * ms timer, and when it fires, SaveSettings reloads the stored settings, copies the controls'
 * values onto them and writes them back. LoadSettings fills the controls once in the constructor,
 * before the combo box and check box handlers are attached. The browse and clear buttons set the
 * path boxes and raise flags for background or SoundFont changes. A successful save runs the
 * matching callbacks once and resets those flags, while the appearance and telemetry callbacks run
 * on every successful save.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;

namespace LannoFen;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Debounce timer: each QueueAutoSave restarts it, so a burst of changes less than 250 ms apart
    /// gives one save, 250 ms after the last change.
    /// </summary>
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Optional callbacks from the caller; any may be null, and each is invoked only after a save
    /// succeeds.
    /// </summary>
    private readonly Action? _onAppearanceChanged;
    private readonly Action? _onBackgroundChanged;
    private readonly Action? _onSoundFontChanged;
    private readonly Action<bool>? _onPerformanceTelemetryChanged;
    /// <summary>
    /// Set when the background choice changes and cleared after a successful save, so the
    /// background callback runs only for saves that follow such a change.
    /// </summary>
    private bool _backgroundChanged;
    /// <summary>
    /// Same role as the background flag, for the SoundFont path.
    /// </summary>
    private bool _soundFontChanged;

    public SettingsWindow(Action? onAppearanceChanged = null, Action? onBackgroundChanged = null, Action? onSoundFontChanged = null, Action<bool>? onPerformanceTelemetryChanged = null)
    {
        _onAppearanceChanged = onAppearanceChanged;
        _onBackgroundChanged = onBackgroundChanged;
        _onSoundFontChanged = onSoundFontChanged;
        _onPerformanceTelemetryChanged = onPerformanceTelemetryChanged;
        InitializeComponent();
        FontSizeSlider.ValueChanged += FontSizeSlider_ValueChanged;
        PanelHeightSlider.ValueChanged += PanelHeightSlider_ValueChanged;
        OpacitySlider.ValueChanged += OpacitySlider_ValueChanged;
        PickerOpacitySlider.ValueChanged += PickerSlider_ValueChanged;
        PickerFontSizeSlider.ValueChanged += PickerSlider_ValueChanged;
        LoadSettings();
        // The slider handlers are attached before LoadSettings, so setting slider values there can
        // start the timer; stopping it here means loading alone saves nothing.
        _saveTimer.Stop();
        _saveTimer.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire once per queued save instead of every 250 ms.
            _saveTimer.Stop();
            SaveSettings();
        };
        // Attached after LoadSettings, so the selections and check states made while loading queue
        // no save.
        LyricPositionBox.SelectionChanged += Setting_Changed;
        BackgroundTypeBox.SelectionChanged += BackgroundSetting_Changed;
        TextColorBox.SelectionChanged += Setting_Changed;
        HighlightColorBox.SelectionChanged += Setting_Changed;
        PanelColorBox.SelectionChanged += Setting_Changed;
        ShowNowPlayingBox.Checked += Setting_Changed;
        ShowNowPlayingBox.Unchecked += Setting_Changed;
        PerformanceTelemetryBox.Checked += Setting_Changed;
        PerformanceTelemetryBox.Unchecked += Setting_Changed;
        PickerBackgroundColorBox.SelectionChanged += Setting_Changed;
        PickerAccentColorBox.SelectionChanged += Setting_Changed;
        PickerTextColorBox.SelectionChanged += Setting_Changed;
        // Closing flushes any save still waiting on the timer; without this, edits made in the
        // last 250 ms would be lost. With none waiting, closing writes nothing.
        Closed += (_, _) =>
        {
            if (!_saveTimer.IsEnabled) return;
            _saveTimer.Stop();
            SaveSettings();
        };
    }

    private void LoadSettings()
    {
        var settings = AppSettings.Load();
        BackgroundPathBox.Text = settings.BackgroundMediaPath;
        BackgroundFolderPathBox.Text = settings.BackgroundVideoFolderPath;
        SoundFontPathBox.Text       = settings.SoundFontPath;
        PickerTitleBox.Text = settings.PickerTitle;
        // Maps the stored type to the combo index used throughout this window: Video is 1, None is
        // 2, and anything else, Image included, is 0.
        BackgroundTypeBox.SelectedIndex = settings.BackgroundMediaType switch
        {
            "Video" => 1,
            "None" => 2,
            _ => 0
        };
        SelectComboItem(LyricPositionBox, settings.LyricPosition);
        // A stored value outside the slider's range is shown as the nearest limit, and that
        // clamped value is what the next save writes back.
        FontSizeSlider.Value = Math.Clamp(settings.LyricFontSize, FontSizeSlider.Minimum, FontSizeSlider.Maximum);
        PanelHeightSlider.Value = Math.Clamp(settings.LyricPanelHeight, PanelHeightSlider.Minimum, PanelHeightSlider.Maximum);
        OpacitySlider.Value = Math.Clamp(settings.LyricPanelOpacity, OpacitySlider.Minimum, OpacitySlider.Maximum);
        SelectComboItem(TextColorBox, settings.LyricTextColor);
        SelectComboItem(HighlightColorBox, settings.LyricHighlightColor);
        SelectComboItem(PanelColorBox, settings.LyricPanelColor);
        ShowNowPlayingBox.IsChecked = settings.ShowNowPlaying;
        // A null stored value shows as unchecked, and the next save writes an explicit false.
        PerformanceTelemetryBox.IsChecked = settings.PerformanceTelemetryEnabled ?? false;
        PickerOpacitySlider.Value = Math.Clamp(settings.PickerOpacity, PickerOpacitySlider.Minimum, PickerOpacitySlider.Maximum);
        PickerFontSizeSlider.Value = Math.Clamp(settings.PickerFontSize, PickerFontSizeSlider.Minimum, PickerFontSizeSlider.Maximum);
        SelectComboItem(PickerBackgroundColorBox, settings.PickerBackgroundColor);
        SelectComboItem(PickerAccentColorBox, settings.PickerAccentColor);
        SelectComboItem(PickerTextColorBox, settings.PickerTextColor);
        UpdateValueLabels();
    }

    /// <summary>
    /// Selects the first ComboBoxItem whose content text equals value ignoring case, so "white"
    /// matches "White"; with no match, the first item is selected.
    /// </summary>
    private static void SelectComboItem(ComboBox comboBox, string value)
    {
        comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item =>
            string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase));
        if (comboBox.SelectedItem == null)
        {
            comboBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// The 0 format rounds to whole numbers, so a font size of 23.6 is shown as "24 px".
    /// </summary>
    private void UpdateValueLabels()
    {
        FontSizeLabel.Text = $"Lyrics size: {FontSizeSlider.Value:0} px";
        PanelHeightLabel.Text = $"Lyrics panel maximum height: {PanelHeightSlider.Value:0} px";
        OpacityLabel.Text = $"Panel background opacity: {OpacitySlider.Value:0}%";
        PickerOpacityLabel.Text = $"Picker panel opacity: {PickerOpacitySlider.Value:0}%";
        PickerFontSizeLabel.Text = $"Song list text size: {PickerFontSizeSlider.Value:0} px";
    }

    private void FontSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateValueLabels();
        QueueAutoSave();
    }

    private void PanelHeightSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateValueLabels();
        QueueAutoSave();
    }

    private void OpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateValueLabels();
        QueueAutoSave();
    }

    /// <summary>
    /// Shared by both picker sliders.
    /// </summary>
    private void PickerSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateValueLabels();
        QueueAutoSave();
    }

    private void PickerTitleBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        QueueAutoSave();
    }

    private void Setting_Changed(object sender, RoutedEventArgs e) => QueueAutoSave();

    /// <summary>
    /// Background type changes also set the background flag, so the background callback runs after
    /// the save.
    /// </summary>
    private void BackgroundSetting_Changed(object sender, RoutedEventArgs e)
    {
        _backgroundChanged = true;
        QueueAutoSave();
    }

    private void QueueAutoSave()
    {
        // Stopping before starting makes the 250 ms count from this call, not from an earlier
        // change.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff|Video Files|*.mp4;*.mkv;*.avi;*.wmv;*.mov;*.flv;*.webm;*.mpeg;*.mpg;*.3gp;*.m4v|All Files|*.*",
            Title = "Choose looping background"
        };
        if (dialog.ShowDialog() == true)
        {
            // A single file and a video folder are mutually exclusive, so picking a file clears
            // the folder box.
            BackgroundPathBox.Text = dialog.FileName;
            BackgroundFolderPathBox.Text = string.Empty;
            // The combo shows Video only when detection returns "Video"; any other result selects
            // Image.
            var detected = AppSettings.GetMediaType(dialog.FileName, "Image");
            BackgroundTypeBox.SelectedIndex = detected == "Video" ? 1 : 0;
            _backgroundChanged = true;
            QueueAutoSave();
        }
    }

    private void BrowseVideoFolder_Click(object sender, RoutedEventArgs e)
    {
        // Windows Forms folder dialog, disposed by the using declaration when the method ends.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select the folder containing background videos",
            UseDescriptionForTitle = true
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            BackgroundFolderPathBox.Text = dialog.SelectedPath;
            BackgroundPathBox.Text = string.Empty;
            // A folder is always treated as video, so the combo is set to index 1.
            BackgroundTypeBox.SelectedIndex = 1;
            _backgroundChanged = true;
            QueueAutoSave();
        }
    }

    private void BrowseSoundFont_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "SoundFont 2 files (*.sf2)|*.sf2|All files (*.*)|*.*",
            Title = "Choose MIDI SoundFont"
        };
        if (dialog.ShowDialog() == true)
        {
            SoundFontPathBox.Text = dialog.FileName;
            _soundFontChanged = true;
            QueueAutoSave();
        }
    }

    private void ClearSoundFont_Click(object sender, RoutedEventArgs e)
    {
        // An empty path is saved as the SoundFont setting, and the SoundFont callback runs after
        // the save.
        SoundFontPathBox.Text = string.Empty;
        _soundFontChanged = true;
        QueueAutoSave();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        BackgroundPathBox.Text = string.Empty;
        BackgroundFolderPathBox.Text = string.Empty;
        // Clearing both paths sets the combo to None, index 2, which matches what SaveSettings
        // derives when both paths are empty.
        BackgroundTypeBox.SelectedIndex = 2;
        _backgroundChanged = true;
        QueueAutoSave();
    }

    private void SaveSettings()
    {
        // Reloading first keeps the stored values of any settings this window does not edit.
        var settings = AppSettings.Load();
        // Whitespace-only paths are saved as empty strings.
        settings.BackgroundMediaPath = string.IsNullOrWhiteSpace(BackgroundPathBox.Text) ? string.Empty : BackgroundPathBox.Text;
        settings.BackgroundVideoFolderPath = string.IsNullOrWhiteSpace(BackgroundFolderPathBox.Text) ? string.Empty : BackgroundFolderPathBox.Text;
        settings.SoundFontPath       = string.IsNullOrWhiteSpace(SoundFontPathBox.Text) ? string.Empty : SoundFontPathBox.Text;
        var selectedType = (BackgroundTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Image";
        // The folder wins over the file: with a folder the type is Video; with only a file,
        // GetMediaType decides, getting the combo's text as its second argument; with neither it
        // is None, whatever the combo shows, so Video selected with both boxes empty saves None.
        if (!string.IsNullOrWhiteSpace(settings.BackgroundVideoFolderPath))
        {
            settings.BackgroundMediaType = "Video";
        }
        else if (!string.IsNullOrWhiteSpace(settings.BackgroundMediaPath))
        {
            settings.BackgroundMediaType = AppSettings.GetMediaType(settings.BackgroundMediaPath, selectedType);
        }
        else
        {
            settings.BackgroundMediaType = "None";
        }
        // When a combo has no selected ComboBoxItem, a fixed fallback is saved instead.
        settings.LyricPosition = (LyricPositionBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Bottom";
        settings.LyricFontSize = FontSizeSlider.Value;
        settings.LyricPanelHeight = PanelHeightSlider.Value;
        settings.LyricPanelOpacity = OpacitySlider.Value;
        settings.LyricTextColor = (TextColorBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "White";
        settings.LyricHighlightColor = (HighlightColorBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Blue";
        settings.LyricPanelColor = (PanelColorBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Black";
        settings.ShowNowPlaying = ShowNowPlayingBox.IsChecked == true;
        settings.PerformanceTelemetryEnabled = PerformanceTelemetryBox.IsChecked == true;
        // The title is trimmed, and a blank title is saved as "LANNOFEN".
        settings.PickerTitle = string.IsNullOrWhiteSpace(PickerTitleBox.Text) ? "LANNOFEN" : PickerTitleBox.Text.Trim();
        settings.PickerOpacity = PickerOpacitySlider.Value;
        settings.PickerFontSize = PickerFontSizeSlider.Value;
        settings.PickerBackgroundColor = (PickerBackgroundColorBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Navy";
        settings.PickerAccentColor = (PickerAccentColorBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Gold";
        settings.PickerTextColor = (PickerTextColorBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "White";
        try
        {
            // The callbacks run only after Save returns; if it throws, the flags stay set, so the
            // next successful save still runs the background and SoundFont callbacks.
            settings.Save();
            AutoSaveStatus.Text = $"Saved automatically at {DateTime.Now:hh:mm:ss tt}";
            _onAppearanceChanged?.Invoke();
            if (_backgroundChanged) _onBackgroundChanged?.Invoke();
            _backgroundChanged = false;
            if (_soundFontChanged) _onSoundFontChanged?.Invoke();
            _soundFontChanged = false;
            // Runs on every successful save with the current setting, null read as false.
            _onPerformanceTelemetryChanged?.Invoke(settings.PerformanceTelemetryEnabled ?? false);
        }
        catch (Exception ex)
        {
            AutoSaveStatus.Text = $"Could not save settings: {ex.Message}";
        }
    }

    /// <summary>
    /// Setting DialogResult closes a window shown with ShowDialog, and the Closed handler then
    /// writes any save still waiting.
    /// </summary>
    private void Done_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
