/*
 * Contract deriving a linear gain for a track from a LUFS target and headroom.
 */
using ZalreDor.Core.Models;

namespace ZalreDor.Core.Contracts;

public interface INormalizationService
{
    double CalculateLinearGain(TrackMetadata track, double targetLufs, double headroomDb);
}
