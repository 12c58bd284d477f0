using ZalreDor.Core.Models;

namespace ZalreDor.Analysis;

/// <summary>Result of a track analysis.</summary>
/// <param name="Bpm">Tempo in BPM; null when it could not be detected.</param>
/// <param name="Key">Musical key as written; null when not detected.</param>
/// <param name="Lufs">Integrated loudness (LUFS); null when not measured.</param>
/// <param name="TruePeak">True peak (dBFS); null when not measured.</param>
/// <param name="Cues">Cue markers estimated automatically.</param>
/// <param name="Energy">Energy measure.</param>
/// <param name="VocalShare">Share of vocals.</param>
public sealed record AnalysisResult(
    double? Bpm,
    string? Key,
    double? Lufs,
    double? TruePeak,
    IReadOnlyList<CueMarker> Cues,
    double Energy,
    double VocalShare);
