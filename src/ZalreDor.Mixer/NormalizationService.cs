using System;
using ZalreDor.Core.Contracts;
using ZalreDor.Core.Models;

namespace ZalreDor.Mixer;

public sealed class NormalizationService : INormalizationService
{
    public double LoudnessToleranceDb { get; set; } = 0.75; // if the track's LUFS is within this tolerance of the target and the peak headroom is safe, unity gain is applied.

    public double CalculateLinearGain(TrackMetadata track, double targetLufs, double headroomDb)
    {
        if (track.IntegratedLufs is null)
            return 1;
        var gainDb = targetLufs - track.IntegratedLufs.Value;
        // A missing true peak counts as unlimited headroom, so only loudness decides; peakDb is
        // the largest boost that keeps the peak at or below -headroomDb.
        var peakDb = track.TruePeakDbtp is null ? double.PositiveInfinity : -headroomDb - track.TruePeakDbtp.Value;
        if (Math.Abs(gainDb) <= LoudnessToleranceDb && peakDb >= 0)
            return 1;
        // Take the smaller of loudness gain and peak limit, e.g. target -14, track -20, peak -3,
        // headroom 1 gives min(6, 2) = 2 dB.
        var limitedDb = Math.Min(gainDb, peakDb);
        if (Math.Abs(limitedDb) < 0.01)
            return 1;
        return Math.Pow(10, limitedDb / 20);
    }
}
