/*
 * Defines marker kinds and a timeline marker record whose factory methods clamp times to zero or
 * above and keep the end at or after the start.
 */
using System;

namespace ZalreDor.Visuals;

public enum WaveformMarkerKind
{
    Intro,
    Outro,
    Vocal,
    Break,
    Drop,
    TransitionStart,
    BassSwap,
    VocalHandover,
    DrumBridge,
    HotCue,
    Loop
}

public sealed record WaveformTimelineMarker(
    double StartSeconds,
    double EndSeconds,
    WaveformMarkerKind Kind,
    string Label,
    double Confidence = 1d)
{
    /// <summary>
    /// Point markers, with equal start and end, are not ranges; the end must exceed the start by
    /// more than 0.05 s.
    /// </summary>
    public bool IsRange => EndSeconds > StartSeconds + 0.05d;

    public static WaveformTimelineMarker Point(double timeSeconds, WaveformMarkerKind kind, string label, double confidence = 1d)
        => new(Math.Max(0d, timeSeconds), Math.Max(0d, timeSeconds), kind, label, confidence);

    /// <summary>
    /// Swapped arguments collapse to a point: Range(10, 4, ...) gives start and end 10.
    /// </summary>
    public static WaveformTimelineMarker Range(double startSeconds, double endSeconds, WaveformMarkerKind kind, string label, double confidence = 1d)
        => new(Math.Max(0d, startSeconds), Math.Max(0d, Math.Max(startSeconds, endSeconds)), kind, label, confidence);
}
