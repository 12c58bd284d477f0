using System.Collections.Immutable;

namespace ZalreDor.Core.Models;

/// <summary>
/// Describes an output device; IsCompatible with CompatibilityMessage lets a device be listed even
/// when it cannot be used.
/// </summary>
public sealed record AudioDeviceDescriptor(
    string Id,
    string Name,
    int InputChannels,
    int OutputChannels,
    bool IsDefault,
    bool IsCompatible,
    string CompatibilityMessage);

/// <summary>
/// Result of analysis; Bpm and Year stay null when unknown, and the immutable arrays keep waveform
/// and beat grids shared without copying.
/// </summary>
public sealed record TrackMetadata(
    Guid Id,
    string FilePath,
    string FileHash,
    string Title,
    string Artist,
    string Album,
    string Genre,
    int? Year,
    TimeSpan Duration,
    int SampleRate,
    int Channels,
    int? Bpm,
    string MusicalKey,
    double IntegratedLufs,
    double TruePeakDbFs,
    TrackStartType StartType,
    TrackEndType EndType,
    ImmutableArray<double> WaveformPeaks,
    ImmutableArray<TimeSpan> BeatTimes,
    ImmutableArray<TimeSpan> DownbeatTimes,
    AnalysisState Analysis,
    ImmutableArray<string> AnalysisWarnings);

/// <summary>
/// Input to planning: Candidate is judged against Current, and TargetGenre applies when Target is
/// Genre.
/// </summary>
public sealed record TransitionRequest(
    TrackMetadata Current,
    TrackMetadata Candidate,
    TransitionStrength Strength,
    StyleTarget Target,
    string TargetGenre);

/// <summary>
/// Reasons and Warnings carry text explaining Score, so a plan can be shown rather than only
/// applied.
/// </summary>
public sealed record TransitionPlan(
    double Score,
    string Strategy,
    TimeSpan StartAt,
    TimeSpan Duration,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<string> Warnings);

/// <summary>
/// PlayedAt stays null until the wish is played; Votes and CompatibilityScore feed ordering
/// alongside Priority.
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

public sealed record SessionEventInfo(
    Guid Id,
    string Name,
    string Host,
    DateTimeOffset StartsAt,
    TimeSpan Duration,
    IReadOnlyList<string> MusicRules);
