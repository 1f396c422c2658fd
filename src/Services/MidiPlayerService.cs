using System.Diagnostics;
using System.Text;
using Synthesizer = MeltySynth.Synthesizer;
using NAudio.Midi;
using NAudio.Wave;

namespace LannoFen.Services;

/// <summary>
/// Title and Artist may be null, so callers must handle their absence.
/// </summary>
public sealed record MidiSongMetadata(string? Title, string? Artist);

/// <summary>
/// Highlight covers HighlightLength characters of CurrentLine, starting at HighlightStart.
/// </summary>
public sealed record MidiLyricUpdate(string CurrentLine, int HighlightStart, int HighlightLength, string NextLine);

/// <summary>
/// Plays a MIDI or KAR file, through a SoundFont synthesiser when a SoundFont is given, else
/// through the Windows default MIDI output, and reports the sung lyric syllable as it changes.
/// Events are raised on the thread that created the player.
/// </summary>
public sealed class MidiKaraokePlayer : IDisposable
{
    private const int SampleRate = 44100;
    private const int RenderBlock = 64;
    /// <summary>Channel messages of every track, as short messages, sorted by time.</summary>
    private readonly List<(TimeSpan Time, int Message)> _events;
    private readonly List<(TimeSpan Time, int Line, int Start, int Length)> _syllables = [];
    private readonly List<string> _lines = [];
    private readonly Synthesizer? _synthesizer;
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly object _sync = new();
    private readonly Stopwatch _clock = new();
    private readonly float[] _left = new float[RenderBlock];
    private readonly float[] _right = new float[RenderBlock];
    private TimeSpan _position;
    private int _nextEvent;
    private int _shownSyllable = int.MinValue;
    private bool _playing;
    private bool _disposed;
    private double _volume = 1;
    private WaveOut? _waveOut;
    private MidiOut? _midiOut;
    private Timer? _timer;

    public event Action<MidiLyricUpdate>? LyricChanged;
    public event Action? PlaybackEnded;

    /// <summary>
    /// Reads the file and, when soundFontPath is not empty, loads that SoundFont; either throws
    /// when its file is missing or invalid. No sound device is opened before Play.
    /// </summary>
    public MidiKaraokePlayer(string midiPath, string soundFontPath)
    {
        var file = new MidiFile(midiPath, false);
        Func<long, TimeSpan> toTime = ReadTempoMap(file);
        List<MidiEvent> all = file.Events.SelectMany(track => track).OrderBy(e => e.AbsoluteTime).ToList();
        Duration = all.Count == 0 ? TimeSpan.Zero : toTime(all[^1].AbsoluteTime);
        _events = all.Where(e => e.CommandCode < MidiCommandCode.Sysex)
            .Select(e => (toTime(e.AbsoluteTime), e.GetAsShortMessage()))
            .ToList();

        // Lyric events, or where there are none the KAR text events, one syllable each; "/" or
        // "\" begins a line and a CR or LF ends one.
        List<TextEvent> lyrics = all.OfType<TextEvent>().Where(e => e.MetaEventType == MetaEventType.Lyric).ToList();
        if (lyrics.Count == 0)
            lyrics = all.OfType<TextEvent>().Where(e => e.MetaEventType == MetaEventType.TextEvent && !e.Text.StartsWith('@')).ToList();
        var line = new StringBuilder();
        void EndLine()
        {
            if (line.Length == 0) return;
            _lines.Add(line.ToString());
            line.Clear();
        }
        foreach (TextEvent lyric in lyrics)
        {
            string text = lyric.Text;
            if (text.StartsWith('/') || text.StartsWith('\\'))
            {
                EndLine();
                text = text[1..];
            }
            string[] parts = text.Split('\r', '\n');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) EndLine();
                if (parts[i].Length == 0) continue;
                _syllables.Add((toTime(lyric.AbsoluteTime), _lines.Count, line.Length, parts[i].Length));
                line.Append(parts[i]);
            }
        }
        EndLine();

        if (!string.IsNullOrWhiteSpace(soundFontPath))
            _synthesizer = new Synthesizer(soundFontPath, SampleRate);
    }

    public TimeSpan Duration { get; }

    public TimeSpan Position
    {
        get { lock (_sync) return _position; }
    }

    public bool HasLyrics => _syllables.Count > 0;

    /// <summary>
    /// Title and artist written in the file: the first two "@T" text events of a KAR file, else
    /// the first track's name as the title. (null, null) when the file can't be read.
    /// </summary>
    public static MidiSongMetadata ReadEmbeddedMetadata(string path)
    {
        try
        {
            var file = new MidiFile(path, false);
            List<string> karTags = file.Events.SelectMany(track => track).OfType<TextEvent>()
                .Where(e => e.MetaEventType == MetaEventType.TextEvent && e.Text.StartsWith("@T", StringComparison.Ordinal))
                .Select(e => e.Text[2..].Trim())
                .Take(2)
                .ToList();
            if (karTags.Count > 0)
                return new MidiSongMetadata(NullIfBlank(karTags[0]), karTags.Count > 1 ? NullIfBlank(karTags[1]) : null);

            string? trackName = file.Events[0].OfType<TextEvent>()
                .FirstOrDefault(e => e.MetaEventType == MetaEventType.SequenceTrackName)?.Text;
            return new MidiSongMetadata(NullIfBlank(trackName?.Trim()), null);
        }
        catch (Exception)
        {
            return new MidiSongMetadata(null, null);
        }
    }

    private static string? NullIfBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;

    /// <summary>
    /// Converts ticks to time through the file's tempo changes, 120 BPM until the first.
    /// </summary>
    private static Func<long, TimeSpan> ReadTempoMap(MidiFile file)
    {
        List<TempoEvent> tempos = file.Events.SelectMany(track => track).OfType<TempoEvent>().OrderBy(e => e.AbsoluteTime).ToList();
        double ticksPerQuarterNote = file.DeltaTicksPerQuarterNote;
        return tick =>
        {
            double microseconds = 0, tempo = 500000;
            long lastTick = 0;
            foreach (TempoEvent change in tempos)
            {
                if (change.AbsoluteTime >= tick) break;
                microseconds += (change.AbsoluteTime - lastTick) * tempo / ticksPerQuarterNote;
                lastTick = change.AbsoluteTime;
                tempo = change.MicrosecondsPerQuarterNote;
            }
            return TimeSpan.FromMicroseconds(microseconds + (tick - lastTick) * tempo / ticksPerQuarterNote);
        };
    }

    /// <summary>
    /// Opens the sound device and plays from the current position.
    /// </summary>
    public void Play()
    {
        lock (_sync)
        {
            if (_synthesizer is not null && _waveOut is null)
            {
                _waveOut = new WaveOut();
                _waveOut.Init(new SynthesizerSampleProvider(this));
            }
            else if (_synthesizer is null)
            {
                _midiOut ??= new MidiOut(0);
            }
            RestoreStateAt(_position);
        }
        Resume();
        _timer ??= new Timer(_ => Tick(), null, 0, 10);
    }

    public void Pause()
    {
        lock (_sync)
        {
            _playing = false;
            // Notes held on a MIDI device would sound on through the pause.
            _midiOut?.Reset();
        }
        _waveOut?.Pause();
    }

    public void Resume()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _playing = true;
            _clock.Restart();
        }
        _waveOut?.Play();
    }

    /// <summary>
    /// Silences the song and goes back to its start.
    /// </summary>
    public void Stop()
    {
        lock (_sync)
        {
            _playing = false;
            _shownSyllable = int.MinValue;
            RestoreStateAt(TimeSpan.Zero);
        }
        _waveOut?.Stop();
    }

    /// <summary>
    /// Moves to a position within 0..Duration; sounding notes are cut and the programs and
    /// controllers in force there apply. Playing goes on from there.
    /// </summary>
    public void Seek(TimeSpan position)
    {
        lock (_sync)
        {
            RestoreStateAt(TimeSpan.FromTicks(Math.Clamp(position.Ticks, 0, Duration.Ticks)));
            _clock.Restart();
        }
        UpdateLyrics(force: true);
    }

    public void SetVolume(double volume)
    {
        lock (_sync) _volume = Math.Clamp(volume, 0, 1);
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _playing = false;
        }
        _timer?.Dispose();
        _waveOut?.Dispose();
        _midiOut?.Reset();
        _midiOut?.Dispose();
    }

    /// <summary>
    /// Sets the position, resets the output and sends it the programs, controllers and pitch
    /// bends of the events before that position. Called under _sync.
    /// </summary>
    private void RestoreStateAt(TimeSpan position)
    {
        _position = position;
        _nextEvent = _events.FindIndex(e => e.Time >= position);
        if (_nextEvent < 0) _nextEvent = _events.Count;

        _synthesizer?.Reset();
        if (_midiOut is not null)
        {
            _midiOut.Reset();
            for (int channel = 0; channel < 16; channel++)
            {
                _midiOut.Send(0xB0 | channel | 121 << 8); // reset all controllers
                _midiOut.Send(0xC0 | channel);            // program 0
            }
        }

        // Keyed by status byte, and by controller number for control changes: the last value wins.
        var state = new Dictionary<int, int>();
        for (int i = 0; i < _nextEvent; i++)
        {
            int message = _events[i].Message;
            switch (message & 0xF0)
            {
                case 0xB0: state[message & 0xFFFF] = message; break;
                case 0xC0:
                case 0xE0: state[message & 0xFF] = message; break;
            }
        }
        foreach (int message in state.Values)
            Send(message);
    }

    /// <summary>
    /// Sends the events up to the given time and moves the position there. Called under _sync.
    /// </summary>
    private void Advance(TimeSpan to)
    {
        if (to > Duration) to = Duration;
        while (_nextEvent < _events.Count && _events[_nextEvent].Time <= to)
            Send(_events[_nextEvent++].Message);
        _position = to;
    }

    private void Send(int message)
    {
        int status = message & 0xFF, data1 = (message >> 8) & 0x7F, data2 = (message >> 16) & 0x7F;
        if (_synthesizer is not null)
        {
            _synthesizer.ProcessMidiMessage(status & 0x0F, status & 0xF0, data1, data2);
        }
        else if (_midiOut is not null)
        {
            // The MIDI device has no master volume of its own here, so note velocities carry it.
            if ((status & 0xF0) == 0x90 && data2 > 0)
                message = status | data1 << 8 | Math.Max(1, (int)Math.Round(data2 * _volume)) << 16;
            _midiOut.Send(message);
        }
    }

    /// <summary>
    /// Runs every few milliseconds while the player lives: moves the MIDI device's clock on,
    /// reports lyric changes and the natural end.
    /// </summary>
    private void Tick()
    {
        bool ended = false;
        lock (_sync)
        {
            if (!_playing) return;
            if (_synthesizer is null)
            {
                Advance(_position + _clock.Elapsed);
                _clock.Restart();
            }
            if (_position >= Duration)
            {
                _playing = false;
                ended = true;
            }
        }

        UpdateLyrics(force: false);
        if (ended)
        {
            _waveOut?.Stop();
            Raise(() => PlaybackEnded?.Invoke());
        }
    }

    private void UpdateLyrics(bool force)
    {
        MidiLyricUpdate update;
        lock (_sync)
        {
            if (_syllables.Count == 0) return;
            int index = _syllables.FindLastIndex(s => s.Time <= _position);
            if (!force && index == _shownSyllable) return;
            _shownSyllable = index;
            // Before the first syllable its line shows with nothing highlighted.
            var syllable = index < 0 ? (_syllables[0].Time, _syllables[0].Line, Start: 0, Length: 0) : _syllables[index];
            string nextLine = syllable.Line + 1 < _lines.Count ? _lines[syllable.Line + 1] : string.Empty;
            update = new MidiLyricUpdate(_lines[syllable.Line], syllable.Start, syllable.Length, nextLine);
        }
        Raise(() => LyricChanged?.Invoke(update));
    }

    private void Raise(Action raise)
    {
        if (_context is null)
            raise();
        else
            _context.Post(_ => { if (!_disposed) raise(); }, null);
    }

    /// <summary>
    /// Fills the sound device's buffers from the synthesiser, moving the song on as it renders.
    /// </summary>
    private void Render(Span<float> buffer)
    {
        lock (_sync)
        {
            for (int offset = 0; offset < buffer.Length; offset += RenderBlock * 2)
            {
                int frames = Math.Min(RenderBlock, (buffer.Length - offset) / 2);
                if (_playing) Advance(_position + TimeSpan.FromSeconds((double)frames / SampleRate));
                _synthesizer!.Render(_left.AsSpan(0, frames), _right.AsSpan(0, frames));
                for (int i = 0; i < frames; i++)
                {
                    buffer[offset + 2 * i] = (float)(_left[i] * _volume);
                    buffer[offset + 2 * i + 1] = (float)(_right[i] * _volume);
                }
            }
        }
    }

    private sealed class SynthesizerSampleProvider(MidiKaraokePlayer player) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 2);

        public int Read(Span<float> buffer)
        {
            player.Render(buffer);
            return buffer.Length;
        }
    }
}
