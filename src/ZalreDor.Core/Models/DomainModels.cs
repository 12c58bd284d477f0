/*
 * Immutable records for transition planning and track wishes; a request pairs current and
 * candidate tracks, and a plan returns score, timing, reasons and warnings.
 */
namespace ZalreDor.Core.Models;

public sealed record TransitionRequest(
    TrackMetadata Current,
    TrackMetadata Candidate,
    TransitionStrength Strength,
    StyleTarget Target,
    string TargetGenre);

public sealed record TransitionPlan(
    double Score,
    string Strategy,
    TimeSpan StartAt,
    TimeSpan Duration,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<string> Warnings);

/// <summary>
/// PlayedAt is optional and defaults to null.
/// </summary>
public sealed record TrackWish(
    Guid Id,
    Guid TrackId,
    string Title,
    string Artist,
    string RequestedBy,
    WishPriority Priority,
    WishTiming Timing,
    WishStatus Status,
    int Votes,
    double? CompatibilityScore,
    string Note,
    DateTimeOffset CreatedAt,
    DateTimeOffset? PlayedAt = null);
