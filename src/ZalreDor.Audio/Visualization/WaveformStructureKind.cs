/*
 * Declares two waveform structure kinds, Break valued 0 and Drop valued 1.
 */
namespace ZalreDor.Audio.Visualization
{
    public enum WaveformStructureKind
    {
        Break,
        Drop
    }
}
