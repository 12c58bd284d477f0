/*
 * Immutable records describing one played track in a session's history, and a separate correction
 * that targets an entry by its identifiers.
 */
namespace ZalreDor.Core.Models;

/// <summary>
/// Only the first fourteen values are required; the rest default to no metadata, zero tempo and
/// pitch change, source "Deck", public and final.
/// </summary>
public sealed record PlayHistoryEntry(
    Guid EntryId,
    Guid SessionId,
    Guid TrackId,
    string Title,
    string Artist,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    TimeSpan AudibleDuration,
    PlaybackUse Use,
    DeckId? Deck,
    string? Isrc,
    double AverageMasterGain,
    double MaxMasterGain,
    bool AiSelected,
    string? Album = null,
    string? Version = null,
    string? Composer = null,
    string? Lyricist = null,
    string? Arranger = null,
    string? Publisher = null,
    string? WorkNumber = null,
    string? FilePath = null,
    double TempoPercent = 0,
    double PitchPercent = 0,
    string? StemUsage = null,
    string Source = "Deck",
    bool IsPublic = true,
    string? CorrectionNote = null,
    bool IsFinal = true);

/// <summary>
/// EntryId plus SessionId locate the entry; IsPublic and Note mirror the entry's IsPublic and
/// CorrectionNote.
/// </summary>
public sealed record PlayHistoryCorrection(
    Guid EntryId,
    Guid SessionId,
    bool IsPublic,
    string Note,
    DateTimeOffset CorrectedAt);
