/*
 * Immutable record holding a track's identity, file path, tags, loudness figures and analysis
 * fields; only Id, FilePath, Title and Artist must be supplied.
 */
namespace ZalreDor.Core.Models;

/// <summary>
/// Every other field defaults to null, zero or an enum default such as AnalysisState.Pending, so
/// build updated copies with a with-expression; value equality compares every field, including
/// Error and AnalyzedAt.
/// </summary>
public sealed record TrackMetadata(
    Guid Id,
    string FilePath,
    string Title,
    string Artist,
    string? Album = null,
    double? Bpm = null,
    string? MusicalKey = null,
    double? IntegratedLufs = null,
    double? TruePeakDbtp = null,
    string? Isrc = null,
    string? Genre = null,
    TimeSpan? Duration = null,
    string? CoverPath = null,
    double Energy = 0,
    double VocalShare = 0,
    TrackStartType StartType = TrackStartType.Unknown,
    TrackEndType EndType = TrackEndType.Unknown,
    AnalysisState AnalysisState = AnalysisState.Pending,
    string? Fingerprint = null,
    DateTimeOffset? AnalyzedAt = null,
    string? Error = null,
    string? Version = null,
    string? Composer = null,
    string? Lyricist = null,
    string? Arranger = null,
    string? Publisher = null,
    string? WorkNumber = null);
