/*
 * Keeps a karaoke song library in a SQLite file under the user's local application data folder,
 * with songs, source folders and a key/value table. Each public method opens and disposes its own
 * connection; steps that must succeed together run in one transaction, which is passed to the
 * private helpers. Writes that add or remove songs end by renumbering every song's Code to match
 * its position in title order, so codes are not stable identifiers. Folder membership is decided
 * by comparing full paths case-insensitively, partly in SQL by prefix and partly in C# through
 * NormalizePath, NormalizeFolder and IsWithinFolder. SourceFolders records folders that were
 * synced, and GetImportedFolderSummaries combines it with the parent folders of stored files.
 */
using Microsoft.Data.Sqlite;
using LannoFen.Models;
using System.Globalization;
using System.Text;

namespace LannoFen.Services
{
    /// <summary>
    /// No connection is held between calls, so an instance only carries the database file path.
    /// </summary>
    public class KaraokeDatabase
    {
        /// <summary>
        /// Set once in the constructor and used only to build the connection string.
        /// </summary>
        private readonly string _dbPath;
        private string ConnectionString => "Data Source=" + _dbPath;

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists, and Initialize runs before
        /// any other method, so every later query can rely on the schema.
        /// </summary>
        public KaraokeDatabase()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LannoFen");
            Directory.CreateDirectory(dir);
            _dbPath = Path.Combine(dir, "karaoke.db");
            Initialize();
        }

        /// <summary>
        /// Brings the schema up to date, removes the listed placeholder rows and renumbers codes;
        /// it runs on every construction.
        /// </summary>
        private void Initialize()
        {
            using var con = new SqliteConnection(ConnectionString);
            con.Open();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Songs(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Code TEXT NOT NULL,
    Title TEXT NOT NULL,
    Artist TEXT NOT NULL,
    Category TEXT NOT NULL DEFAULT 'OPM',
    FilePath TEXT NOT NULL DEFAULT '',
    LyricsFilePath TEXT NOT NULL DEFAULT '',
    Lyrics TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS AppMetadata(
    Key TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS SourceFolders(
    Path TEXT PRIMARY KEY
);";
            cmd.ExecuteNonQuery();
            // CREATE TABLE IF NOT EXISTS leaves an existing Songs table as it is, so a table
            // lacking these columns gets them here; the DEFAULT '' also fills them in existing
            // rows.
            EnsureColumn(con, "FilePath", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(con, "LyricsFilePath", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(con, "Lyrics", "TEXT NOT NULL DEFAULT ''");

            // Only rows that match both the title and the artist of one of these pairs are
            // deleted, and this happens each time the database is opened.
            cmd.CommandText = @"DELETE FROM Songs
WHERE (Title = 'Sample Song' AND Artist = 'Sample Artist')
   OR (Title = 'Demo Karaoke' AND Artist = 'Demo Artist');";
            cmd.ExecuteNonQuery();

            // Runs with no transaction, so the update commits on its own.
            RenumberSongCodesByTitle(con, null);
        }

        /// <summary>
        /// Rewrites every Code as the row's 1-based rank by Title, then Artist (both
        /// case-insensitive), then Id as a tie-breaker. Example: rows "bolero"/Id 4, "Anak"/Id 9
        /// and "Bolero"/Id 2 become Anak=1, Bolero(Id 2)=2, bolero(Id 4)=3.
        /// </summary>
        private static void RenumberSongCodesByTitle(SqliteConnection connection, SqliteTransaction? transaction)
        {
            using var cmd = connection.CreateCommand();
            // When the caller holds an open transaction, the command must carry it; null means the
            // statement runs and commits by itself.
            cmd.Transaction = transaction;
            cmd.CommandText = @"WITH RankedSongs AS (
    SELECT Id, ROW_NUMBER() OVER (ORDER BY Title COLLATE NOCASE, Artist COLLATE NOCASE, Id) AS NewCode
    FROM Songs
)
UPDATE Songs
SET Code = (SELECT CAST(NewCode AS TEXT) FROM RankedSongs WHERE RankedSongs.Id = Songs.Id);";
            cmd.ExecuteNonQuery();
        }

        private static void EnsureColumn(SqliteConnection connection, string columnName, string definition)
        {
            // The block scope disposes the reader before the ALTER statement runs on the same
            // connection.
            using (SqliteCommand check = connection.CreateCommand())
            {
                check.CommandText = "PRAGMA table_info(Songs);";
                using SqliteDataReader reader = check.ExecuteReader();
                bool exists = false;
                while (reader.Read())
                {
                    // Column 1 of each table_info row is the column name; the match ignores case,
                    // as SQLite column names do.
                    if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }
                if (exists)
                {
                    return;
                }
            }

            using SqliteCommand alter = connection.CreateCommand();
            // Column names and definitions cannot be bound as parameters, so both are written into
            // the statement text as passed.
            alter.CommandText = $"ALTER TABLE Songs ADD COLUMN {columnName} {definition};";
            alter.ExecuteNonQuery();
        }

        /// <summary>
        /// An empty text returns all songs, and the category "ALL" turns off the category filter.
        /// Rows are mapped field by field in the SELECT column order.
        /// </summary>
        public List<Song> Search(string text, string category)
        {
            using var con = new SqliteConnection(ConnectionString);
            con.Open();

            using var cmd = con.CreateCommand();

            // ORDER BY Title uses the default binary collation, so uppercase titles sort before
            // lowercase ones. This is unlike the case-insensitive order used when renumbering
            // codes.
            cmd.CommandText = @"SELECT Id,Code,Title,Artist,Category,FilePath,LyricsFilePath,Lyrics FROM Songs
WHERE ($q='' OR Code LIKE $like OR Title LIKE $like OR Artist LIKE $like)
  AND ($cat='ALL' OR Category=$cat)
ORDER BY Title;";

            cmd.Parameters.AddWithValue("$q", text);
            // The text is placed between % signs, so any % or _ it contains also acts as a LIKE
            // wildcard. Example: "love" matches code, title or artist "Endless Love".
            cmd.Parameters.AddWithValue("$like", "%" + text + "%");
            cmd.Parameters.AddWithValue("$cat", category);

            using var r = cmd.ExecuteReader();

            var list = new List<Song>();

            while (r.Read())
            {
                list.Add(new Song
                {
                    Id = r.GetInt64(0),
                    Code = r.GetString(1),
                    Title = r.GetString(2),
                    Artist = r.GetString(3),
                    Category = r.GetString(4),
                    FilePath = r.GetString(5),
                    LyricsFilePath = r.GetString(6),
                    Lyrics = r.GetString(7)
                });
            }

            return list;
        }

        /// <summary>
        /// Returns the single best match, or null when no row matches.
        /// </summary>
        public Song? FindByCode(string code)
        {
            using var con = new SqliteConnection(ConnectionString);
            con.Open();

            using var cmd = con.CreateCommand();
            // An exact case-insensitive code match wins. Otherwise an all-digit code whose integer
            // value equals the input also matches, so "007" finds code "7". NOT GLOB '*[^0-9]*'
            // keeps only codes made of digits alone. Ties go to the lowest Id.
            cmd.CommandText = @"SELECT Id,Code,Title,Artist,Category,FilePath,LyricsFilePath,Lyrics
FROM Songs
    WHERE Code = $code COLLATE NOCASE
        OR (Code <> '' AND Code NOT GLOB '*[^0-9]*'
             AND CAST(Code AS INTEGER) = CAST($code AS INTEGER))
    ORDER BY CASE WHEN Code = $code COLLATE NOCASE THEN 0 ELSE 1 END, Id
LIMIT 1;";
            cmd.Parameters.AddWithValue("$code", code);

            using var r = cmd.ExecuteReader();
            return r.Read() ? new Song
            {
                Id = r.GetInt64(0),
                Code = r.GetString(1),
                Title = r.GetString(2),
                Artist = r.GetString(3),
                Category = r.GetString(4),
                FilePath = r.GetString(5),
                LyricsFilePath = r.GetString(6),
                Lyrics = r.GetString(7),
            } : null;
        }

        /// <summary>
        /// Opens its own connection and formats the number with the invariant culture.
        /// </summary>
        public string GetNextSongCode()
        {
            using var con = new SqliteConnection(ConnectionString);
            con.Open();

            return GetNextSongCode(con, null).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Takes the largest all-digit code plus one, or 1 when there is none. Example: codes "1",
        /// "2" and "5" give 6.
        /// </summary>
        private static long GetNextSongCode(SqliteConnection connection, SqliteTransaction? transaction)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"SELECT COALESCE(MAX(CAST(Code AS INTEGER)), 0) + 1
FROM Songs
WHERE Code <> '' AND Code NOT GLOB '*[^0-9]*';";
            return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        public void Add(Song s)
        {
            Add(s, null, null);
        }

        /// <summary>
        /// Works either on a caller's connection and transaction or on one it opens and disposes
        /// itself.
        /// </summary>
        private void Add(Song s, SqliteConnection? existingConnection, SqliteTransaction? transaction)
        {
            // When a connection is supplied, ownedConnection stays null; a using declaration on
            // null disposes nothing, and the caller's connection is left open.
            using var ownedConnection = existingConnection == null ? new SqliteConnection(ConnectionString) : null;
            SqliteConnection con = existingConnection ?? ownedConnection!;

            if (existingConnection == null)
            {
                con.Open();
            }

            // The code written back to s is taken before the insert and renumbering. Example: with
            // one song "B" at code 1, adding "A" stores code "2" here, then renumbering makes A=1
            // and B=2, while s.Code still reads "2".
            s.Code = GetNextSongCode(con, transaction).ToString(CultureInfo.InvariantCulture);

            using var cmd = con.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = @"INSERT INTO Songs(Code,Title,Artist,Category,FilePath,LyricsFilePath,Lyrics) VALUES($code,$title,$artist,$cat,$file,$lyricsFile,$lyrics)";

            cmd.Parameters.AddWithValue("$code", s.Code);
            cmd.Parameters.AddWithValue("$title", s.Title);
            cmd.Parameters.AddWithValue("$artist", s.Artist);
            cmd.Parameters.AddWithValue("$cat", s.Category);
            cmd.Parameters.AddWithValue("$file", s.FilePath);
            cmd.Parameters.AddWithValue("$lyricsFile", s.LyricsFilePath);
            cmd.Parameters.AddWithValue("$lyrics", s.Lyrics);

            cmd.ExecuteNonQuery();
            RenumberSongCodesByTitle(con, transaction);
        }

        /// <summary>
        /// Removes one folder's songs and its source-folder entries through the batched
        /// RemoveFolders path, without progress reporting.
        /// </summary>
        public int RemoveFolder(string folderPath)
        {
            return RemoveFolders(new[] { folderPath });
        }

        /// <summary>
        /// Removes library rows that point at the given file.
        /// </summary>
        public int RemoveSongsByFilePath(string filePath)
        {
            // Blank input returns 0 before any database work.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return 0;
            }

            return RemoveSongsByFilePaths(new[] { filePath });
        }

        /// <summary>Removes library rows pointing at any of the given paths.</summary>
        public int RemoveSongsByFilePaths(IEnumerable<string> filePaths)
        {
            // Blank entries are dropped, and each path is made absolute with GetFullPath and
            // de-duplicated ignoring case. A trailing separator is kept, unlike NormalizePath, so
            // the path must match the stored FilePath text exactly, apart from ASCII case.
            List<string> normalizedPaths = filePaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (normalizedPaths.Count == 0)
            {
                return 0;
            }

            using var con = new SqliteConnection(ConnectionString);
            con.Open();
            using SqliteTransaction tx = con.BeginTransaction();

            using (SqliteCommand prepareTable = con.CreateCommand())
            {
                prepareTable.Transaction = tx;
                // Temp tables exist only for this connection; dropping first guarantees an empty
                // table for this call.
                prepareTable.CommandText = "DROP TABLE IF EXISTS temp.PathsToDelete; CREATE TEMP TABLE PathsToDelete(Path TEXT PRIMARY KEY COLLATE NOCASE);";
                prepareTable.ExecuteNonQuery();
            }

            using (SqliteCommand insertPath = con.CreateCommand())
            {
                insertPath.Transaction = tx;
                // The NOCASE primary key together with OR IGNORE skips a path that differs from
                // one already inserted only in ASCII case.
                insertPath.CommandText = "INSERT OR IGNORE INTO PathsToDelete(Path) VALUES($path);";
                SqliteParameter pathParam = insertPath.Parameters.Add("$path", SqliteType.Text);
                foreach (string path in normalizedPaths)
                {
                    pathParam.Value = path;
                    insertPath.ExecuteNonQuery();
                }
            }

            using SqliteCommand cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"DELETE FROM Songs WHERE EXISTS (SELECT 1 FROM PathsToDelete p WHERE Songs.FilePath = p.Path COLLATE NOCASE);";
            // Counts deleted rows, which can exceed the number of paths when several rows share
            // one FilePath.
            int removed = cmd.ExecuteNonQuery();

            using (SqliteCommand cleanupTable = con.CreateCommand())
            {
                cleanupTable.Transaction = tx;
                cleanupTable.CommandText = "DROP TABLE temp.PathsToDelete;";
                cleanupTable.ExecuteNonQuery();
            }

            // Codes are only renumbered when something was deleted. The temp table is dropped and
            // the deletions committed together.
            if (removed > 0)
            {
                RenumberSongCodesByTitle(con, tx);
            }

            tx.Commit();
            return removed;
        }

        /// <summary>
        /// Starts from the stored source folders, then adds the parent folder of each stored file
        /// not already inside a listed folder. Each folder is returned with the number of stored
        /// files within it or its subfolders.
        /// </summary>
        public List<(string Folder, int Count)> GetImportedFolderSummaries()
        {
            using var con = new SqliteConnection(ConnectionString);
            con.Open();

            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var songPaths = new List<string>();

            using (SqliteCommand sourceCmd = con.CreateCommand())
            {
                sourceCmd.CommandText = "SELECT Path FROM SourceFolders;";
                using SqliteDataReader sourceReader = sourceCmd.ExecuteReader();
                while (sourceReader.Read())
                {
                    string sourcePath = sourceReader.GetString(0);
                    if (!string.IsNullOrWhiteSpace(sourcePath))
                    {
                        folders.Add(NormalizePath(sourcePath));
                    }
                }
            }

            using (SqliteCommand songCmd = con.CreateCommand())
            {
                songCmd.CommandText = "SELECT FilePath FROM Songs WHERE FilePath <> '';";
                using SqliteDataReader songReader = songCmd.ExecuteReader();
                while (songReader.Read())
                {
                    string songPath = songReader.GetString(0);
                    songPaths.Add(songPath);

                    string? parent = Path.GetDirectoryName(songPath);
                    // A file under an already listed folder adds nothing. Example: with C:\Music
                    // listed, C:\Music\Pop\a.mp3 is skipped and D:\x\b.mp3 adds D:\x. Entries are
                    // added during the loop, so later files are checked against them too.
                    if (!string.IsNullOrWhiteSpace(parent)
                        && !folders.Any(root => IsWithinFolder(parent, NormalizeFolder(root))))
                    {
                        folders.Add(NormalizePath(parent));
                    }
                }
            }

            // Counts are computed per entry, so when both a folder and one of its subfolders are
            // listed, a song in the subfolder is counted under each.
            return folders
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .Select(folder => (folder, songPaths.Count(path => IsWithinFolder(path, NormalizeFolder(folder)))))
                .ToList();
        }

        /// <summary>
        /// Removes song rows whose FilePath is under any of the given root folders, and drops those root paths
        /// from the imported-folder list.
        /// </summary>
        public int RemoveFolders(IEnumerable<string> folderPaths, IProgress<(int Done, int Total, string Message)>? progress = null)
        {
            // Each folder becomes an absolute path ending in one separator, so the SQL prefix test
            // below cannot match a sibling such as C:\Music2 for C:\Music\.
            List<string> normalizedFolders = folderPaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(NormalizeFolder)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // An empty list returns 0 before any SQL is built, since it would give an empty WHERE
            // condition.
            if (normalizedFolders.Count == 0)
            {
                return 0;
            }

            using var con = new SqliteConnection(ConnectionString);
            con.Open();
            using SqliteTransaction tx = con.BeginTransaction();

            using (SqliteCommand prepare = con.CreateCommand())
            {
                prepare.Transaction = tx;
                // The Ids to delete are collected first, so the total is known before deleting and
                // progress can be reported in batches.
                prepare.CommandText = "DROP TABLE IF EXISTS temp.FolderSongsToDelete; CREATE TEMP TABLE FolderSongsToDelete(Id INTEGER PRIMARY KEY, Processed INTEGER NOT NULL DEFAULT 0);";
                prepare.ExecuteNonQuery();
            }

            using (SqliteCommand collect = con.CreateCommand())
            {
                collect.Transaction = tx;
                // Prefix match only: every FilePath beginning with the folder plus separator,
                // ignoring ASCII case.
                string folderCondition = BuildFolderCondition(collect, normalizedFolders, "FilePath", includeExactMatch: false);
                collect.CommandText = $"INSERT INTO FolderSongsToDelete(Id) SELECT Id FROM Songs WHERE ({folderCondition});";
                collect.ExecuteNonQuery();
            }

            int total;
            using (SqliteCommand countCommand = con.CreateCommand())
            {
                countCommand.Transaction = tx;
                countCommand.CommandText = "SELECT COUNT(*) FROM FolderSongsToDelete;";
                total = Convert.ToInt32(countCommand.ExecuteScalar(), CultureInfo.InvariantCulture);
            }

            // The total adds one step per folder and is at least 1, so the reported total is never
            // zero even when no song matches.
            int progressTotal = Math.Max(1, total + normalizedFolders.Count);
            progress?.Report((0, progressTotal, $"Preparing to remove {total:N0} songs from {normalizedFolders.Count} folders..."));

            int removed = 0;
            // The loop ends when the removed count reaches the total, or when a batch deletes
            // nothing.
            while (removed < total)
            {
                using SqliteCommand deleteBatch = con.CreateCommand();
                deleteBatch.Transaction = tx;
                // Deletes up to 250 Songs rows whose Ids are still unprocessed; the temp table
                // keeps its rows.
                deleteBatch.CommandText = @"DELETE FROM Songs WHERE Id IN (SELECT Id FROM FolderSongsToDelete WHERE Processed = 0 LIMIT 250);";
                int batchRemoved = deleteBatch.ExecuteNonQuery();
                if (batchRemoved == 0)
                {
                    break;
                }

                removed += batchRemoved;

                using SqliteCommand markBatch = con.CreateCommand();
                markBatch.Transaction = tx;
                // Flags up to 250 unprocessed Ids as processed, so the next batch moves on to
                // other Ids.
                markBatch.CommandText = @"UPDATE FolderSongsToDelete SET Processed = 1 WHERE Id IN (SELECT Id FROM FolderSongsToDelete WHERE Processed = 0 LIMIT 250);";
                markBatch.ExecuteNonQuery();
                progress?.Report((removed, progressTotal, $"Removed {removed:N0} / {total:N0} songs..."));
            }

            using (SqliteCommand finalDelete = con.CreateCommand())
            {
                finalDelete.Transaction = tx;
                // Deletes any listed Id still present in Songs after the loop; rows removed here
                // are not added to removed or to the progress count.
                finalDelete.CommandText = @"DELETE FROM Songs WHERE Id IN (SELECT Id FROM FolderSongsToDelete);";
                finalDelete.ExecuteNonQuery();
            }

            using (SqliteCommand cleanup = con.CreateCommand())
            {
                cleanup.Transaction = tx;
                cleanup.CommandText = "DROP TABLE temp.FolderSongsToDelete;";
                cleanup.ExecuteNonQuery();
            }

            // Together with the exact match, the prefix test also removes source folders stored
            // under a removed folder. Example: removing C:\Music\ deletes "C:\Music" and
            // "C:\Music\Pop".
            using (SqliteCommand deleteRoots = con.CreateCommand())
            {
                deleteRoots.Transaction = tx;
                // Exact matching is needed here because SourceFolders stores each folder other than
                // a root without its trailing separator, which the prefix test alone would miss.
                deleteRoots.CommandText = BuildFolderDeleteCommand(deleteRoots, normalizedFolders, "Path", includeExactMatch: true);
                deleteRoots.ExecuteNonQuery();
            }

            // Renumbering, the temp table drop and all deletions commit together. If anything
            // throws first, disposing the transaction undoes them.
            if (removed > 0)
            {
                RenumberSongCodesByTitle(con, tx);
            }

            tx.Commit();
            // The final report sets done equal to total, although the per-folder steps were never
            // reported one by one.
            progress?.Report((progressTotal, progressTotal, $"Done: removed {removed:N0} songs from {normalizedFolders.Count} folders in the library."));
            return removed;
        }

        /// <summary>
        /// Picks the table from the column name: "FilePath" targets Songs, and any other name
        /// targets SourceFolders.
        /// </summary>
        private static string BuildFolderDeleteCommand(SqliteCommand command, IReadOnlyList<string> folders, string column, bool includeExactMatch)
        {
            string condition = BuildFolderCondition(command, folders, column, includeExactMatch);
            string table = column == "FilePath" ? "Songs" : "SourceFolders";
            return $"DELETE FROM {table} WHERE ({condition});";
        }

        /// <summary>
        /// Builds an OR of conditions and binds one parameter per folder onto command. Parameter
        /// names restart at $folder0 on each call, so each command should receive only one
        /// condition.
        /// </summary>
        private static string BuildFolderCondition(
            SqliteCommand command,
            IReadOnlyList<string> folders,
            string column,
            bool includeExactMatch)
        {
            var parts = new List<string>(folders.Count * (includeExactMatch ? 2 : 1));
            for (int i = 0; i < folders.Count; i++)
            {
                string folderParam = "$folder" + i;
                command.Parameters.AddWithValue(folderParam, folders[i]);
                // Compares the first length(folder) characters of the column with the folder,
                // ignoring ASCII case, which works as a case-insensitive starts-with test.
                parts.Add($"substr({column}, 1, length({folderParam})) = {folderParam} COLLATE NOCASE");

                if (includeExactMatch)
                {
                    string exactParam = "$exact" + i;
                    // The exact form is the folder with its trailing separator trimmed. Example:
                    // for "C:\Music\" the clauses are a prefix test on "C:\Music\" OR Path =
                    // "C:\Music".
                    command.Parameters.AddWithValue(exactParam, Path.TrimEndingDirectorySeparator(folders[i]));
                    parts.Add($"{column} = {exactParam} COLLATE NOCASE");
                }
            }

            // An empty folder list yields an empty string, which is why callers return early on
            // empty input.
            return string.Join(" OR ", parts);
        }

        /// <summary>
        /// After a fresh folder scan, removes rows under <paramref name="folderPath"/> that the scan no longer found,
        /// updates rows that were found again and inserts new ones.
        /// Also remembers <paramref name="folderPath"/> in the imported-folder list.
        /// </summary>
        public (int Added, int Removed) SyncFolder(string folderPath, IEnumerable<Song> scannedSongs)
        {
            // Trailing-separator form, used both for the SourceFolders entry and for all
            // membership checks below.
            var folder = NormalizeFolder(folderPath);
            // Scanned songs outside the folder are ignored. For songs that share a normalized
            // path, only the first in scan order is kept.
            List<Song> songsInFolder = scannedSongs
                .Where(song => IsWithinFolder(song.FilePath, folder))
                .GroupBy(song => NormalizePath(song.FilePath), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            HashSet<string> scannedPaths = songsInFolder
                .Select(song => NormalizePath(song.FilePath))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            using var con = new SqliteConnection(ConnectionString);
            con.Open();
            using SqliteTransaction tx = con.BeginTransaction();

            using (SqliteCommand rememberFolder = con.CreateCommand())
            {
                rememberFolder.Transaction = tx;
                rememberFolder.CommandText = "INSERT OR IGNORE INTO SourceFolders(Path) VALUES($path);";
                // Stored without the trailing separator, except for a root such as "C:\", which the
                // exact match in RemoveFolders depends on.
                rememberFolder.Parameters.AddWithValue("$path", Path.TrimEndingDirectorySeparator(folder));
                rememberFolder.ExecuteNonQuery();
            }

            // Existing rows under the folder, grouped by normalized path; read inside the
            // transaction after the folder insert.
            Dictionary<string, List<long>> rows = GetFolderSongIdsByPath(con, tx, folder);
            List<long> rowsToRemove = rows
                .Where(entry => !scannedPaths.Contains(entry.Key))
                .SelectMany(entry => entry.Value)
                .ToList();
            // For each path the scan found again, every row but the first listed is a duplicate
            // and is removed; the first one is kept and updated below.
            foreach (KeyValuePair<string, List<long>> duplicateGroup in rows.Where(entry => scannedPaths.Contains(entry.Key)))
            {
                rowsToRemove.AddRange(duplicateGroup.Value.Skip(1));
            }

            using SqliteCommand remove = con.CreateCommand();
            remove.Transaction = tx;
            // One parameterized statement is reused with a new Id value for each deletion.
            remove.CommandText = "DELETE FROM Songs WHERE Id = $id;";
            SqliteParameter idParam = remove.Parameters.Add("$id", SqliteType.Integer);
            foreach (long id in rowsToRemove)
            {
                idParam.Value = id;
                remove.ExecuteNonQuery();
            }

            // Read after the deletions, so new codes continue from the largest remaining numeric
            // code; renumbering replaces them at the end anyway.
            long nextCode = GetNextSongCode(con, tx);
            int added = 0;
            foreach (Song song in songsInFolder)
            {
                string normalizedPath = NormalizePath(song.FilePath);
                // A path that already has rows updates the kept row instead of inserting, so
                // rescanning a folder does not duplicate songs.
                if (rows.TryGetValue(normalizedPath, out var existingRows))
                {
                    using SqliteCommand update = con.CreateCommand();
                    update.Transaction = tx;
                    // Every CASE expression reads the row's values from before this update,
                    // including the Artist = 'Imported' test in Title. Title is replaced when the
                    // flags say it came from text metadata or from a title-artist file name, or
                    // when the stored title looks like a placeholder: the artist is 'Imported',
                    // the title equals the file name or Code, or it is wrapped in parentheses.
                    // Empty scanned values never overwrite. Example: stored Title "Track01" for
                    // Track01.mp3 becomes scanned "Dahil Sa Iyo". Category and FilePath are never
                    // changed.
                    update.CommandText = @"UPDATE Songs
SET Title = CASE
        WHEN $titleFromText = 1 AND $title <> '' THEN $title
        WHEN $titleFromTitleArtistFileName = 1 AND $title <> '' THEN $title
        WHEN $title <> '' AND (Artist = 'Imported' OR
            Title = $fileName COLLATE NOCASE
            OR Title = Code
            OR Title GLOB '(*)') THEN $title
        ELSE Title
    END,
    Artist = CASE
        WHEN $artistFromText = 1 AND $artist <> '' THEN $artist
        WHEN $artistFromTitleArtistFileName = 1 AND $artist <> '' THEN $artist
        WHEN Artist = 'Imported' AND $artist <> '' THEN $artist
        ELSE Artist
    END,
    LyricsFilePath = CASE WHEN $lyricsFile <> '' THEN $lyricsFile ELSE LyricsFilePath END,
    Lyrics = CASE WHEN $lyrics <> '' THEN $lyrics ELSE Lyrics END
WHERE Id = $id;";
                    update.Parameters.AddWithValue("$title", song.Title);
                    update.Parameters.AddWithValue("$titleFromText", song.TitleFromTextMetadata ? 1 : 0);
                    update.Parameters.AddWithValue("$titleFromTitleArtistFileName", song.TitleArtistOrderFromFileName ? 1 : 0);
                    update.Parameters.AddWithValue("$fileName", Path.GetFileNameWithoutExtension(normalizedPath));
                    update.Parameters.AddWithValue("$artist", song.Artist);
                    update.Parameters.AddWithValue("$artistFromText", song.ArtistFromTextMetadata ? 1 : 0);
                    update.Parameters.AddWithValue("$artistFromTitleArtistFileName", song.TitleArtistOrderFromFileName ? 1 : 0);
                    update.Parameters.AddWithValue("$lyricsFile", song.LyricsFilePath);
                    update.Parameters.AddWithValue("$lyrics", song.Lyrics);
                    // existingRows[0] is the row not queued for removal, since only the rows after
                    // it were removed.
                    update.Parameters.AddWithValue("$id", existingRows[0]);
                    update.ExecuteNonQuery();
                    continue;
                }

                using SqliteCommand insert = con.CreateCommand();
                insert.Transaction = tx;
                insert.CommandText = @"INSERT INTO Songs(Code,Title,Artist,Category,FilePath,LyricsFilePath,Lyrics)
VALUES($code,$title,$artist,$category,$file,$lyricsFile,$lyrics);";
                // Post-increment gives each inserted song the next number in turn.
                insert.Parameters.AddWithValue("$code", (nextCode++).ToString(CultureInfo.InvariantCulture));
                insert.Parameters.AddWithValue("$title", song.Title);
                insert.Parameters.AddWithValue("$artist", song.Artist);
                insert.Parameters.AddWithValue("$category", song.Category);
                // The normalized path is stored, which lets later syncs and GetFolderSongIdsByPath
                // match it.
                insert.Parameters.AddWithValue("$file", normalizedPath);
                insert.Parameters.AddWithValue("$lyricsFile", song.LyricsFilePath);
                insert.Parameters.AddWithValue("$lyrics", song.Lyrics);
                added += insert.ExecuteNonQuery();
            }

            // Runs even when nothing was added or removed, then commits the folder entry,
            // deletions, updates and inserts together.
            RenumberSongCodesByTitle(con, tx);
            tx.Commit();
            // Removed counts every deleted Id, including duplicate rows whose path is still
            // present.
            return (added, rowsToRemove.Count);
        }

        /// <summary>
        /// Flattens the per-path Id lists into one list of every song row under the folder.
        /// </summary>
        private static List<long> GetFolderSongIds(SqliteConnection connection, SqliteTransaction transaction, string folder)
        {
            return GetFolderSongIdsByPath(connection, transaction, folder)
                .Values
                .SelectMany(ids => ids)
                .ToList();
        }

        /// <summary>
        /// Reads every row with a non-empty FilePath and filters in C#, because membership depends
        /// on path normalization done by .NET. The Id lists keep the order the reader returns them.
        /// </summary>
        private static Dictionary<string, List<long>> GetFolderSongIdsByPath(SqliteConnection connection, SqliteTransaction transaction, string folder)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT Id, FilePath FROM Songs WHERE FilePath <> '';";

            using SqliteDataReader reader = command.ExecuteReader();
            var rows = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                string filePath = reader.GetString(1);
                if (!IsWithinFolder(filePath, folder))
                {
                    continue;
                }

                string normalizedPath = NormalizePath(filePath);
                if (!rows.TryGetValue(normalizedPath, out List<long>? ids))
                {
                    ids = new List<long>();
                    rows.Add(normalizedPath, ids);
                }
                ids.Add(reader.GetInt64(0));
            }

            return rows;
        }

        /// <summary>
        /// Returns the full path with exactly one trailing separator. Example: "C:\Music" and
        /// "C:\Music\" both give "C:\Music\", and "C:\" stays "C:\".
        /// </summary>
        private static string NormalizeFolder(string path)
        {
            string fullPath = NormalizePath(path);
            return fullPath.EndsWith(Path.DirectorySeparatorChar)
                ? fullPath
                : fullPath + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Makes the path absolute, resolving relative parts against the current directory, and
        /// trims a trailing separator except at a root. Example: "C:\Music\Pop\..\" gives
        /// "C:\Music".
        /// </summary>
        private static string NormalizePath(string path)
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }

        /// <summary>
        /// True when filePath is the folder itself or lies anywhere beneath it, ignoring case.
        /// Blank paths and paths that fail to normalize give false.
        /// </summary>
        private static bool IsWithinFolder(string filePath, string normalizedFolder)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return false;
            }

            try
            {
                string full = NormalizePath(filePath);
                string folder = NormalizePath(normalizedFolder);
                // The folder itself counts as inside, so a path equal to the folder matches.
                if (string.Equals(full, folder, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // The separator is appended before the prefix test, so C:\Music2\a.mp3 is not
                // inside C:\Music.
                string prefix = folder.EndsWith(Path.DirectorySeparatorChar)
                    ? folder
                    : folder + Path.DirectorySeparatorChar;
                return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any exception from path normalization is treated as not inside.
                return false;
            }
        }
    }
}
