namespace ZalreDor.App;

/// <summary>
/// Start of a measurement in Stopwatch ticks and the global pause time accumulated at that start,
/// so that elapsed time can leave out later pauses.
/// </summary>
internal readonly record struct PauseAwareClock(long StartedTimestamp, TimeSpan PausedBaseline);
