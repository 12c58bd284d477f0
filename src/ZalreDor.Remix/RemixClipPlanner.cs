/*
 * Builds one short hook clip from a track's separated stems to suit a requested style.
 * CreateStyleHook picks a stem through SelectStem and returns null when that stem's path is blank
 * or its file is missing. It then derives the clip length from tempo and asks SelectStart for an
 * offset that keeps the clip inside the stem. The chosen stem also sets the label and gain.
 */
using ZalreDor.Core.Models;
using System;
using System.IO;
using System.Linq;

namespace ZalreDor.Remix;

public sealed class RemixClipPlanner
{
    public RemixClip? CreateStyleHook(
        TrackMetadata track,
        StemPlaybackSet stems,
        StyleTarget target,
        double effectiveBpm)
    {
        ArgumentNullException.ThrowIfNull(track);
        ArgumentNullException.ThrowIfNull(stems);

        var stem = SelectStem(stems, target);
        var sourcePath = stems.GetPath(stem);
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return null;
        }

        // Tempo falls back from the effective BPM to the track's BPM, then to 120; a value is used
        // only if it is strictly between 40 and 240.
        var bpm = effectiveBpm is > 40 and < 240
            ? effectiveBpm
            : track.Bpm is > 40 and < 240
                ? track.Bpm.Value
                : 120;
        var beatCount = target is StyleTarget.MoreEnergy or StyleTarget.Surprise ? 16 : 8;
        // Length is beat count times seconds per beat, clamped to 3–9 s: 8 beats at 120 BPM give 4
        // s, while 16 beats at 60 BPM give 16 s, clamped to 9 s.
        var duration = TimeSpan.FromSeconds(Math.Clamp((60.0 / bpm) * beatCount, 3.0, 9.0));
        var start = SelectStart(stems, stem, duration);

        return new RemixClip(
            Guid.NewGuid(),
            track.Id,
            sourcePath,
            stem,
            start,
            duration,
            stem switch
            {
                StemKind.Vocals => "Vocal-Hook",
                StemKind.Guitar => "Gitarren-Riff",
                StemKind.Drums => "Drum-Fill",
                StemKind.Bass => "Bass-Hook",
                StemKind.Piano => "Piano-Hook",
                _ => "Sound-Hook"
            },
            Confidence: 0.75,
            GainDb: stem == StemKind.Vocals ? -8 : -6);
    }

    private static StemKind SelectStem(StemPlaybackSet stems, StyleTarget target)
    {
        var preferred = target switch
        {
            StyleTarget.Classic => StemKind.Vocals,
            StyleTarget.MoreElectronic => StemKind.Drums,
            StyleTarget.MoreGuitars => StemKind.Guitar,
            StyleTarget.HigherTempo => StemKind.Other,
            StyleTarget.Calmer => stems.HasStem(StemKind.Piano) ? StemKind.Piano : StemKind.Other,
            StyleTarget.MoreEnergy => StemKind.Drums,
            StyleTarget.LessVocals => stems.HasStem(StemKind.Guitar) ? StemKind.Guitar : StemKind.Piano,
            StyleTarget.Surprise => SelectSurpriseStem(stems),
            _ => stems.HasStem(StemKind.Vocals) ? StemKind.Vocals : StemKind.Drums
        };

        // If the preferred stem is absent, the first present stem in enum order is used; First
        // throws InvalidOperationException when no stem is present.
        return stems.HasStem(preferred)
            ? preferred
            : Enum.GetValues<StemKind>().First(stems.HasStem);
    }

    private static StemKind SelectSurpriseStem(StemPlaybackSet stems)
    {
        var available = Enum.GetValues<StemKind>().Where(stems.HasStem).ToArray();
        return available.Length == 0
            ? StemKind.Other
            : available[Random.Shared.Next(available.Length)];
    }

    private static TimeSpan SelectStart(StemPlaybackSet stems, StemKind stem, TimeSpan duration)
    {
        // Vocals start at the most energetic segment lasting at least 2 s, else at the first
        // vocal, else at 12 s. Other stems end 1 s before a first vocal at 8 s or later (first
        // vocal 20 s, clip 4 s gives 15 s), otherwise start at 32% of the stem.
        var safeStart = stem == StemKind.Vocals && stems.VocalSegments.Count > 0
            ? stems.VocalSegments
                .Where(item => item.Duration >= TimeSpan.FromSeconds(2))
                .OrderByDescending(item => item.Energy)
                .FirstOrDefault()?.Start ?? stems.FirstVocal ?? TimeSpan.FromSeconds(12)
            : stems.FirstVocal is { } firstVocal && firstVocal >= TimeSpan.FromSeconds(8)
                ? TimeSpan.FromSeconds(Math.Max(0, firstVocal.TotalSeconds - duration.TotalSeconds - 1))
                : TimeSpan.FromTicks((long)(stems.Duration.Ticks * 0.32));

        // Leaves 250 ms before the stem's end; a 10 s stem with a 9 s clip allows a start of at
        // most 0.75 s.
        var latestStart = stems.Duration - duration - TimeSpan.FromMilliseconds(250);
        if (latestStart < TimeSpan.Zero)
        {
            latestStart = TimeSpan.Zero;
        }

        return safeStart > latestStart ? latestStart : safeStart < TimeSpan.Zero ? TimeSpan.Zero : safeStart;
    }
}
