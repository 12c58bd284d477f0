namespace ZalreDor.App;

/// <summary>
/// The beat loop of one deck; the loop length in seconds follows from LoopBeats and the track's
/// BPM.
/// </summary>
internal sealed class DeckPerformanceState
{
    public bool LoopActive { get; set; }
    public int LoopBeats { get; set; }
    public double LoopStartSeconds { get; set; }
    public DateTime LastLoopSeekUtc { get; set; } = DateTime.MinValue;

    public void ClearLoop()
    {
        LoopActive = false;
        LoopBeats = 0;
        LoopStartSeconds = 0;
        LastLoopSeekUtc = DateTime.MinValue;
    }
}
