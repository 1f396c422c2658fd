/*
 * Checks the static lyrics helpers against small files written into the data folder that
 * DataFolderTest supplies through Root and WriteFile. The helpers covered find lyric files beside
 * a media file, parse timed LRC lines, choose the lyrics text a song shows, and read title and
 * artist from tags or from the file name. Each test writes its own files before calling the
 * helper, so the results depend on which files exist at that moment.
 */
using LannoFen.Services;
using Xunit;

namespace Karaoke.Tests;

public class LyricsHelperTests : DataFolderTest
{
    /// <summary>
    /// Shared sample with two tag lines, a line with one timestamp, a line with two timestamps and
    /// an untimed line. The timed lines are out of time order, so sorting shows in the parse test.
    /// </summary>
    private const string Lrc = "[ti:Tagged Title]\n[ar:Tagged Artist]\n[00:05.50]Second line\n[00:01.00][00:09.25]Chorus\nno timestamp\n";

    [Fact]
    public void GetCandidateLyricsFiles_gives_lrc_then_txt_beside_the_media_and_none_for_a_blank_path()
    {
        Assert.Equal(["/songs/a.lrc", "/songs/a.txt"], LyricsHelper.GetCandidateLyricsFiles("/songs/a.mp3"));
        Assert.Empty(LyricsHelper.GetCandidateLyricsFiles(" "));
    }

    [Fact]
    public void ParseLrcEntries_gives_one_entry_per_timestamp_sorted_by_time_and_none_for_plain_text()
    {
        // The appended line reuses 00:05.50, so the expected order shows that entries with equal
        // times keep their file order.
        string lrc = WriteFile("song.lrc", Lrc + "[00:05.50]Same time, later in the file\n");
        string txt = WriteFile("song.txt", "Just words\nMore words\n");

        // Tag lines and the untimed line give no entries, while [00:01.00][00:09.25]Chorus yields
        // one entry at 1 s and one at 9.25 s.
        Assert.Equal(
        [
            (TimeSpan.FromSeconds(1), "Chorus"),
            (TimeSpan.FromSeconds(5.5), "Second line"),
            (TimeSpan.FromSeconds(5.5), "Same time, later in the file"),
            (TimeSpan.FromSeconds(9.25), "Chorus"),
        ], LyricsHelper.ParseLrcEntries(lrc));
        Assert.Empty(LyricsHelper.ParseLrcEntries(txt));
    }

    [Fact]
    public void ResolveForSong_prefers_the_lyrics_file_then_stored_lyrics_then_a_candidate_file()
    {
        string media = Path.Combine(Root, "song.mp3");
        string chosen = WriteFile("chosen.lrc", Lrc);
        // An existing chosen file wins over stored text. Its tags and timestamps are removed,
        // leaving the three lyric lines in file order.
        Assert.Equal("Second line\nChorus\nno timestamp", LyricsHelper.ResolveForSong(media, "Stored", chosen).ReplaceLineEndings("\n"));
        // Here the chosen path does not exist, the stored text is blank and song.txt has not been
        // written yet, so the result is empty.
        Assert.Equal("", LyricsHelper.ResolveForSong(media, " ", "missing.lrc"));

        WriteFile("song.txt", "Beside the song\n");
        // With no chosen file, non-blank stored lyrics beat song.txt. The candidate file is read
        // only when stored is null, and its trailing newline is dropped.
        Assert.Equal("Stored", LyricsHelper.ResolveForSong(media, "Stored", ""));
        Assert.Equal("Beside the song", LyricsHelper.ResolveForSong(media, null, ""));
    }

    [Fact]
    public void ReadSongMetadataForMediaFile_reads_the_tags_of_the_first_existing_candidate()
    {
        string media = Path.Combine(Root, "song.kar");
        Assert.Equal(("", ""), LyricsHelper.ReadSongMetadataForMediaFile(media));

        WriteFile("song.txt", "[ti:From Txt]\n");
        WriteFile("song.lrc", Lrc);
        // The .lrc candidate comes before .txt, so its tags win even though song.txt was written
        // first and has its own title tag.
        Assert.Equal(("Tagged Title", "Tagged Artist"), LyricsHelper.ReadSongMetadataForMediaFile(media));
    }

    [Fact]
    public void File_names_read_as_artist_then_title_or_title_by_artist_or_all_title()
    {
        // The text before the first " - " is the artist, and the rest, including the later hyphen,
        // is the title.
        Assert.Equal(("Song - Part 2", "The Band"), LyricsHelper.ReadFileNameMetadata("/x/The Band - Song - Part 2.kar"));
        Assert.False(LyricsHelper.HasTitleThenArtistFileName("/x/The Band - Song - Part 2.kar"));

        // " BY " marks the title-then-artist form.
        Assert.Equal(("Stand By Me", "Ben"), LyricsHelper.ReadFileNameMetadata("/x/Stand By Me BY Ben.mp3"));
        Assert.True(LyricsHelper.HasTitleThenArtistFileName("/x/Stand By Me BY Ben.mp3"));

        Assert.Equal(("Just A Title", ""), LyricsHelper.ReadFileNameMetadata("/x/Just A Title.mid"));
        Assert.False(LyricsHelper.HasTitleThenArtistFileName("/x/Just A Title.mid"));
    }
}
