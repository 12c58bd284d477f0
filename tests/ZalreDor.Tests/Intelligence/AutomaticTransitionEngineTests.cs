/*
 * Checks AutomaticTransitionEngine's calculations. These are transition timing from bars and tempo
 * with a fallback for bad input, the delay to the next beat, and mix snapshots giving the
 * crossfader, per-deck EQ and stage for a given progress. Snapshots are compared at the start, the
 * end and around 90 %, where vocal-safe protection stops.
 */
using ZalreDor.Core.Models;
using ZalreDor.Intelligence;

namespace ZalreDor.Tests.Intelligence;

public sealed class AutomaticTransitionEngineTests
{
    private readonly AutomaticTransitionEngine _engine = new();

    [Fact]
    public void Timing_follows_bars_and_tempo_and_falls_back_for_nonsense()
    {
        var timing = _engine.CreateTiming(8, 128);
        // 8 bars at 128 BPM take 8 × 4 × 60 / 128 = 15 s.
        Assert.Equal(TimeSpan.FromSeconds(15), timing.TransitionDuration);
        Assert.Equal(TimeSpan.FromSeconds(21), timing.PrepareLead);

        // Zero bars and 500 BPM are both replaced, and one bar at 120 BPM takes 4 × 0.5 = 2 s.
        var fallback = _engine.CreateTiming(0, 500);
        Assert.Equal(1, fallback.Bars);
        Assert.Equal(120, fallback.EffectiveBpm);
        Assert.Equal(TimeSpan.FromSeconds(2), fallback.TransitionDuration);
    }

    [Fact]
    public void Delay_until_next_beat_is_zero_on_the_beat()
    {
        // At 120 BPM a beat is 0.5 s, and 10.3 s is 0.3 s into a beat, leaving 0.2 s.
        Assert.Equal(0.2, _engine.GetDelayUntilNextBeat(TimeSpan.FromSeconds(10.3), 120).TotalSeconds, 6);
        // 10 ms past a beat counts as on the beat, giving zero instead of 0.49 s.
        Assert.Equal(TimeSpan.Zero, _engine.GetDelayUntilNextBeat(TimeSpan.FromSeconds(10.01), 120));
    }

    [Fact]
    public void Mix_snapshot_moves_the_crossfader_away_from_the_source_deck_and_swaps_the_bass()
    {
        var start = _engine.CreateMixSnapshot(DeckId.A, 0, TransitionStyle.Club, vocalSafe: false);
        var end = _engine.CreateMixSnapshot(DeckId.A, 1, TransitionStyle.Club, vocalSafe: false);
        var fromB = _engine.CreateMixSnapshot(DeckId.B, 0, TransitionStyle.Club, vocalSafe: false);

        Assert.Equal(-1, start.Crossfader);
        Assert.Equal(1, end.Crossfader);
        Assert.Equal(1, fromB.Crossfader);
        Assert.Equal(0, start.SourceEq.LowDb);
        // The target's bass starts cut to -24 dB while the source keeps its bass, and the two are
        // swapped by the end.
        Assert.Equal(-24, start.TargetEq.LowDb);
        Assert.Equal(-24, end.SourceEq.LowDb);
        Assert.Equal(0, end.TargetEq.LowDb);
    }

    [Fact]
    public void Vocal_safe_holds_back_the_target_mids_until_ninety_percent()
    {
        var plain = _engine.CreateMixSnapshot(DeckId.A, 0.5, TransitionStyle.Smooth, vocalSafe: false);
        var safe = _engine.CreateMixSnapshot(DeckId.A, 0.5, TransitionStyle.Smooth, vocalSafe: true);
        var late = _engine.CreateMixSnapshot(DeckId.A, 0.95, TransitionStyle.Smooth, vocalSafe: true);

        Assert.True(safe.VocalSafeActive);
        // At 50 %, vocal-safe keeps the target's mids more than 10 dB below the plain mix.
        Assert.True(safe.TargetEq.MidDb < plain.TargetEq.MidDb - 10);
        Assert.False(late.VocalSafeActive);
        Assert.Equal("Basswechsel", plain.Stage);

        // When the protection ends at 90 %, neither deck's mids or highs jump.
        var before = _engine.CreateMixSnapshot(DeckId.A, 0.899, TransitionStyle.Club, vocalSafe: true);
        var after = _engine.CreateMixSnapshot(DeckId.A, 0.901, TransitionStyle.Club, vocalSafe: true);
        Assert.InRange(after.SourceEq.MidDb - before.SourceEq.MidDb, -0.3, 0.3);
        Assert.InRange(after.SourceEq.HighDb - before.SourceEq.HighDb, -0.3, 0.3);
        Assert.InRange(after.TargetEq.MidDb - before.TargetEq.MidDb, -0.3, 0.3);
    }
}
