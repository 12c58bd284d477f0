/*
 * Holds mutable mixer settings (deck gains, crossfader, master gain, loudness and true-peak
 * targets) with construction defaults.
 */
namespace ZalreDor.Mixer;

public sealed class MixerState
{
    public double DeckAGain { get; set; } = 1;
    public double DeckBGain { get; set; } = 1;
    /// <summary>
    /// Defaults to zero because no initializer is given.
    /// </summary>
    public double Crossfader { get; set; }
    public double MasterGain { get; set; } = 0.85;
    public double TargetLufs { get; set; } = -14;
    public double TruePeakCeilingDbtp { get; set; } = -1;
}
