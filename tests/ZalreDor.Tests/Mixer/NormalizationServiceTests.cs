/*
 * Checks the linear gain factor derived from a track's integrated loudness and true peak for a
 * given target loudness and headroom, with dB values converted as 10^(dB/20).
 */
using ZalreDor.Core.Models;
using ZalreDor.Mixer;

namespace ZalreDor.Tests.Mixer;

public sealed class NormalizationServiceTests
{
    private static TrackMetadata Track(double? lufs, double? peak)
        => new(Guid.NewGuid(), "track.mp3", "Titel", "Artist", IntegratedLufs: lufs, TruePeakDbtp: peak);

    [Fact]
    public void Gain_is_the_smaller_of_loudness_gain_and_peak_limit()
    {
        // Worked second case: the loudness gain is -14 - (-10) = -4 dB and the peak limit is -1 -
        // (-0.5) = -0.5 dB, so the smaller value, -4 dB, wins.
        var service = new NormalizationService();

        // Target -14, track -20, peak -3, headroom 1: min(6, 2) = 2 dB.
        Assert.Equal(Math.Pow(10, 2 / 20.0), service.CalculateLinearGain(Track(-20, -3), -14, 1), 6);
        // A loud track is turned down by the full difference.
        Assert.Equal(Math.Pow(10, -4 / 20.0), service.CalculateLinearGain(Track(-10, -0.5), -14, 1), 6);
    }

    [Fact]
    public void Unity_gain_without_loudness_or_within_tolerance()
    {
        var service = new NormalizationService();

        // Without a measured loudness the factor is exactly 1, whatever the peak.
        Assert.Equal(1, service.CalculateLinearGain(Track(null, -3), -14, 1));
        // A 0.5 dB gap to the target is inside the tolerance, so the result is exactly 1 and not
        // 10^(0.5/20).
        Assert.Equal(1, service.CalculateLinearGain(Track(-14.5, -6), -14, 1));
    }
}
