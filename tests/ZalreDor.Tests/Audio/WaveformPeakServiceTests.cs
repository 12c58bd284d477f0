/*
 * Feeds generated tracks to WaveformPeakService. A 60 s track with an 8 s quiet break must give
 * per-band arrays of the requested length, one break marker and one drop marker near the break's
 * edges, and combined peaks equal to the largest of the three bands per bin. A 10 s track gets no
 * markers.
 */
using ZalreDor.Audio.Visualization;

namespace ZalreDor.Tests.Audio;

public sealed class WaveformPeakServiceTests
{
    [Fact]
    public async Task Peaks_and_break_and_drop_markers_from_a_track_with_a_quiet_break()
    {
        var random = new Random(7);
        // 60 s of bass and noise with a near-silent break from 24 s to 32 s.
        var path = TestAudio.WriteWav(Path.Combine(TestAudio.NewFolder(), "break.wav"), 60, seconds =>
        {
            var level = seconds is >= 24 and < 32 ? 0.01 : 1.0;
            return (float)(level * (TestAudio.Sine(seconds, 60, 0.5) + ((random.NextDouble() - 0.5) * 0.4)));
        });

        var bands = await new WaveformPeakService().GetFrequencyPeaksAsync(path, 600);

        Assert.Equal(600, bands.Bass.Length);
        // 600 bins over 60 s are 0.1 s each, so bin 100 is at 10 s (loud) and bin 280 at 28 s
        // (inside the break).
        Assert.True(bands.Bass[100] > 0.8);
        Assert.True(bands.Bass[280] < 0.2);
        var breakMarker = Assert.Single(bands.StructureMarkers, marker => marker.Kind == WaveformStructureKind.Break);
        Assert.InRange(breakMarker.TimeSeconds, 23, 26);
        var drop = Assert.Single(bands.StructureMarkers, marker => marker.Kind == WaveformStructureKind.Drop);
        Assert.InRange(drop.TimeSeconds, 31, 34);

        var combined = await new WaveformPeakService().GetPeaksAsync(path, 600);
        Assert.Equal(600, combined.Length);
        Assert.Equal(Math.Max(bands.Bass[100], Math.Max(bands.Mid[100], bands.High[100])), combined[100]);
    }

    [Fact]
    public async Task Short_tracks_get_no_markers_and_a_missing_file_throws()
    {
        var path = TestAudio.WriteWav(Path.Combine(TestAudio.NewFolder(), "short.wav"), 10, seconds => TestAudio.Sine(seconds, 60, 0.5));

        var bands = await new WaveformPeakService().GetFrequencyPeaksAsync(path, 300);

        Assert.Equal(300, bands.Bass.Length);
        Assert.Empty(bands.StructureMarkers);
        // The missing path must surface as FileNotFoundException from the awaited call.
        await Assert.ThrowsAsync<FileNotFoundException>(() => new WaveformPeakService().GetFrequencyPeaksAsync(path + ".missing"));
    }
}
