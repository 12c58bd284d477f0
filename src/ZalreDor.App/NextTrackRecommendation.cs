using ZalreDor.Core.Models;

namespace ZalreDor.App;

/// <summary>
/// One entry of the next-track suggestions; Score is the AI candidate score (0–99).
/// </summary>
public sealed record NextTrackRecommendation(Guid TrackId, string Display, double Score, string Reason)
{
    public string ScoreText => $"{Score:0} %";

    public static NextTrackRecommendation From(TrackMetadata track, double score, string reason) =>
        new(track.Id, $"{track.Artist} – {track.Title}", score, reason);
}

/// <summary>
/// A ranked AI candidate; the sort keys are StyleMatch, IsWish, Score, then AnalysisRank and
/// TieBreaker ascending.
/// </summary>
internal sealed record AiCandidateRank(TrackMetadata Track, double Score, bool StyleMatch, bool IsWish, int AnalysisRank, int TieBreaker);
