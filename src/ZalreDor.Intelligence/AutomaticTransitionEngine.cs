/*
 * Converts a bar count and tempo into transition timings, computes the wait until the next beat,
 * and produces the crossfader and three-band EQ settings for a two-deck blend at any progress from
 * 0 to 1. CreateMixSnapshot depends only on its arguments, so a caller can sample it repeatedly as
 * progress advances. The two tempo methods share the same fallback to 120 BPM. Results are
 * returned as immutable records.
 */
using ZalreDor.Core.Models;

namespace ZalreDor.Intelligence;

public sealed class AutomaticTransitionEngine
{
    public AutomaticTransitionTiming CreateTiming(int bars, double effectiveBpm)
    {
        // Bars are kept between 1 and 64. Tempos outside the open range 20–300 BPM fall back to
        // 120, so a zero or missing tempo cannot cause a division by zero.
        var safeBars = Math.Clamp(bars, 1, 64);
        var safeBpm = effectiveBpm is > 20 and < 300 ? effectiveBpm : 120d;
        var beat = TimeSpan.FromSeconds(60d / safeBpm);
        // Multiplying whole ticks of one beat keeps the length an exact beat multiple at four
        // beats per bar. For example, 8 bars at 128 BPM give a 0.46875 s beat, a 15 s transition,
        // a 21 s prepare lead and a 15.46875 s start lead.
        var transition = TimeSpan.FromTicks(beat.Ticks * safeBars * 4);
        var prepare = transition + TimeSpan.FromSeconds(6);
        var startLead = transition + beat;

        return new AutomaticTransitionTiming(
            safeBars,
            safeBpm,
            beat,
            transition,
            prepare,
            startLead);
    }

    public TimeSpan GetDelayUntilNextBeat(TimeSpan sourcePosition, double effectiveBpm)
    {
        var safeBpm = effectiveBpm is > 20 and < 300 ? effectiveBpm : 120d;
        var beatSeconds = 60d / safeBpm;
        // At 120 BPM (a 0.5 s beat), position 10.2 s leaves 0.3 s to wait. Positions 10.48 s and
        // 10.01 s are within 35 ms of a beat, so zero is returned. A negative position gives a
        // negative remainder, so the wait exceeds a beat and zero is returned as well.
        var currentBeatOffset = sourcePosition.TotalSeconds % beatSeconds;
        var remainingSeconds = beatSeconds - currentBeatOffset;
        if (remainingSeconds < 0.035 ||
            remainingSeconds > beatSeconds - 0.035)
            return TimeSpan.Zero;

        return TimeSpan.FromSeconds(remainingSeconds);
    }

    public TransitionMixSnapshot CreateMixSnapshot(
        DeckId sourceDeck,
        double progress,
        TransitionStyle style,
        bool vocalSafe)
    {
        var clamped = Math.Clamp(progress, 0d, 1d);
        // Smooth eases the whole fade. Club fades linearly but swaps bass only within 0.43–0.57.
        // Radio eases the fader within 0.22–0.78. Hard jumps both curves at the halfway point.
        var crossfaderProgress = style switch {
            TransitionStyle.Smooth => SmoothStep(clamped),
            TransitionStyle.Club => clamped,
            TransitionStyle.Radio => SmoothStep(Normalize(clamped, 0.22, 0.78)),
            TransitionStyle.Hard => clamped < 0.5 ? 0 : 1,
            _ => clamped
        };
        var bassProgress = style switch {
            TransitionStyle.Smooth => SmoothStep(Normalize(clamped, 0.25, 0.75)),
            TransitionStyle.Club => SmoothStep(Normalize(clamped, 0.43, 0.57)),
            TransitionStyle.Radio => SmoothStep(Normalize(clamped, 0.32, 0.68)),
            TransitionStyle.Hard => clamped < 0.5 ? 0 : 1,
            _ => clamped
        };

        var crossfader = sourceDeck == DeckId.A
            ? -1 + (2 * crossfaderProgress)
            : 1 - (2 * crossfaderProgress);
        // Lows are cut in opposite directions by up to 24 dB, so at bassProgress 0.5 both decks
        // sit at -12 dB.
        var sourceLow = -24 * bassProgress;
        var targetLow = -24 * (1 - bassProgress);
        var mid = style switch {
            TransitionStyle.Smooth => 6,
            TransitionStyle.Club => 4,
            TransitionStyle.Radio => 8,
            TransitionStyle.Hard => 2,
            _ => 4
        };
        // Mids and highs follow the crossfader curve. For example, Smooth at progress 0.5 gives
        // each deck -3 dB mids and -1.65 dB highs.
        var treble = mid * 0.55;
        var sourceMid = -mid * crossfaderProgress;
        var targetMid = -mid * (1 - crossfaderProgress);
        var sourceHigh = -treble * crossfaderProgress;
        var targetHigh = -treble * (1 - crossfaderProgress);

        // Vocal protection stops after 90% progress so the target ends with its normal mids and
        // highs; the source keeps yielding to the end, so its mids and highs do not jump back.
        var vocalSafeActive = vocalSafe && clamped < 0.9;
        if (vocalSafe) {
            var restore = SmoothStep(Normalize(clamped, 0.55, 0.9));
            // Before 55% progress the target carries an extra 12 dB mid cut and 6 dB high cut,
            // which fade out by 90%. For example, Smooth at 0.5 leaves the target mids at -15 dB.
            targetMid -= 12 * (1 - restore);
            targetHigh -= 6 * (1 - restore);
            var prioritize = SmoothStep(Normalize(clamped, 0.48, 1));
            // Math.Min keeps the deeper cut, so at progress 1 Smooth source mids end at -8 dB
            // instead of -6 dB.
            sourceMid = Math.Min(sourceMid, -8 * prioritize);
            sourceHigh = Math.Min(sourceHigh, -4 * prioritize);
        }

        var stage = GetStage(clamped, bassProgress, vocalSafeActive);
        return new TransitionMixSnapshot(
            crossfader,
            new DeckEqSnapshot(sourceLow, sourceMid, sourceHigh),
            new DeckEqSnapshot(targetLow, targetMid, targetHigh),
            stage,
            vocalSafeActive);
    }

    public static double GetDeckSide(DeckId deck) => deck == DeckId.A ? -1 : 1;

    public static string GetStyleLabel(TransitionStyle style) => style switch {
        TransitionStyle.Smooth => "Smooth",
        TransitionStyle.Club => "Club",
        TransitionStyle.Radio => "Radio",
        TransitionStyle.Hard => "Hard Cut",
        _ => style.ToString()
    };

    /// <summary>
    /// The checks run in order: the first 18% of progress, then the bass-swap window while
    /// bassProgress is strictly between 0.08 and 0.92, then the handover until 82%, then the
    /// finish.
    /// </summary>
    private static string GetStage(double progress, double bassProgress, bool vocalSafe)
    {
        if (progress < 0.18)
            return vocalSafe ? "Vocal Safe · Zieldeck zurückgenommen" : "Zieldeck wird eingeblendet";
        if (bassProgress > 0.08 && bassProgress < 0.92)
            return "Basswechsel";
        return progress < 0.82 ? "Mitten und Höhen werden übergeben" : "Übergabe abschließen";
    }

    /// <summary>
    /// A zero or reversed range acts as a step at end instead of dividing by zero.
    /// </summary>
    private static double Normalize(double value, double start, double end)
    {
        if (end <= start)
            return value >= end ? 1 : 0;
        return Math.Clamp((value - start) / (end - start), 0d, 1d);
    }

    private static double SmoothStep(double value)
    {
        var x = Math.Clamp(value, 0d, 1d);
        // Applies the cubic ease 3x² − 2x³. For example, 0.25 maps to 0.15625 and 0.5 stays at
        // 0.5.
        return x * x * (3 - (2 * x));
    }
}

public readonly record struct DeckEqSnapshot(
    double LowDb,
    double MidDb,
    double HighDb);

public sealed record TransitionMixSnapshot(
    double Crossfader,
    DeckEqSnapshot SourceEq,
    DeckEqSnapshot TargetEq,
    string Stage,
    bool VocalSafeActive);

public sealed record AutomaticTransitionTiming(
    int Bars,
    double EffectiveBpm,
    TimeSpan BeatDuration,
    TimeSpan TransitionDuration,
    TimeSpan PrepareLead,
    TimeSpan StartLead);

public enum TransitionStyle
{
    Smooth,
    Club,
    Radio,
    Hard
}
