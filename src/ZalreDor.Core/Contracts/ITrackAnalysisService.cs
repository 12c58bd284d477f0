/*
 * Contract that analyzes an audio file path into track metadata.
 */
using ZalreDor.Core.Models;

namespace ZalreDor.Core.Contracts;

public interface ITrackAnalysisService
{
    Task<TrackMetadata> AnalyzeAsync(string filePath, CancellationToken cancellationToken = default);
}
