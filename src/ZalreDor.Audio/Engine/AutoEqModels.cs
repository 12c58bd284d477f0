/*
 * Immutable records for auto-EQ: the options that steer the estimate, and a profile of per-band
 * gains, preamp, confidence and summary that the deck hands to its auto-EQ stages.
 */
namespace ZalreDor.Audio.Engine;

/// <summary>
/// Parameter für die Auto-EQ-Schätzung.
/// </summary>
public sealed record AutoEqOptions(
    AutoEqStrength Strength,
    double MaxCorrectionDb,
    bool OnlyProblemTracks,
    double TransitionSeconds)
{
    /// <summary>
    /// Defaults are gentle strength, at most 3 dB of correction, problem tracks only, and a 1.5 s
    /// transition.
    /// </summary>
    public static AutoEqOptions Default { get; } = new(AutoEqStrength.Gentle, 3.0d, true, 1.5d);
}

/// <summary>
/// Ergebnis einer optionalen Material-Auto-EQ.
/// </summary>
public sealed record AutoEqProfile(
    IReadOnlyList<double> BandGainsDb,
    double PreampDb,
    bool IsProblematic,
    double Confidence,
    string Summary)
{
    /// <summary>
    /// Zero gain in each of the BandCount bands, no preamp, not problematic, and zero confidence.
    /// </summary>
    public static AutoEqProfile Flat(string summary = "keine Korrektur erforderlich")
        => new(new double[AutoEqProfileService.BandCount], 0d, false, 0d, summary);
}
