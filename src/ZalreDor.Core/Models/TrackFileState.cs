/*
 * Immutable record pairing a file's size and last-write ticks with its analysis flags.
 */
namespace ZalreDor.Core.Models;

public sealed record TrackFileState(
    long FileSize,
    long LastWriteUtcTicks,
    AnalysisState AnalysisState,
    bool HasCompleteAnalysis,
    bool HasCompleteInventory);
