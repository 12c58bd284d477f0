/*
 * Drives AudioEngine decks through AudioTestKit in real time and polls what reaches the output.
 * The tests cover position advance, tempo with and without key lock, and levels after crossfader,
 * gain and EQ changes, read from the deck signal peak. They also check that a failed load leaves
 * the playing track alone and that a stem deck plays again after its stems end. Every test starts
 * the engine first and waits with WaitUntilAsync timeouts rather than fixed delays.
 */
using ZalreDor.Core.Models;

namespace ZalreDor.Tests.Audio;

public sealed class DeckPlaybackTests
{
    [Fact]
    public async Task Playing_deck_advances_its_position_on_the_output()
    {
        await using var kit = new AudioTestKit();
        var engine = await kit.StartAsync();
        await engine.LoadDeckAsync(DeckId.A, AudioTestKit.Track(kit.WriteSine("a.wav", 3, 440)));

        engine.Play(DeckId.A);

        // Passing 0.3 s proves the output is pulling samples, and WaitUntilAsync allows up to 5 s
        // for that.
        Assert.True(await AudioTestKit.WaitUntilAsync(() => engine.GetPosition(DeckId.A) > TimeSpan.FromSeconds(0.3)));
        Assert.True(engine.IsPlaying(DeckId.A));
        // The duration is compared with 3 s to two decimal places.
        Assert.Equal(3, engine.GetDuration(DeckId.A).TotalSeconds, 2);
    }

    [Fact]
    public async Task Tempo_speeds_up_or_slows_down_playback_with_and_without_key_lock()
    {
        await using var kit = new AudioTestKit();
        var engine = await kit.StartAsync();
        var path = kit.WriteSine("a.wav", 1.5, 440);
        await engine.LoadDeckAsync(DeckId.A, AudioTestKit.Track(path));
        await engine.LoadDeckAsync(DeckId.B, AudioTestKit.Track(path));
        engine.SetTempoPercent(DeckId.A, -16);
        engine.SetKeyLock(DeckId.B, true);
        // Deck B runs at +16 % with key lock, and deck A at -16 % without it.
        engine.SetTempoPercent(DeckId.B, 16);

        engine.Play(DeckId.A);
        engine.Play(DeckId.B);

        // B runs out after about 1.29 s of output; A, at -16 %, needs about 1.79 s.
        Assert.True(await AudioTestKit.WaitUntilAsync(() => !engine.IsPlaying(DeckId.B)));
        Assert.True(engine.IsPlaying(DeckId.A));
        // B ends after 1.5 / 1.16 ≈ 1.29 s of output. In that time A at 0.84 speed covers about
        // 1.29 × 0.84 ≈ 1.08 s of its file, so the window is 1.0 to 1.4 s.
        Assert.InRange(engine.GetPosition(DeckId.A).TotalSeconds, 1.0, 1.4);
    }

    [Fact]
    public async Task Crossfader_gain_and_eq_change_the_level_reaching_the_master()
    {
        await using var kit = new AudioTestKit();
        var engine = await kit.StartAsync();
        await engine.LoadDeckAsync(DeckId.A, AudioTestKit.Track(kit.WriteSine("bass.wav", 10, 60, 0.5)));
        engine.Play(DeckId.A);

        Task<bool> PeakReachesAsync(double low, double high)
            => AudioTestKit.WaitUntilAsync(() => engine.GetDeckSignalPeak(DeckId.A) is var peak && peak >= low && peak <= high);

        // The centred crossfader gives each deck cos(π/4).
        Assert.True(await PeakReachesAsync(0.33, 0.37));
        engine.SetCrossfader(-1);
        // Hard left gives deck A full gain, so the peak is the file's 0.5 amplitude.
        Assert.True(await PeakReachesAsync(0.48, 0.52));
        engine.SetDeckGain(DeckId.A, 0.5);
        // Halving the deck gain gives 0.5 × 0.5 = 0.25.
        Assert.True(await PeakReachesAsync(0.23, 0.27));
        engine.SetDeckEq(DeckId.A, -24, 0, 0);
        // A full -24 dB cut at 60 Hz would give 0.25 × 10^(-24/20) ≈ 0.016, and the window allows
        // up to 0.06.
        Assert.True(await PeakReachesAsync(0.001, 0.06));
        engine.SetCrossfader(1);
        // Hard right must silence deck A almost completely.
        Assert.True(await PeakReachesAsync(0, 0.0001));
    }

    [Fact]
    public async Task Track_that_cannot_be_opened_leaves_the_loaded_track_playing()
    {
        await using var kit = new AudioTestKit();
        var engine = await kit.StartAsync();
        await engine.LoadDeckAsync(DeckId.A, AudioTestKit.Track(kit.WriteSine("a.wav", 3, 440)));
        engine.Play(DeckId.A);
        Assert.True(await AudioTestKit.WaitUntilAsync(() => engine.GetPosition(DeckId.A) > TimeSpan.FromSeconds(0.3)));
        var gain = engine.GetDeckMasterGain(DeckId.A);

        // ThrowsAnyAsync also accepts types derived from IOException, such as
        // FileNotFoundException for the missing file.
        await Assert.ThrowsAnyAsync<IOException>(() => engine.LoadDeckAsync(DeckId.A, AudioTestKit.Track(Path.Combine(kit.Folder, "missing.wav")), 2));

        Assert.True(engine.IsPlaying(DeckId.A));
        Assert.True(engine.GetPosition(DeckId.A) > TimeSpan.FromSeconds(0.3));
        // The master gain is compared exactly, so the failed load must leave this deck's mixer
        // state unchanged.
        Assert.Equal(gain, engine.GetDeckMasterGain(DeckId.A));
    }

    [Fact]
    public async Task Stem_deck_plays_again_after_cue_once_its_stems_have_ended()
    {
        await using var kit = new AudioTestKit();
        var engine = await kit.StartAsync();
        // Writes one stem per StemKind value, each a sine at 220 Hz × (the kind's integer value +
        // 1).
        var stems = Enum.GetValues<StemKind>()
            .Select(kind => new StemFile(kind, kit.WriteSine(kind + ".wav", 1, 220 * (1 + (int)kind), 0.1)))
            .ToList();
        await engine.LoadDeckStemsAsync(DeckId.A, new StemPlaybackSet(Guid.NewGuid(), "stems", stems, TimeSpan.FromSeconds(1), null, null, 0, []));
        // Seeking to 0.8 s of the 1 s stems lets them run out within about 0.2 s.
        engine.Seek(DeckId.A, TimeSpan.FromSeconds(0.8));
        engine.Play(DeckId.A);
        Assert.True(await AudioTestKit.WaitUntilAsync(() => !engine.IsPlaying(DeckId.A)));

        engine.Cue(DeckId.A);
        engine.Play(DeckId.A);

        // From 0.8 s the stems could not pass 0.2 s more, so reaching 0.2 s shows that Cue moved
        // the deck back before Play.
        Assert.True(await AudioTestKit.WaitUntilAsync(() => engine.GetPosition(DeckId.A) > TimeSpan.FromSeconds(0.2), 2000));
        Assert.True(engine.IsPlaying(DeckId.A));
        // The peak shows that sound reaches the deck meter, not just that the position moves.
        Assert.True(engine.GetDeckSignalPeak(DeckId.A) > 0.1);
    }
}
