/*
 * Checks how the remix clip planner builds a style hook from a stem set. It picks the target's
 * stem or falls back to the first stem in the set, sizes the clip in beats from the given tempo or
 * the track's own tempo, places it before the first vocal, and returns null when the chosen stem's
 * file is missing.
 */
using ZalreDor.Core.Models;
using ZalreDor.Remix;

namespace ZalreDor.Tests.Remix;

public sealed class RemixClipPlannerTests
{
    /// <summary>
    /// Writes a one-byte file for each stem kind so that the file-existence checks pass. The last
    /// vocal is the first vocal + 100 s, which stays null when the first vocal is null.
    /// </summary>
    private static StemPlaybackSet StemSet(string folder, TimeSpan? firstVocal, params StemKind[] kinds)
    {
        var stems = kinds
            .Select(kind =>
            {
                var path = Path.Combine(folder, $"{kind}.wav".ToLowerInvariant());
                File.WriteAllBytes(path, [0]);
                return new StemFile(kind, path);
            })
            .ToArray();
        return new StemPlaybackSet(Guid.NewGuid(), "key", stems, TimeSpan.FromSeconds(200), firstVocal, firstVocal + TimeSpan.FromSeconds(100), 0.4, []);
    }

    [Fact]
    public void Style_hook_takes_the_stem_of_the_target_and_ends_before_the_first_vocal()
    {
        var folder = TestAudio.NewFolder();
        var track = new TrackMetadata(Guid.NewGuid(), "track.mp3", "Titel", "Artist", Bpm: 100);
        var stems = StemSet(folder, TimeSpan.FromSeconds(30), StemKind.Vocals, StemKind.Drums, StemKind.Guitar);

        // Worked example: 8 beats × 60/128 s = 3.75 s, and the clip ends at 30 − 1 = 29 s, so it
        // starts at 29 − 3.75 = 25.25 s.
        var clip = new RemixClipPlanner().CreateStyleHook(track, stems, StyleTarget.MoreGuitars, 128);

        Assert.NotNull(clip);
        Assert.Equal(StemKind.Guitar, clip.Stem);
        Assert.Equal("Gitarren-Riff", clip.Label);
        Assert.Equal(stems.GetPath(StemKind.Guitar), clip.FilePath);
        // 8 beats at 128 BPM, ending one second before the vocal at 30 s.
        Assert.Equal(3.75, clip.Duration.TotalSeconds, 6);
        Assert.Equal(25.25, clip.Start.TotalSeconds, 6);
    }

    [Fact]
    public void Missing_stem_falls_back_to_the_first_available_and_a_missing_file_gives_no_clip()
    {
        var folder = TestAudio.NewFolder();
        var track = new TrackMetadata(Guid.NewGuid(), "track.mp3", "Titel", "Artist", Bpm: 60);
        var stems = StemSet(folder, null, StemKind.Drums, StemKind.Bass);

        // The tempo argument 0 makes the planner use the track's own Bpm, 60.
        var clip = new RemixClipPlanner().CreateStyleHook(track, stems, StyleTarget.MoreEnergy, 0);

        // MoreEnergy asks for drums over 16 beats; at the track's 60 BPM that is clamped to 9 s.
        Assert.NotNull(clip);
        Assert.Equal(StemKind.Drums, clip.Stem);
        Assert.Equal(9, clip.Duration.TotalSeconds, 6);
        Assert.Equal(64, clip.Start.TotalSeconds, 6);

        // With no guitar stem present, the planner takes Drums, the first stem in the set.
        var guitarOnly = new RemixClipPlanner().CreateStyleHook(track, stems, StyleTarget.MoreGuitars, 120);
        Assert.Equal(StemKind.Drums, guitarOnly!.Stem);

        // Only the drums file is removed and the bass stem still exists, yet no clip is returned.
        File.Delete(stems.GetPath(StemKind.Drums)!);
        Assert.Null(new RemixClipPlanner().CreateStyleHook(track, stems, StyleTarget.MoreEnergy, 120));
    }
}
