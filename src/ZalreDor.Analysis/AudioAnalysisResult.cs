/*
 * An immutable bundle of the measured duration, tempo, loudness, peak, energy and start/end
 * classifications.
 */
using ZalreDor.Core.Models;

namespace ZalreDor.Analysis;

internal sealed record AudioAnalysisResult(
    TimeSpan Duration,
    double? Bpm,
    double Lufs,
    double TruePeak,
    double Energy,
    TrackStartType StartType,
    TrackEndType EndType);
