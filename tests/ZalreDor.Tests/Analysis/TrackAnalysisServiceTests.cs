/*
 * Runs TrackAnalysisService on generated WAV files in two ways. With an ffmpeg path, it checks
 * loudness, true peak, tempo and start and end types, and expects no fallback. Without one, the
 * service analyses with NAudio and counts one fallback. FfmpegFallbackCount therefore shows which
 * path produced the numbers.
 */
using ZalreDor.Analysis;
using ZalreDor.Core.Models;

namespace ZalreDor.Tests.Analysis;

public class TrackAnalysisServiceTests
{
    [Fact]
    public async Task FfmpegMeasuresLoudnessTempoAndStartEnd()
    {
        var folder = TestAudio.NewFolder();
        // A 1 kHz mono sine at -6 dBFS: about -9 LUFS and -6 dBTP.
        var tone = TestAudio.WriteWav(Path.Combine(folder, "tone.wav"), 5, t => TestAudio.Sine(t, 1000, 0.5));
        // 2 s silence, a 0.1 s kick every 0.5 s (120 BPM, 2.5 of the 0.2 s analysis blocks) from
        // 2 s to 17 s, then silence.
        var clicks = TestAudio.WriteWav(Path.Combine(folder, "clicks.wav"), 20,
            t => t >= 2 && t < 17.1 && (t - 2) % 0.5 < 0.1 ? TestAudio.Sine(t, 60, 0.8) : 0f);
        var service = new TrackAnalysisService(Path.Combine(folder, "Covers"), Ffmpeg.StandInPath);
        Assert.True(service.UsesBundledFfmpeg);

        var toneResult = await service.AnalyzeAsync(tone, null, CancellationToken.None);
        Assert.Equal(AnalysisState.Ready, toneResult.AnalysisState);
        // An amplitude of 0.5 is -6.02 dBFS, and the range allows about half a dB around the
        // expected integrated loudness.
        Assert.InRange(toneResult.IntegratedLufs!.Value, -9.6, -8.6);
        Assert.InRange(toneResult.TruePeakDbtp!.Value, -6.5, -5.5);
        var clickResult = await service.AnalyzeAsync(clicks, null, CancellationToken.None);
        // Kicks every 0.5 s give 60 / 0.5 = 120 BPM, and one BPM either way is accepted.
        Assert.InRange(clickResult.Bpm!.Value, 119, 121);
        // The 2 s of leading silence must count as a soft start, and the silence after 17.1 s as a
        // fade-out.
        Assert.Equal(TrackStartType.SoftStart, clickResult.StartType);
        Assert.Equal(TrackEndType.FadeOut, clickResult.EndType);
        Assert.Equal(0, service.FfmpegFallbackCount);
    }

    [Fact]
    public async Task WithoutFfmpegNaudioAnalysesWav()
    {
        var folder = TestAudio.NewFolder();
        var tone = TestAudio.WriteWav(Path.Combine(folder, "tone.wav"), 3, t => TestAudio.Sine(t, 1000, 0.5));
        // No ffmpeg path is given, so the service reports no bundled ffmpeg.
        var service = new TrackAnalysisService(Path.Combine(folder, "Covers"));
        Assert.False(service.UsesBundledFfmpeg);

        var result = await service.AnalyzeAsync(tone, null, CancellationToken.None);

        Assert.Equal(AnalysisState.Ready, result.AnalysisState);
        // RMS of the sine (-9.03 dB) less 0.7, and its sample peak.
        Assert.InRange(result.IntegratedLufs!.Value, -9.8, -9.6);
        Assert.InRange(result.TruePeakDbtp!.Value, -6.1, -5.9);
        // One analysis ran and it fell back, so the counter is exactly one.
        Assert.Equal(1, service.FfmpegFallbackCount);
    }
}
