/*
 * Records describing a track's separated stem files with vocal timing, plus vocal segments, cue
 * markers and session event details. StemPlaybackSet derives all its checks from its own fields.
 */
namespace ZalreDor.Core.Models;

public sealed record VocalSegment(TimeSpan Start, TimeSpan End, double Energy)
{
    /// <summary>
    /// Reversed or equal bounds give zero rather than a negative span.
    /// </summary>
    public TimeSpan Duration => End > Start ? End - Start : TimeSpan.Zero;
}

public sealed record StemPlaybackSet(
    Guid TrackId,
    string CacheKey,
    IReadOnlyList<StemFile> Stems,
    TimeSpan Duration,
    TimeSpan? FirstVocal,
    TimeSpan? LastVocal,
    double VocalShare,
    IReadOnlyList<VocalSegment> VocalSegments)
{
    /// <summary>
    /// Takes the first stem of that kind, so later duplicates are ignored; null when none matches.
    /// </summary>
    public string? GetPath(StemKind kind) => Stems.FirstOrDefault(stem => stem.Kind == kind)?.FilePath;
    public bool HasStem(StemKind kind) => !string.IsNullOrWhiteSpace(GetPath(kind));
    /// <summary>
    /// True only if every StemKind value has a non-blank path.
    /// </summary>
    public bool HasAllSixStems => Enum.GetValues<StemKind>().All(HasStem);
    public bool HasVocals => FirstVocal.HasValue && LastVocal.HasValue && HasStem(StemKind.Vocals);
    /// <summary>
    /// A null FirstVocal means no long intro; exactly 12 seconds already qualifies.
    /// </summary>
    public bool HasLongIntro => FirstVocal is { TotalSeconds: >= 12 };
}

public sealed record CueMarker(TimeSpan Position, string Label, double Confidence);

public sealed record SessionEventInfo(
    string EventName,
    DateTimeOffset EventDate,
    string? Venue = null,
    string? Organizer = null,
    string? DjName = null,
    string? GemaEventNumber = null,
    DateTimeOffset? PlannedStart = null,
    DateTimeOffset? PlannedEnd = null,
    string? Notes = null)
{
    /// <summary>
    /// Reads the clock twice, so EventDate and PlannedStart can differ slightly.
    /// </summary>
    public static SessionEventInfo CreateDefault(string? djName = null) =>
        new(
            EventName: "DJ-Play Session",
            EventDate: DateTimeOffset.Now,
            DjName: djName,
            PlannedStart: DateTimeOffset.Now);
}
