/*
 * A class fixture runs one separation of a generated three-second mix and shares its root, track
 * and result with every test in the class. xUnit runs InitializeAsync before the first test and
 * DisposeAsync after the last one. The tests check the six stems and the vocal analysis, then a
 * second service that cannot start an interpreter answering from the cache on disk, and finally
 * cancellation in a separate root.
 */
using ZalreDor.Core.Models;
using ZalreDor.Stems;

namespace ZalreDor.Tests.Stems;

/// <summary>
/// Runs one separation through the real runner in Debian's python3 and shares it.
/// </summary>
public sealed class SeparatedTrackFixture : IAsyncLifetime
{
    /// <summary>
    /// The root outlives each service instance, so later services find the cached stems in it.
    /// </summary>
    public string Root { get; } = TestAudio.NewFolder();
    public TrackMetadata Track { get; private set; } = null!;
    public StemPlaybackSet Result { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Track = StemTestSetup.CreateTrack(Root);
        // The service is disposed right after separating, while the stems stay on disk for the
        // tests.
        await using var cache = new StemCacheService(StemTestSetup.CreateOptions(Root));
        Result = await cache.GetOrCreateAsync(Track);
    }

    public Task DisposeAsync()
    {
        Directory.Delete(Root, recursive: true);
        return Task.CompletedTask;
    }
}

public sealed class StemCacheServiceTests : IClassFixture<SeparatedTrackFixture>
{
    private readonly SeparatedTrackFixture _fixture;

    public StemCacheServiceTests(SeparatedTrackFixture fixture) => _fixture = fixture;

    [Fact]
    public void GetOrCreateAsync_SeparatesSixStemsAndAnalysesTheVocals()
    {
        StemPlaybackSet set = _fixture.Result;
        Assert.True(set.HasAllSixStems);
        Assert.All(set.Stems, stem => Assert.True(File.Exists(stem.FilePath)));
        Assert.True(set.HasVocals);
        // The voice sounds from 0.5 s to 2.5 s; both ranges allow 0.2 s either way.
        Assert.InRange(set.FirstVocal!.Value.TotalSeconds, 0.3, 0.8);
        Assert.InRange(set.LastVocal!.Value.TotalSeconds, 2.2, 2.7);
        string directory = Path.GetDirectoryName(set.GetPath(StemKind.Vocals))!;
        // The vocal analysis is saved as stem-analysis.json next to the vocal stem.
        Assert.True(File.Exists(Path.Combine(directory, "stem-analysis.json")));
    }

    [Fact]
    public async Task SecondRequest_IsServedFromTheCacheWithoutSeparating()
    {
        // No interpreter can start, so only the cache can answer.
        await using var cache = new StemCacheService(
            StemTestSetup.CreateOptions(_fixture.Root, python: Path.Combine(_fixture.Root, "missing-python")));

        // TryGetCached answers synchronously, and GetOrCreateAsync must return the same stems
        // without starting an interpreter.
        Assert.NotNull(cache.TryGetCached(_fixture.Track));
        StemPlaybackSet again = await cache.GetOrCreateAsync(_fixture.Track);
        Assert.Equal(_fixture.Result.Stems, again.Stems);
    }

    [Fact]
    public async Task CancelPreparation_CancelsARunningSeparation()
    {
        // A separate root keeps this cancelled run away from the fixture's cache.
        string root = TestAudio.NewFolder();
        try
        {
            TrackMetadata track = StemTestSetup.CreateTrack(root);
            await using var cache = new StemCacheService(StemTestSetup.CreateOptions(root));
            Task<StemPlaybackSet> running = cache.GetOrCreateAsync(track);
            var deadline = DateTime.UtcNow.AddMinutes(2);
            // Cancellation is retried every 50 ms until the task ends, so an early call does not
            // let the separation finish unnoticed; the deadline caps the loop at two minutes.
            while (!running.IsCompleted && DateTime.UtcNow < deadline)
            {
                cache.CancelPreparation(track.Id);
                await Task.Delay(50);
            }

            // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
            // A cancelled separation leaves nothing in the cache.
            Assert.Null(cache.TryGetCached(track));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
