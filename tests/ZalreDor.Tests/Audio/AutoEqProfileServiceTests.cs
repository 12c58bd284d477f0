/*
 * Checks AutoEqProfileService against generated tracks. White noise alone must give an all-zero,
 * unproblematic profile. Noise plus a loud 250 Hz tone must get its deepest cut in the third of
 * eight bands, a preamp at or below zero, and a JSON cache file named after the track id. A
 * missing file gives a flat profile with a fixed summary text.
 */
using ZalreDor.Audio.Engine;
using ZalreDor.Core.Models;

namespace ZalreDor.Tests.Audio;

public sealed class AutoEqProfileServiceTests
{
    private static TrackMetadata WriteTrack(string folder, string name, double toneAmplitude)
    {
        // A fixed seed makes the noise, and so the band levels, the same on every run.
        var random = new Random(3);
        // White noise has equal power per FFT bin, so its band levels lie on a flat line; a loud
        // 250 Hz tone lifts the 180-360 Hz band above that line.
        var path = TestAudio.WriteWav(Path.Combine(folder, name), 12, seconds =>
            (float)(((random.NextDouble() - 0.5) * 0.2) + TestAudio.Sine(seconds, 250, toneAmplitude)), 44100);
        return new TrackMetadata(Guid.NewGuid(), path, name, "Artist");
    }

    [Fact]
    public async Task Profile_cuts_a_band_that_stands_out_and_leaves_a_flat_track_alone()
    {
        var folder = TestAudio.NewFolder();
        var service = new AutoEqProfileService(Path.Combine(folder, "cache"), Path.Combine(folder, "autoeq.log"));
        // Strong strength is used for both tracks, so the noise track must stay at zero even at
        // the strongest setting.
        var options = AutoEqOptions.Default with { Strength = AutoEqStrength.Strong };

        var flat = await service.GetProfileAsync(WriteTrack(folder, "noise.wav", 0), options);
        var boomy = WriteTrack(folder, "tone.wav", 0.5);
        var profile = await service.GetProfileAsync(boomy, options);

        Assert.False(flat.IsProblematic);
        Assert.All(flat.BandGainsDb, gain => Assert.Equal(0, gain));
        Assert.True(profile.IsProblematic);
        Assert.Equal(8, profile.BandGainsDb.Count);
        // Index 2 is the band expected to hold the 250 Hz tone.
        Assert.True(profile.BandGainsDb[2] < -1);
        Assert.Equal(profile.BandGainsDb.Min(), profile.BandGainsDb[2]);
        Assert.True(profile.PreampDb <= 0);
        // The cache name uses the Guid in format N, which is 32 hex digits without hyphens.
        Assert.True(File.Exists(Path.Combine(folder, "cache", $"{boomy.Id:N}.autoeq.json")));
    }

    [Fact]
    public async Task Missing_file_gives_a_flat_profile()
    {
        var folder = TestAudio.NewFolder();
        var service = new AutoEqProfileService(folder, Path.Combine(folder, "autoeq.log"));

        var profile = await service.GetProfileAsync(new TrackMetadata(Guid.NewGuid(), Path.Combine(folder, "none.wav"), "T", "A"), AutoEqOptions.Default);

        Assert.Equal("Datei nicht gefunden", profile.Summary);
        Assert.False(profile.IsProblematic);
    }
}
