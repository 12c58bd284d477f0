/*
 * Tests the scores, warnings, reasons and durations that TransitionPlanner gives a current and a
 * candidate track under tempo and genre targets. The PlanAsync helper builds each request and
 * passes an empty target genre unless one is given.
 */
using ZalreDor.Core.Models;
using ZalreDor.Intelligence;

namespace ZalreDor.Tests.Intelligence;

public sealed class TransitionPlannerTests
{
    private static TrackMetadata Track(double bpm, string? genre = null)
        => new(Guid.NewGuid(), "track.mp3", "Titel", "Artist", Bpm: bpm, Genre: genre);

    private static Task<TransitionPlan> PlanAsync(TrackMetadata current, TrackMetadata candidate, TransitionStrength strength, StyleTarget target, string genre = "")
        => new TransitionPlanner().PlanAsync(new TransitionRequest(current, candidate, strength, target, genre));

    [Fact]
    public async Task Higher_tempo_target_prefers_the_faster_candidate_and_strength_sets_the_length()
    {
        var current = Track(120);

        var faster = await PlanAsync(current, Track(125), TransitionStrength.Gentle, StyleTarget.HigherTempo);
        var slower = await PlanAsync(current, Track(118), TransitionStrength.Radical, StyleTarget.HigherTempo);

        // 50 + (18 - 5 * 1.5) + 5 * 2.2 = 71.5; the slower one gets 50 + 15 - 25 = 40.
        Assert.Equal(71.5, faster.Score, 6);
        Assert.Equal(40, slower.Score, 6);
        Assert.Contains("Zieltitel ist nicht schneller.", slower.Warnings);
        // Duration follows strength: Gentle gives 32 s and Radical gives 8 s.
        Assert.Equal(TimeSpan.FromSeconds(32), faster.Duration);
        Assert.Equal(TimeSpan.FromSeconds(8), slower.Duration);
    }

    [Fact]
    public async Task Target_genre_matches_by_substring_of_the_candidate_and_warns_without_genre()
    {
        var current = Track(120, "Pop");

        // "house" is expected to match "Tech House", ignoring case, as part of the candidate's
        // genre.
        var match = await PlanAsync(current, Track(120, "Tech House"), TransitionStrength.Clear, StyleTarget.Genre, "house");
        var other = await PlanAsync(current, Track(120, "Rock"), TransitionStrength.Clear, StyleTarget.Genre, "house");
        var none = await PlanAsync(current, Track(120), TransitionStrength.Clear, StyleTarget.Genre, "house");

        // A genre match scores the full 100.
        Assert.Equal(100, match.Score);
        // From the same base of 50 + 18, a different genre costs 24 points and a missing genre
        // costs 16.
        Assert.Equal(50 + 18 - 24, other.Score, 6);
        Assert.Equal(50 + 18 - 16, none.Score, 6);
        Assert.Contains("Zieltitel besitzt keine Genreangabe.", none.Warnings);
        Assert.Contains(other.Reasons, reason => reason.StartsWith("Stilwechsel Pop"));
    }
}
