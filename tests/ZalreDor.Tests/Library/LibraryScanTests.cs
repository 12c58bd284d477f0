/*
 * Runs a library scan end to end on generated files. AudioFolderScanner lists audio files under a
 * folder, leaving out an excluded subfolder and a text file. TrackRepository stores one analysed
 * and one inventory-only record, reads them back with their file states, then deletes a
 * subfolder's tracks and records that folder as excluded until the exclusion is removed.
 */
using ZalreDor.Core.Models;
using ZalreDor.Library;

namespace ZalreDor.Tests.Library;

public class LibraryScanTests
{
    private static string Tone(string path)
    {
        // Creates the parent so that nested folders such as Sub and Work exist before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return TestAudio.WriteWav(path, 1, t => TestAudio.Sine(t, 440, 0.5));
    }

    [Fact]
    public async Task ScannedFolderIsStoredReadBackAndCanBeRemoved()
    {
        var root = TestAudio.NewFolder();
        var music = Path.Combine(root, "Music");
        var analysed = Tone(Path.Combine(music, "a.wav"));
        var inventoried = Tone(Path.Combine(music, "Sub", "b.wav"));
        Tone(Path.Combine(music, "Work", "session.wav"));
        File.WriteAllText(Path.Combine(music, "notes.txt"), "kein Audio");

        // The second argument names the folder to leave out, so session.wav is not listed, and
        // notes.txt is not audio.
        var files = AudioFolderScanner.Scan(music, Path.Combine(music, "Work"));
        Assert.Equal(new[] { analysed, inventoried }, files);

        var repository = new TrackRepository(Path.Combine(root, "Database", "library.db"));
        await repository.InitializeAsync();
        await repository.UpsertAsync(new TrackMetadata(Guid.NewGuid(), analysed, "Alpha", "Artist A",
            Bpm: 120, IntegratedLufs: -9.5, TruePeakDbtp: -1.2, Duration: TimeSpan.FromSeconds(1), AnalysisState: AnalysisState.Ready));
        await repository.UpsertAsync(new TrackMetadata(Guid.NewGuid(), inventoried, "Beta", "Artist B", AnalysisState: AnalysisState.InventoryOnly));
        // Writes are flushed before the reads below.
        await repository.FlushAsync();

        var tracks = await repository.GetAllAsync();
        Assert.Equal(new[] { "Alpha", "Beta" }, tracks.Select(track => track.Title));
        Assert.Equal(120, tracks[0].Bpm);
        Assert.Equal(-9.5, tracks[0].IntegratedLufs);
        var states = await repository.GetFileStatesAsync();
        // File states are keyed by full path, and the stored size must equal the file's size on
        // disk.
        Assert.Equal(new FileInfo(analysed).Length, states[analysed].FileSize);
        Assert.True(states[analysed].HasCompleteAnalysis);
        // An inventory-only record counts as a complete inventory but not a complete analysis.
        Assert.True(states[inventoried].HasCompleteInventory);
        Assert.False(states[inventoried].HasCompleteAnalysis);

        // The folder is passed with a trailing separator, and one track is deleted. The exclusion
        // is then listed without the separator.
        Assert.Equal(1, await repository.DeleteFolderAsync(Path.Combine(music, "Sub") + Path.DirectorySeparatorChar));
        Assert.Equal(new[] { Path.Combine(music, "Sub") }, await repository.GetExcludedFoldersAsync());
        Assert.Equal(new[] { analysed }, (await repository.GetAllAsync()).Select(track => track.FilePath));
        await repository.RemoveFolderExclusionAsync(Path.Combine(music, "Sub"));
        Assert.Empty(await repository.GetExcludedFoldersAsync());
    }
}
