namespace LannoFen.Services;

/// <summary>
/// Title and Artist may be null, so callers must handle their absence.
/// </summary>
public sealed record MidiSongMetadata(string? Title, string? Artist);

/// <summary>
/// Highlight covers HighlightLength characters of CurrentLine, starting at HighlightStart.
/// </summary>
public sealed record MidiLyricUpdate(string CurrentLine, int HighlightStart, int HighlightLength, string NextLine);
