using ZalreDor.Core.Models;

namespace ZalreDor.Analysis;

internal static class AudioSignalAnalysis
{
    public static AudioAnalysisResult Build(
        TimeSpan duration,
        IReadOnlyList<double> energies,
        double lufs,
        double truePeak,
        double blockSeconds)
    {
        // Maps loudness linearly to 0..100: -35 LUFS gives 0, -10 LUFS gives 100, -22.5 LUFS gives
        // 50; values outside that range are clamped.
        var energy = Math.Clamp((lufs + 35.0) / 25.0 * 100.0, 0.0, 100.0);
        return new AudioAnalysisResult(
            duration,
            EstimateBpm(energies, blockSeconds),
            Math.Round(lufs, 2),
            Math.Round(truePeak, 2),
            Math.Round(energy, 1),
            DetectStart(energies),
            DetectEnd(energies));
    }

    private static double? EstimateBpm(IReadOnlyList<double> energy, double blockSeconds)
    {
        // Fewer than 30 blocks (6 seconds at 0.2 s blocks) is too short to estimate a tempo.
        if (energy.Count < 30) return null;
        var threshold = energy.Average() * 1.35;
        var peaks = new List<int>();
        // A peak is a local maximum above 1.35 times the mean block energy; the spacing check
        // allows adjacent peaks.
        for (var index = 1; index < energy.Count - 1; index++)
            if (energy[index] > threshold
                && energy[index] >= energy[index - 1]
                && energy[index] > energy[index + 1]
                && (peaks.Count == 0 || index - peaks[^1] >= 1))
                peaks.Add(index);

        // At least six peaks are needed so the period rests on five or more intervals.
        if (peaks.Count < 6) return null;
        // The period is taken over the whole run of peaks, so gaps of whole blocks average out.
        // Example: 10 gaps over 25 blocks at 0.2 s give 0.5 s, i.e. 120 BPM.
        var period = (peaks[^1] - peaks[0]) * blockSeconds / (peaks.Count - 1);
        var bpm = 60.0 / period;
        while (bpm < 70) bpm *= 2;
        while (bpm > 180) bpm /= 2;
        // Octave folding can overshoot a narrow band, so the range is checked again before the
        // value is kept; it is rounded to one decimal.
        return bpm is >= 70 and <= 180 ? Math.Round(bpm, 1) : null;
    }

    private static TrackStartType DetectStart(IReadOnlyList<double> energies)
    {
        if (energies.Count == 0) return TrackStartType.Unknown;
        // Compares the first 10 blocks with the next up to 20; with 10 or fewer blocks the
        // comparison falls back to the first average itself, which rules out Fade.
        var first = energies.Take(Math.Min(10, energies.Count)).Average();
        var remaining = energies.Skip(Math.Min(10, energies.Count)).Take(Math.Min(20, Math.Max(0, energies.Count - 10))).DefaultIfEmpty(first).Average();
        // A near-silent start that rises at least threefold counts as a fade-in; it is tested
        // before the louder categories.
        if (first < 0.008 && remaining > first * 3) return TrackStartType.SoftStart;
        if (first > 0.12) return TrackStartType.PowerStart;
        if (first > 0.05) return TrackStartType.InstrumentalStart;
        return TrackStartType.AtmosphericStart;
    }

    private static TrackEndType DetectEnd(IReadOnlyList<double> energies)
    {
        if (energies.Count == 0) return TrackEndType.Unknown;
        // Looks at the last up to 12 blocks; their first and last three are compared to spot a
        // sudden drop.
        var tail = energies.TakeLast(Math.Min(12, energies.Count)).ToArray();
        // Average of up to 20 blocks starting 35 blocks before the end, i.e. the section just
        // ahead of the tail.
        var previous = energies.Skip(Math.Max(0, energies.Count - 35)).Take(Math.Min(20, energies.Count)).DefaultIfEmpty(0).Average();
        var tailAverage = tail.TakeLast(Math.Min(3, tail.Length)).Average();
        var first = tail.Take(Math.Min(3, tail.Length)).Average();
        // A fall to below a quarter of the level within the tail counts as an abrupt end and takes
        // precedence.
        if (first > 0 && tailAverage < first * 0.25) return TrackEndType.AbruptEnd;
        if (previous > 0.04 && tailAverage < 0.005) return TrackEndType.FadeOut;
        if (tailAverage > 0.05) return TrackEndType.HardEnd;
        return TrackEndType.SoftEnd;
    }
}
