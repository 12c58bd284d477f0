/*
 * Contract splitting a track into separate stem files, returned as a read-only list.
 */
using ZalreDor.Core.Models;

namespace ZalreDor.Core.Contracts;

public interface IStemSeparationService
{
    Task<IReadOnlyList<StemFile>> SeparateAsync(
        TrackMetadata track,
        CancellationToken cancellationToken = default);
}
