/*
 * Holds one song's catalog fields, its queue place and where its text came from, plus a numeric
 * form of its code for ordering.
 */
namespace LannoFen.Models
{
    public class Song
    {
        public long Id { get; set; }
        public string Code { get; set; } = "";
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        /// <summary>
        /// 1-based place in the reserved-song queue.
        /// </summary>
        public int Position { get; set; }
        public string Category { get; set; } = "OPM";
        public string FilePath { get; set; } = "";
        public string LyricsFilePath { get; set; } = "";
        public string Lyrics { get; set; } = ""; // full text

        public bool TitleFromTextMetadata { get; set; }

        public bool ArtistFromTextMetadata { get; set; }

        public bool TitleArtistOrderFromFileName { get; set; }

        public long NumericCode
        {
            get
            {
                // Parses the code as a whole number, so "00123" gives 123 and "-5" gives -5, while
                // "A12" or an empty code fails and falls through.
                if (long.TryParse(Code, out long n)) return n;
                return long.MaxValue; // non-numeric codes sort to end
            }
        }

        /// <summary>
        /// Gives one display line, such as "123  Title — Artist", with two spaces after the code.
        /// </summary>
        public override string ToString() => $"{Code}  {Title} — {Artist}";
    }
}
