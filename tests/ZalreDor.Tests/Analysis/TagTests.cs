/*
 * Checks tag handling on MP3s made by ffmpeg. The first test reads title, artist, album, genre,
 * ISRC and an embedded cover. The second writes missing tags back while keeping those already in
 * the file, and the third expects a file with a damaged ID3v2 tag to stay byte-for-byte unchanged.
 */
using ZalreDor.Analysis;
using ZalreDor.Core.Models;

namespace ZalreDor.Tests.Analysis;

public class TagTests
{
    [Fact]
    public async Task ReadsTagsAndEmbeddedCover()
    {
        var folder = TestAudio.NewFolder();
        var cover = Ffmpeg.Image(Path.Combine(folder, "cover.png"));
        // The PNG is a second input copied as a video stream. ID3v2.3 is forced, and the stream
        // comment "Cover (front)" sets the attached picture's type.
        var mp3 = Ffmpeg.Mp3(Path.Combine(folder, "song.mp3"), "-i", cover, "-map", "0:a", "-map", "1:v", "-c:v", "copy",
            "-id3v2_version", "3", "-metadata", "title=Lied", "-metadata", "artist=Künstler", "-metadata", "album=Album",
            "-metadata", "genre=House", "-metadata", "TSRC=DEA000000001", "-metadata:s:v", "comment=Cover (front)");

        var track = await new TrackAnalysisService(Path.Combine(folder, "Covers")).ReadMetadataAsync(mp3);

        // Reading tags alone leaves the track InventoryOnly.
        Assert.Equal(("Lied", "Künstler", "Album", "House", "DEA000000001", AnalysisState.InventoryOnly),
            (track.Title, track.Artist, track.Album, track.Genre, track.Isrc, track.AnalysisState));
        Assert.Equal(File.ReadAllBytes(cover), EmbeddedCoverReader.TryRead(mp3));
        Assert.Equal(File.ReadAllBytes(cover), File.ReadAllBytes(track.CoverPath!));
    }

    [Fact]
    public async Task WritesMissingTagsIntoMp3()
    {
        var folder = TestAudio.NewFolder();
        var mp3 = Ffmpeg.Mp3(Path.Combine(folder, "song.mp3"), "-metadata", "title=Eigener Titel");
        // The record's title differs from the file's own title, so the metadata cannot match the
        // recalculation before writing.
        var track = new TrackMetadata(Guid.NewGuid(), mp3, "Anderer Titel", "Künstler", Album: "Album", Bpm: 124.6,
            IntegratedLufs: -9.5, TruePeakDbtp: -1, CoverPath: Ffmpeg.Image(Path.Combine(folder, "cover.png")));
        var service = new TrackAnalysisService(Path.Combine(folder, "Covers"));
        Assert.False(service.MetadataMatchesRecalculation(mp3, track, "song.mp3"));

        var result = await OriginalMp3TagWriter.TryWriteIfNeededAsync(track);

        Assert.Equal(new Mp3TagWriteResult(true, null), result);
        using (var file = TagLib.File.Create(mp3))
        {
            // The title already in the file wins over the record's "Anderer Titel", the missing
            // fields are filled, BPM 124.6 is stored as the integer 125, and the cover becomes the
            // only picture.
            Assert.Equal(("Eigener Titel", "Künstler", "Album", 125u, 1), (file.Tag.Title, file.Tag.FirstPerformer, file.Tag.Album, file.Tag.BeatsPerMinute, file.Tag.Pictures.Length));
            Assert.Contains("LUFS: -9.5", file.Tag.Comment);
        }

        // After one write the file matches the recalculation, so a second write reports no change.
        Assert.True(service.MetadataMatchesRecalculation(mp3, track, "song.mp3"));
        Assert.False((await OriginalMp3TagWriter.TryWriteIfNeededAsync(track)).Changed);
    }

    [Fact]
    public async Task LeavesFileWithDamagedId3v2TagUntouched()
    {
        var folder = TestAudio.NewFolder();
        var mp3 = Ffmpeg.Mp3(Path.Combine(folder, "song.mp3"), "-metadata", "title=Lied");
        var bytes = File.ReadAllBytes(mp3);
        // The first frame claims a size far beyond the end of the tag.
        bytes[14] = bytes[15] = bytes[16] = bytes[17] = 0x7F;
        File.WriteAllBytes(mp3, bytes);

        var result = await OriginalMp3TagWriter.TryWriteIfNeededAsync(new TrackMetadata(Guid.NewGuid(), mp3, "Lied", "Künstler", Album: "Album"));

        Assert.False(result.Changed);
        Assert.Contains("übersprungen", result.Error);
        // A skipped write must leave every byte of the file as it was.
        Assert.Equal(bytes, File.ReadAllBytes(mp3));
    }
}
