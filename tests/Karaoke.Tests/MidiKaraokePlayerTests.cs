/*
 * Builds small MIDI files with NAudio and checks how MidiKaraokePlayer reads them. The checks
 * cover embedded title and artist, total duration across a tempo change, whether lyric text is
 * present, and which line and syllable a seek lands on. WriteMidi puts the tempo map in track 0
 * and the text events and one note in track 1, so the tests differ only in the text events they
 * pass. Tests that need no playback give an empty SoundFont path, and the last test shows that bad
 * SoundFont paths make construction throw.
 */
using LannoFen.Services;
using NAudio.Midi;
using Xunit;

namespace Karaoke.Tests;

public class MidiKaraokePlayerTests : DataFolderTest
{
    /// <summary>
    /// 480 ticks a quarter note: 120 BPM to tick 960 (1 s), then 60 BPM to the end at tick 1920
    /// (2 s more). Track 1 carries the given text events and a note.
    /// </summary>
    private string WriteMidi(string name, MetaEventType textType, params (long Tick, string Text)[] texts)
    {
        // Both tracks are added before any event is placed in them.
        var events = new MidiEventCollection(1, 480);
        events.AddTrack();
        events.AddTrack();
        events.AddEvent(new TextEvent("Track Title", MetaEventType.SequenceTrackName, 0), 0);
        // 500000 µs per quarter note is 120 BPM, so 960 ticks take 2 × 0.5 s = 1 s. From tick 960,
        // 1000000 µs per quarter note makes the last 960 ticks take 2 s.
        events.AddEvent(new TempoEvent(500000, 0), 0);
        events.AddEvent(new TempoEvent(1000000, 960), 0);
        // Both tracks end at tick 1920, which gives the 3 s duration checked later.
        events.AddEvent(new MetaEvent(MetaEventType.EndTrack, 0, 1920), 0);
        foreach ((long tick, string text) in texts)
            events.AddEvent(new TextEvent(text, textType, tick), 1);
        // Note 60 on channel 1 starts at tick 0 and ends with its NoteOff at tick 480.
        events.AddEvent(new NoteOnEvent(0, 1, 60, 100, 480), 1);
        events.AddEvent(new NoteEvent(480, 1, MidiCommandCode.NoteOff, 60, 0), 1);
        events.AddEvent(new MetaEvent(MetaEventType.EndTrack, 0, 1920), 1);
        events.PrepareForExport();
        string path = Path.Combine(Root, name);
        MidiFile.Export(path, events);
        return path;
    }

    [Fact]
    public void ReadEmbeddedMetadata_reads_kar_tags_else_the_track_name_and_survives_a_broken_file()
    {
        // A .kar file carries plain text events. The first two @T entries become title and artist,
        // and the third is not used.
        string kar = WriteMidi("song.kar", MetaEventType.TextEvent, (0, "@KMIDI KARAOKE FILE"), (0, "@TMy Song"), (0, "@TThe Singer"), (0, "@TMore"));
        string mid = WriteMidi("song.mid", MetaEventType.Lyric);
        string broken = WriteFile("broken.mid", "not a MIDI file");

        Assert.Equal(new MidiSongMetadata("My Song", "The Singer"), MidiKaraokePlayer.ReadEmbeddedMetadata(kar));
        // Without @T tags, the title falls back to the track name in track 0 and the artist is
        // null.
        Assert.Equal(new MidiSongMetadata("Track Title", null), MidiKaraokePlayer.ReadEmbeddedMetadata(mid));
        // A file that is not MIDI gives two nulls instead of throwing.
        Assert.Equal(new MidiSongMetadata(null, null), MidiKaraokePlayer.ReadEmbeddedMetadata(broken));
    }

    [Fact]
    public void Duration_follows_the_tempo_map_and_HasLyrics_tells_lyric_or_kar_text_events()
    {
        using var plain = new MidiKaraokePlayer(WriteMidi("plain.mid", MetaEventType.Lyric), "");
        using var kar = new MidiKaraokePlayer(WriteMidi("words.kar", MetaEventType.TextEvent, (0, "@TTitle"), (120, "\\Hel"), (240, "lo")), "");

        // 1 s at 120 BPM plus 2 s at 60 BPM up to tick 1920.
        Assert.Equal(TimeSpan.FromSeconds(3), plain.Duration);
        Assert.False(plain.HasLyrics);
        // Text events other than @T tags make a .kar file report lyrics.
        Assert.True(kar.HasLyrics);
    }

    [Fact]
    public void Seek_reports_the_sung_syllable_of_its_line_and_the_next_line()
    {
        // Lyric times: 0.125 s, 0.25 s, 0.5 s, then 1.0 s and 1.5 s after the tempo change.
        string path = WriteMidi("lyrics.mid", MetaEventType.Lyric,
            (120, "\\Hel"), (240, "lo "), (480, "world\r"), (960, "Sec"), (1200, "ond"));
        // The asserts read the update list right after each Seek, with no synchronization context
        // set.
        SynchronizationContext.SetSynchronizationContext(null);
        using var player = new MidiKaraokePlayer(path, "");
        var updates = new List<MidiLyricUpdate>();
        player.LyricChanged += updates.Add;

        player.Seek(TimeSpan.FromSeconds(0.3));
        Assert.Equal(TimeSpan.FromSeconds(0.3), player.Position);
        // At 0.3 s the latest syllable is "lo " (0.25 s), which starts at index 3 of "Hello world"
        // and is 3 long. The line after it is "Second".
        Assert.Equal(new MidiLyricUpdate("Hello world", 3, 3, "Second"), updates[^1]);

        player.Seek(TimeSpan.FromSeconds(1.6));
        // At 1.6 s the syllable "ond" (1.5 s) starts at index 3 of "Second", and no line follows,
        // so the next text is empty.
        Assert.Equal(new MidiLyricUpdate("Second", 3, 3, ""), updates[^1]);

        player.Seek(TimeSpan.FromSeconds(-1));
        Assert.Equal(TimeSpan.Zero, player.Position);
        // A negative time clamps to zero, before any syllable, so both numbers are 0 while the
        // first line is still shown.
        Assert.Equal(new MidiLyricUpdate("Hello world", 0, 0, "Second"), updates[^1]);

        player.Seek(TimeSpan.FromSeconds(10));
        // A time past the end clamps to Duration.
        Assert.Equal(player.Duration, player.Position);
    }

    [Fact]
    public void A_missing_or_invalid_SoundFont_throws_from_the_constructor()
    {
        string midi = WriteMidi("song.mid", MetaEventType.Lyric);
        string notSoundFont = WriteFile("fake.sf2", "RIFF but not really");

        // A missing SoundFont and a malformed one both fail in the constructor, and any exception
        // type is accepted.
        Assert.ThrowsAny<Exception>(() => new MidiKaraokePlayer(midi, Path.Combine(Root, "missing.sf2")));
        Assert.ThrowsAny<Exception>(() => new MidiKaraokePlayer(midi, notSoundFont));
    }
}
