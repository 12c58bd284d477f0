/*
 * Scores how well a candidate track follows the current one on a 0–100 scale, and picks a
 * transition description and a fixed length from the requested strength. PlanAsync starts at 50
 * and adds a tempo-closeness term plus one term for the style target. Private helpers compute the
 * target term and append reason and warning texts to the lists handed to the plan. All work is
 * synchronous, and the returned task is already completed.
 */
using ZalreDor.Core.Contracts;
using ZalreDor.Core.Models;

namespace ZalreDor.Intelligence;

public sealed class TransitionPlanner : ITransitionPlanner
{
    /// <summary>
    /// Keywords are matched as case-insensitive substrings. Some keywords appear in more than one
    /// list (disco, house, edm), so one genre can satisfy several targets.
    /// </summary>
    private static readonly string[] ElectronicGenres = { "electro", "edm", "house", "techno", "dance", "trance", "disco", "club", "synth" };
    private static readonly string[] GuitarGenres = { "rock", "metal", "punk", "indie", "alternative", "country", "blues" };
    private static readonly string[] ClassicGenres = { "oldies", "classic", "schlager", "soul", "funk", "disco", "rock'n'roll", "rockabilly" };
    private static readonly string[] ModernGenres = { "pop", "dance", "edm", "house", "hip hop", "rap", "trap", "electro" };

    public Task<TransitionPlan> PlanAsync(
        TransitionRequest request,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here, because nothing after this awaits.
        cancellationToken.ThrowIfCancellationRequested();
        var reasons = new List<string>();
        var warnings = new List<string>();
        var score = 50d;

        if (request.Current.Bpm is > 0 && request.Candidate.Bpm is > 0) {
            var bpmDistance = Math.Abs(
                request.Current.Bpm.Value - request.Candidate.Bpm.Value);
            // The bonus falls by 1.5 points per BPM of difference, with a floor of -20. A 4 BPM
            // gap gives +12, 12 BPM gives 0, and 30 BPM is capped at -20. A missing or
            // non-positive tempo on either side adds nothing.
            score += Math.Max(-20, 18 - (bpmDistance * 1.5));
            reasons.Add($"Tempo-Abstand {bpmDistance:0.0} BPM");
        }

        // Exactly one target term is added. Surprise adds a random value in [-4, 24), and an
        // unrecognised target adds 0.
        score += request.Target switch {
            StyleTarget.HigherTempo => ScoreHigherTempo(
                request.Current.Bpm,
                request.Candidate.Bpm,
                reasons,
                warnings),
            StyleTarget.LowerTempo => ScoreLowerTempo(
                request.Current.Bpm,
                request.Candidate.Bpm,
                reasons,
                warnings),
            StyleTarget.MoreVocals => ScoreMetric(
                request.Candidate.VocalShare - request.Current.VocalShare,
                "mehr Gesang",
                reasons),
            StyleTarget.LessVocals => ScoreMetric(
                request.Current.VocalShare - request.Candidate.VocalShare,
                "weniger Gesang",
                reasons),
            StyleTarget.MoreEnergy => ScoreMetric(
                request.Candidate.Energy - request.Current.Energy,
                "mehr Energie",
                reasons),
            StyleTarget.Calmer => ScoreMetric(
                request.Current.Energy - request.Candidate.Energy,
                "ruhiger",
                reasons),
            StyleTarget.MoreGuitars => ScoreGenre(
                request.Candidate.Genre,
                GuitarGenres,
                "Gitarren-/Rock-Stil",
                reasons),
            StyleTarget.MoreElectronic => ScoreGenre(
                request.Candidate.Genre,
                ElectronicGenres,
                "elektronischer Stil",
                reasons),
            StyleTarget.Modern => ScoreGenre(
                request.Candidate.Genre,
                ModernGenres,
                "moderner Stil",
                reasons),
            StyleTarget.Classic => ScoreGenre(
                request.Candidate.Genre,
                ClassicGenres,
                "klassischer Stil",
                reasons),
            StyleTarget.Genre => ScoreTargetGenre(
                request.Candidate.Genre,
                request.TargetGenre,
                reasons,
                warnings),
            StyleTarget.Surprise => Random.Shared.NextDouble() * 28 - 4,
            _ => 0
        };

        // A genre change only adds a reason and leaves the score unchanged.
        if (!string.IsNullOrWhiteSpace(request.Current.Genre) &&
            !string.IsNullOrWhiteSpace(request.Candidate.Genre) &&
            !request.Current.Genre.Equals(
                request.Candidate.Genre,
                StringComparison.OrdinalIgnoreCase)) {
            reasons.Add(
                $"Stilwechsel {request.Current.Genre} → {request.Candidate.Genre}");
        }

        var style = request.Strength switch {
            TransitionStrength.Gentle =>
                "Lange harmonische Überblendung",
            TransitionStrength.Noticeable =>
                "Taktsynchroner Wechsel mit kontrolliertem Bass-Handover",
            TransitionStrength.Clear =>
                "Deutlicher Basswechsel mit Stem-Hook",
            TransitionStrength.Radical =>
                "Kurzer Wechsel mit markantem Hook oder Drum-Fill",
            _ => "Taktsynchroner Standardübergang"
        };
        // Fixed lengths per strength; unknown strength values get the same 24 s as Noticeable.
        var length = request.Strength switch {
            TransitionStrength.Gentle => TimeSpan.FromSeconds(32),
            TransitionStrength.Noticeable => TimeSpan.FromSeconds(24),
            TransitionStrength.Clear => TimeSpan.FromSeconds(16),
            TransitionStrength.Radical => TimeSpan.FromSeconds(8),
            _ => TimeSpan.FromSeconds(24)
        };

        // The raw sum can exceed the range (50 + 18 + 35 = 103), so it is clamped to 0–100.
        return Task.FromResult(
            new TransitionPlan(
                Math.Clamp(score, 0, 100),
                style,
                TimeSpan.Zero,
                length,
                reasons,
                warnings));
    }

    private static double ScoreHigherTempo(
        double? current,
        double? candidate,
        List<string> reasons,
        List<string> warnings)
    {
        // A missing or non-positive tempo contributes 0 and adds no message.
        if (current is not > 0 || candidate is not > 0) return 0;
        var delta = candidate.Value - current.Value;
        // The tempo must rise by more than 1 BPM, or a warning is added and 25 points are removed.
        // A rise scores 2.2 points per BPM within 4–28: 1.5 BPM gives 4, 5 BPM gives 11, and 20
        // BPM is capped at 28.
        if (delta <= 1) {
            warnings.Add("Zieltitel ist nicht schneller.");
            return -25;
        }

        reasons.Add($"Tempo steigt um {delta:0.0} BPM");
        return Math.Clamp(delta * 2.2, 4, 28);
    }

    private static double ScoreLowerTempo(
        double? current,
        double? candidate,
        List<string> reasons,
        List<string> warnings)
    {
        if (current is not > 0 || candidate is not > 0) return 0;
        // The difference is taken the other way from ScoreHigherTempo, so a faster candidate gets
        // the -25 warning.
        var delta = current.Value - candidate.Value;
        if (delta <= 1) {
            warnings.Add("Zieltitel ist nicht langsamer.");
            return -25;
        }

        reasons.Add($"Tempo sinkt um {delta:0.0} BPM");
        return Math.Clamp(delta * 2.2, 4, 28);
    }

    private static double ScoreMetric(
        double delta,
        string label,
        List<string> reasons)
    {
        // The caller passes the delta already oriented toward the target. A reason is listed only
        // for a positive delta, and the score scales by 0.45 within -22..28, so 20 gives +9 and
        // -60 is capped at -22.
        if (delta > 0) reasons.Add(label);
        return Math.Clamp(delta * 0.45, -22, 28);
    }

    private static double ScoreGenre(
        string? genre,
        IReadOnlyList<string> keywords,
        string label,
        List<string> reasons)
    {
        // A missing genre costs 4 points, a genre matching no keyword costs 12, and any substring
        // match earns 24. For example, 'Synthpop' matches 'synth'.
        if (string.IsNullOrWhiteSpace(genre)) return -4;
        if (!keywords.Any(keyword =>
                genre.Contains(keyword, StringComparison.OrdinalIgnoreCase))) return -12;

        reasons.Add($"{label}: {genre}");
        return 24;
    }

    private static double ScoreTargetGenre(
        string? candidateGenre,
        string? targetGenre,
        List<string> reasons,
        List<string> warnings)
    {
        if (string.IsNullOrWhiteSpace(targetGenre)) return 0;
        if (string.IsNullOrWhiteSpace(candidateGenre)) {
            warnings.Add("Zieltitel besitzt keine Genreangabe.");
            return -16;
        }
        // The candidate genre must contain the whole target text. Target 'house' matches 'Deep
        // House', but target 'Deep House' does not match 'House'. An empty target leaves the score
        // unchanged, and a mismatch adds no warning.
        if (!candidateGenre.Contains(targetGenre, StringComparison.OrdinalIgnoreCase))
            return -24;

        reasons.Add($"Zielgenre erreicht: {candidateGenre}");
        return 35;
    }
}
