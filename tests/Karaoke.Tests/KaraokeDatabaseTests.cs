/*
 * Runs KaraokeDatabase against a fresh database in a temporary data folder. The tests cover
 * search, code numbering, folder sync, folder summaries and removal. After adds and removals,
 * codes run 1, 2, 3… in title order regardless of case, so the expected codes depend on the full
 * set of titles.
 */
using LannoFen.Models;
using LannoFen.Services;
using Xunit;

namespace Karaoke.Tests;

public class KaraokeDatabaseTests : DataFolderTest
{
    private string SongPath(string relativePath) => Path.Combine(Root, relativePath);

    /// <summary>
    /// ToDictionary throws on duplicate titles, so every fixture uses distinct titles.
    /// </summary>
    private static Dictionary<string, string> CodesByTitle(KaraokeDatabase db) =>
        db.Search("", "ALL").ToDictionary(song => song.Title, song => song.Code);

    /// <summary>
    /// The songs are added out of title order, so the resulting codes show the renumbering.
    /// </summary>
    private static KaraokeDatabase LibraryOfThree()
    {
        var db = new KaraokeDatabase();
        db.Add(new Song { Title = "Zebra", Artist = "Ann" });
        db.Add(new Song { Title = "apple", Artist = "Bob", Category = "Pop" });
        db.Add(new Song { Title = "Mango", Artist = "Zed" });
        return db;
    }

    [Fact]
    public void Add_then_Search_matches_code_title_or_artist_within_a_category_and_renumbers_by_title()
    {
        KaraokeDatabase db = LibraryOfThree();

        // Lower-case "apple" comes first, so the ordering ignores case.
        Assert.Equal(new Dictionary<string, string> { ["apple"] = "1", ["Mango"] = "2", ["Zebra"] = "3" }, CodesByTitle(db));
        // "ze" matches Zebra through its title and Mango through its artist, Zed.
        Assert.Equal(["Mango", "Zebra"], db.Search("ze", "ALL").Select(song => song.Title).Order());
        Assert.Equal(["apple"], db.Search("1", "ALL").Select(song => song.Title));
        Assert.Equal(["apple"], db.Search("", "Pop").Select(song => song.Title));
        // The text and the category must both match.
        Assert.Empty(db.Search("ze", "Pop"));
    }

    [Fact]
    public void FindByCode_matches_the_code_by_number_and_GetNextSongCode_follows_the_largest()
    {
        KaraokeDatabase db = LibraryOfThree();

        Assert.Equal("Mango", db.FindByCode("2")?.Title);
        // "002" finds code "2", so codes are compared as numbers; non-numeric text finds nothing.
        Assert.Equal("Mango", db.FindByCode("002")?.Title);
        Assert.Null(db.FindByCode("99"));
        Assert.Null(db.FindByCode("abc"));
        // The next code is the largest code plus one: 3 + 1.
        Assert.Equal("4", db.GetNextSongCode());
    }

    [Fact]
    public void SyncFolder_adds_updates_and_removes_rows_under_the_folder_only()
    {
        var db = new KaraokeDatabase();
        string folder = SongPath("Music");
        // Setup: two rows share a.mp3, "Gone" has no scanned file, and "Elsewhere" lies outside
        // the synced folder.
        db.Add(new Song { Title = "Custom", Artist = "Singer", FilePath = SongPath("Music/a.mp3") });
        db.Add(new Song { Title = "Duplicate", Artist = "Singer", FilePath = SongPath("Music/a.mp3") });
        db.Add(new Song { Title = "b", Artist = "Imported", FilePath = SongPath("Music/b.mp3") });
        db.Add(new Song { Title = "Custom C", Artist = "Singer C", FilePath = SongPath("Music/c.mp3") });
        db.Add(new Song { Title = "Gone", Artist = "Singer", FilePath = SongPath("Music/gone.mp3") });
        db.Add(new Song { Title = "Elsewhere", Artist = "Singer", FilePath = SongPath("Other/x.mp3") });

        (int added, int removed) = db.SyncFolder(folder,
        [
            new Song { Title = "Scanned A", Artist = "Scanned", FilePath = SongPath("Music/a.mp3") },
            new Song { Title = "Real B", Artist = "Artist B", FilePath = SongPath("Music/b.mp3") },
            new Song { Title = "Tagged C", Artist = "Untagged", TitleFromTextMetadata = true, FilePath = SongPath("Music/c.mp3") },
            new Song { Title = "New D", Artist = "Artist D", FilePath = SongPath("Music/d.mp3") },
            new Song { Title = "Outside", Artist = "Artist", FilePath = SongPath("Other/y.mp3") },
        ]);

        // One song is added (d.mp3) and two are removed: the duplicate a.mp3 row and gone.mp3.
        // y.mp3 is outside the folder and is ignored.
        Assert.Equal((1, 2), (added, removed));
        List<Song> songs = db.Search("", "ALL");
        // The "Custom" row keeps its own title and artist. The "b/Imported" row takes the scanned
        // values. The c.mp3 row takes only the scanned title and keeps its artist. "Elsewhere" is
        // untouched.
        Assert.Equal(
            ["Custom|Singer", "Elsewhere|Singer", "New D|Artist D", "Real B|Artist B", "Tagged C|Singer C"],
            songs.Select(song => song.Title + "|" + song.Artist).Order());
        Assert.Equal(["1", "2", "3", "4", "5"], songs.Select(song => song.Code).Order());
        Assert.Contains((folder, 4), db.GetImportedFolderSummaries());
    }

    [Fact]
    public void GetImportedFolderSummaries_lists_remembered_folders_and_the_parent_of_a_song_outside_them()
    {
        var db = new KaraokeDatabase();
        db.SyncFolder(SongPath("Music"),
        [
            new Song { Title = "One", Artist = "A", FilePath = SongPath("Music/one.mp3") },
            new Song { Title = "Two", Artist = "A", FilePath = SongPath("Music/sub/two.mp3") },
        ]);
        db.Add(new Song { Title = "Loose", Artist = "B", FilePath = SongPath("Loose/loose.mp3") });

        // A song outside every synced folder is listed under its parent folder. Music counts its
        // subfolder song, and entries are ordered by path.
        Assert.Equal([(SongPath("Loose"), 1), (SongPath("Music"), 2)], db.GetImportedFolderSummaries());
    }

    [Fact]
    public void RemoveFolders_removes_songs_and_folder_rows_but_not_a_sibling_folder()
    {
        var db = new KaraokeDatabase();
        db.SyncFolder(SongPath("Music"),
        [
            new Song { Title = "One", Artist = "A", FilePath = SongPath("Music/one.mp3") },
            new Song { Title = "Two", Artist = "A", FilePath = SongPath("Music/two.mp3") },
        ]);
        db.SyncFolder(SongPath("Music2"), [new Song { Title = "Zed", Artist = "A", FilePath = SongPath("Music2/zed.mp3") }]);
        var progress = new ProgressLog<(int Done, int Total, string Message)>();

        // Music2 survives even though its path starts with "Music".
        int removed = db.RemoveFolders([SongPath("Music")], progress);

        Assert.Equal(2, removed);
        Assert.Equal(new Dictionary<string, string> { ["Zed"] = "1" }, CodesByTitle(db));
        Assert.Equal([(SongPath("Music2"), 1)], db.GetImportedFolderSummaries());
        // Progress reports run from 0 of 3 to 3 of 3.
        Assert.Equal((0, 3), (progress.Reports[0].Done, progress.Reports[0].Total));
        Assert.Equal((3, 3), (progress.Reports[^1].Done, progress.Reports[^1].Total));

        string driveRoot = Path.GetPathRoot(Root)!;
        // After the drive root is synced, its summary shows one song and Music2 stays listed with
        // 0. Removing the drive root then clears every summary, including Music2, which lies below
        // it.
        db.SyncFolder(driveRoot, [new Song { Title = "Top", Artist = "A", FilePath = SongPath("top.mp3") }]);
        Assert.Equal([(driveRoot, 1), (SongPath("Music2"), 0)], db.GetImportedFolderSummaries());
        db.RemoveFolders([driveRoot]);
        Assert.Empty(db.GetImportedFolderSummaries());
    }

    [Fact]
    public void RemoveSongsByFilePaths_matches_the_exact_path_without_regard_to_case_and_ignores_blanks()
    {
        var db = new KaraokeDatabase();
        db.Add(new Song { Title = "A", Artist = "X", FilePath = SongPath("a.mp3") });
        db.Add(new Song { Title = "B", Artist = "X", FilePath = SongPath("b.mp3") });

        // The upper-cased path still matches, and the blank entries are skipped, so exactly one
        // row is removed.
        Assert.Equal(1, db.RemoveSongsByFilePaths([SongPath("a.mp3").ToUpperInvariant(), "", "  "]));
        // A path without the extension does not match b.mp3: matching is by whole path, not by
        // prefix.
        Assert.Equal(0, db.RemoveSongsByFilePaths([SongPath("b"), " "]));
        Assert.Equal(new Dictionary<string, string> { ["B"] = "1" }, CodesByTitle(db));
    }
}
