/*
 * Immutable record of one excerpt cut from a stem, with timing, gain and playback use.
 */
using ZalreDor.Core.Models;
using System;

namespace ZalreDor.Remix;

public sealed record RemixClip(
    Guid Id,
    Guid TrackId,
    string FilePath,
    StemKind Stem,
    TimeSpan Start,
    TimeSpan Duration,
    string Label,
    double Confidence,
    double GainDb,
    PlaybackUse Use = PlaybackUse.Sampler
);
