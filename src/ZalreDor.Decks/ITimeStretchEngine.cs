/*
 * Defines tempo and key-lock control for a time-stretch engine. One implementation stores both
 * settings and clamps tempo to its own fixed range.
 */
namespace ZalreDor.Decks;

/// <summary>
/// Time-stretch (pitch-preserving) engine abstraction.
/// </summary>
public interface ITimeStretchEngine
{
    double MinTempoPercent { get; }
    double MaxTempoPercent { get; }
    void SetTempo(double percent);
    void SetKeyLock(bool enabled);
}

public sealed class TimeStretchEnginePlaceholder : ITimeStretchEngine
{
    public double MinTempoPercent => -50.0;
    public double MaxTempoPercent => 100.0;

    public double Tempo { get; private set; } = 0.0;
    public bool KeyLock { get; private set; } = true;

    public void SetTempo(double percent)
    {
        // Out-of-range values saturate: 150 becomes 100, and -80 becomes -50.
        Tempo = Math.Clamp(percent, MinTempoPercent, MaxTempoPercent);
    }

    public void SetKeyLock(bool enabled)
    {
        KeyLock = enabled;
    }
}
