using ZalreDor.Analysis;
using ZalreDor.Core.Models;
using ZalreDor.Stubs.CoverService;

namespace ZalreDor.Tests.Analysis;

public class CoverLookupTests
{
    [Fact]
    public async Task MissingCoverIsFoundOnlineElseNullAndLogged()
    {
        var folder = TestAudio.NewFolder();
        var images = Directory.CreateDirectory(Path.Combine(folder, "Images")).FullName;
        var cover = Ffmpeg.Image(Path.Combine(images, "Artist A - Song A.png"));
        Ffmpeg.Image(Path.Combine(images, "Artist C - Song C.png"), "blue");
        TrackMetadata Track(string name) => new(Guid.NewGuid(),
            TestAudio.WriteWav(Path.Combine(folder, name + ".wav"), 0.1, _ => 0f), "Song " + name, "Artist " + name);
        var server = new CoverServiceStandIn(images);
        Environment.SetEnvironmentVariable(CoverArtLookupService.ServiceUrlVariable, server.BaseAddress);
        try
        {
            var service = new TrackAnalysisService(Path.Combine(folder, "Cache", "Covers"));

            var found = await service.CompleteInventoryMetadataAsync(Track("A"));
            Assert.Equal(Path.Combine(folder, "Cache", "Covers", "Online", "Artist A - Song A.png"), found.CoverPath);
            Assert.Equal(File.ReadAllBytes(cover), File.ReadAllBytes(found.CoverPath!));
            Assert.Null((await service.CompleteInventoryMetadataAsync(Track("B"))).CoverPath);
            // Disposing here makes the lookup for C fail although its image exists, so the third
            // log line is an error rather than "no cover". The finally block then calls Dispose a
            // second time.
            server.Dispose();
            Assert.Null((await service.CompleteInventoryMetadataAsync(Track("C"))).CoverPath);
        }
        finally
        {
            server.Dispose();
            Environment.SetEnvironmentVariable(CoverArtLookupService.ServiceUrlVariable, null);
        }

        var log = File.ReadAllLines(Path.Combine(folder, "Logs", "CoverDownload.log"));
        // One log line per lookup, in call order.
        Assert.Equal(3, log.Length);
        Assert.Contains("gespeichert", log[0]);
        Assert.Contains("kein Cover gefunden", log[1]);
        Assert.Contains("Fehler", log[2]);
    }
}
