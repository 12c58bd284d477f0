/*
 * Fills empty ID3 fields of MP3 files from analysis results and keeps a delimited analysis block
 * in the comment. WriteIfNeededCore runs on the thread pool and first requires two consecutive
 * valid MPEG frame headers within the first MiB after any ID3v2 tag, then the
 * HasStructurallySafeId3v2Tag check, before opening the file with TagLib. Apart from the comment,
 * whose earlier analysis block is replaced, only empty fields are filled. Per-file failures become
 * a German skip message in the result, cancellation propagates, and the file is saved only when
 * something changed.
 */
using System.Globalization;
using System.Buffers;
using System.Text.RegularExpressions;
using ZalreDor.Core.Models;
using TagLib;
using File = System.IO.File;

namespace ZalreDor.Analysis;

/// <summary>
/// Results are (false, null) for non-MP3 files or nothing to change, (true, null) after a change,
/// and (false, message) when the file was skipped.
/// </summary>
public readonly record struct Mp3TagWriteResult(bool Changed, string? Error);

public static partial class OriginalMp3TagWriter
{
    /// <summary>
    /// MergeAnalysisBlock matches both markers literally; renaming them would leave blocks written
    /// under the old markers in place and append a second block.
    /// </summary>
    private const string BlockStart = "[DJ-Play 4.0 Analyse]";
    private const string BlockEnd = "[/DJ-Play 4.0 Analyse]";
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes; a file whose first pair of valid frames does not lie
    /// within this window after the ID3v2 tag counts as having no MPEG audio.
    /// </summary>
    private const int MpegScanBytes = 1 << 20;

    /// <summary>
    /// Compatibility wrapper returning the warning text when an MP3 had to be skipped.
    /// Returns null when the selective writer changed the tags or needed no change.
    /// </summary>
    public static async Task<string?> TryWriteAsync(TrackMetadata track, CancellationToken cancellationToken = default)
    {
        // Error is null both when tags changed and when nothing needed changing, so callers of
        // this wrapper cannot tell those cases apart.
        var result = await TryWriteIfNeededAsync(track, cancellationToken).ConfigureAwait(false);
        return result.Error;
    }

    public static async Task<Mp3TagWriteResult> TryWriteIfNeededAsync(TrackMetadata track, CancellationToken cancellationToken = default)
    {
        if (!Path.GetExtension(track.FilePath).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            return new Mp3TagWriteResult(false, null);
        }

        try
        {
            // Because the token is passed to Task.Run, a token cancelled before the work starts
            // throws OperationCanceledException here, which the next catch rethrows.
            return await Task.Run(() => WriteIfNeededSafely(track, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Do not rethrow this into the whole scan. It is a per-file problem.
            return CreateSkipResult(track.FilePath, ex.Message);
        }
    }

    /// <summary>
    /// Turns every exception except cancellation into a skip result carrying its message; the catch
    /// branches differ only in the type they name.
    /// </summary>
    private static Mp3TagWriteResult WriteIfNeededSafely(TrackMetadata track, CancellationToken cancellationToken)
    {
        try
        {
            return WriteIfNeededCore(track, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (CorruptFileException ex)
        {
            return CreateSkipResult(track.FilePath, ex.Message);
        }
        catch (InvalidDataException ex)
        {
            return CreateSkipResult(track.FilePath, ex.Message);
        }
        catch (IOException ex)
        {
            return CreateSkipResult(track.FilePath, ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            return CreateSkipResult(track.FilePath, ex.Message);
        }
        catch (Exception ex)
        {
            return CreateSkipResult(track.FilePath, ex.Message);
        }
    }

    /// <summary>
    /// With save set to false the same checks and edits run in memory only, so Changed reports
    /// whether a write would be needed.
    /// </summary>
    private static Mp3TagWriteResult WriteIfNeededCore(TrackMetadata track, CancellationToken cancellationToken, bool save = true)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Scan a bounded prefix for a real MPEG frame and require two consecutive valid frames.
        // This avoids accepting random 0xFF 0xFB bytes in compressed audio data.
        if (!ContainsMpegAudio(track.FilePath, cancellationToken))
        {
            return new Mp3TagWriteResult(
                false,
                $"ID3-Tags wurden für '{Path.GetFileName(track.FilePath)}' übersprungen: Es wurde kein gültiger MPEG-Audiostream gefunden.");
        }

        if (!HasStructurallySafeId3v2Tag(track.FilePath, cancellationToken, out var id3Error))
        {
            return CreateSkipResult(track.FilePath, id3Error);
        }

        using var file = TagLib.File.Create(track.FilePath);
        var tag = file.Tag;
        var changed = false;

        if (string.IsNullOrWhiteSpace(tag.Title) && !string.IsNullOrWhiteSpace(track.Title))
        {
            tag.Title = track.Title.Trim();
            changed = true;
        }

        if (tag.Performers.Length == 0 && !string.IsNullOrWhiteSpace(track.Artist) &&
            !track.Artist.Equals("Unbekannt", StringComparison.OrdinalIgnoreCase) &&
            !track.Artist.Equals("unknown", StringComparison.OrdinalIgnoreCase))
        {
            tag.Performers = [track.Artist.Trim()];
            changed = true;
        }

        // Also fires for performers already in the file, so a tag with artists but no album
        // artists is changed even when the track supplies nothing.
        if (tag.AlbumArtists.Length == 0 && tag.Performers.Length > 0)
        {
            tag.AlbumArtists = tag.Performers;
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(tag.Album) && !string.IsNullOrWhiteSpace(track.Album))
        {
            tag.Album = track.Album.Trim();
            changed = true;
        }

        if (tag.Genres.Length == 0 && !string.IsNullOrWhiteSpace(track.Genre))
        {
            tag.Genres = [track.Genre.Trim()];
            changed = true;
        }

        if (tag.BeatsPerMinute == 0 && track.Bpm is > 0)
        {
            // Rounds and clamps into 1..999: 127.6 becomes 128, while 0.3 rounds to 0 and is
            // clamped up to 1.
            tag.BeatsPerMinute = (uint)Math.Clamp((int)Math.Round(track.Bpm.Value), 1, 999);
            changed = true;
        }

        var commentBlock = BuildAnalysisBlock(track);
        // The block carries every analysis value and the timestamp, and the merge trims the old
        // comment, so any differing value or surrounding whitespace counts as a change.
        var mergedComment = MergeAnalysisBlock(tag.Comment, commentBlock);
        if (!string.Equals(tag.Comment ?? string.Empty, mergedComment, StringComparison.Ordinal))
        {
            tag.Comment = mergedComment;
            changed = true;
        }

        // Picture reads the cover from its path; it is added only when the tag holds no picture at
        // all.
        if (tag.Pictures.Length == 0 && !string.IsNullOrWhiteSpace(track.CoverPath) && File.Exists(track.CoverPath))
        {
            var picture = new Picture(track.CoverPath)
            {
                Type = PictureType.FrontCover,
                Description = "Cover"
            };
            tag.Pictures = [picture];
            changed = true;
        }

        // Cancelling here discards all in-memory edits and leaves the file untouched.
        cancellationToken.ThrowIfCancellationRequested();
        if (changed && save)
        {
            file.Save();
        }
        return new Mp3TagWriteResult(changed, null);
    }

    private static bool ContainsMpegAudio(string filePath, CancellationToken cancellationToken)
    {
        if (!File.Exists(filePath))
        {
            return false;
        }

        using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 4096,
            options: FileOptions.SequentialScan);

        if (stream.Length < 4)
        {
            return false;
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Audio is expected right after the ID3v2 tag; a tag size reaching the end of the file
        // leaves nothing to scan.
        var scanStart = ReadId3v2End(stream);
        if (scanStart >= stream.Length)
        {
            return false;
        }

        stream.Position = scanStart;
        // The cast is safe because the count is at most MpegScanBytes; Rent may return a larger
        // array, so only the first offset bytes are examined.
        var byteCount = (int)Math.Min(MpegScanBytes, stream.Length - scanStart);
        var buffer = ArrayPool<byte>.Shared.Rent(byteCount);
        try
        {
            var offset = 0;
            while (offset < byteCount)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var read = stream.Read(buffer, offset, byteCount - offset);
                if (read == 0) break;
                offset += read;
            }

            return HasTwoConsecutiveMpegFrames(buffer.AsSpan(0, offset));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Returns the offset just past an ID3v2 tag, or 0 without a valid header. Size bytes 00 00 02
    /// 01 give (2 &lt;&lt; 7) | 1 = 257, so audio starts at 10 + 257 = 267, or 277 when flag bit
    /// 0x10 announces a footer; the result never exceeds the file length.
    /// </summary>
    private static long ReadId3v2End(FileStream stream)
    {
        Span<byte> header = stackalloc byte[10];
        stream.Position = 0;
        if (stream.Read(header) < header.Length || header[0] != (byte)'I' || header[1] != (byte)'D' || header[2] != (byte)'3')
        {
            return 0;
        }

        // Reject invalid synchsafe sizes instead of scanning through the audio body.
        if ((header[6] | header[7] | header[8] | header[9]) >= 0x80)
        {
            return 0;
        }

        var tagSize = ((long)header[6] << 21) | ((long)header[7] << 14) | ((long)header[8] << 7) | header[9];
        var hasFooter = (header[5] & 0x10) != 0;
        var footerSize = hasFooter ? 10L : 0L;
        return Math.Min(stream.Length, 10 + tagSize + footerSize);
    }

    /// <summary>
    /// Slides one byte at a time; a candidate counts only if another valid header, fully inside the
    /// data, starts exactly one frame length later.
    /// </summary>
    private static bool HasTwoConsecutiveMpegFrames(ReadOnlySpan<byte> data)
    {
        for (var offset = 0; offset <= data.Length - 4; offset++)
        {
            if (!TryGetMpegFrameLength(data[offset..], out var firstLength))
            {
                continue;
            }

            var nextOffset = offset + firstLength;
            if (nextOffset <= data.Length - 4 && TryGetMpegFrameLength(data[nextOffset..], out _))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// For header FF FB 90 00, version bits 11 mean MPEG-1, layer bits 01 Layer III, bitrate index
    /// 9 gives 128 kbps and sample-rate index 0 gives 44100 Hz, so the frame is 144 * 128000 /
    /// 44100 + 0 = 417 bytes.
    /// </summary>
    private static bool TryGetMpegFrameLength(ReadOnlySpan<byte> data, out int frameLength)
    {
        frameLength = 0;
        if (data.Length < 4 || data[0] != 0xFF || (data[1] & 0xE0) != 0xE0)
        {
            return false;
        }

        var versionBits = (data[1] >> 3) & 0x03;
        var layerBits = (data[1] >> 1) & 0x03;
        var bitrateIndex = (data[2] >> 4) & 0x0F;
        var sampleRateIndex = (data[2] >> 2) & 0x03;
        var paddingBit = (data[2] >> 1) & 0x01;

        // Rejecting the reserved version, reserved layer, free-format and invalid bitrate indices
        // and the reserved sample-rate index also keeps the table lookups below in range.
        if (versionBits == 0b01 || layerBits == 0b00 || bitrateIndex == 0 || bitrateIndex == 0x0F || sampleRateIndex == 0b11)
        {
            return false;
        }

        var isMpeg1 = versionBits == 0b11;
        var sampleRate = GetSampleRate(versionBits, sampleRateIndex);
        var bitrateKbps = GetBitrateKbps(isMpeg1, layerBits, bitrateIndex);
        if (sampleRate <= 0 || bitrateKbps <= 0)
        {
            return false;
        }

        var bitrate = bitrateKbps * 1000;
        frameLength = layerBits switch
        {
            0b11 => (12 * bitrate / sampleRate + paddingBit) * 4,   // Layer I
            0b10 => 144 * bitrate / sampleRate + paddingBit,        // Layer II
            _ => isMpeg1
                ? 144 * bitrate / sampleRate + paddingBit           // Layer III / MPEG-1
                : 72 * bitrate / sampleRate + paddingBit            // Layer III / MPEG-2 and 2.5
        };

        // Lengths under 24 are refused, so the second header is always looked for well past the
        // first.
        return frameLength >= 24;
    }

    private static int GetSampleRate(int versionBits, int sampleRateIndex)
    {
        // MPEG-2 halves and MPEG-2.5 quarters the MPEG-1 rates, e.g. index 1 gives 24000 Hz for
        // MPEG-2.
        ReadOnlySpan<int> baseRates = [44100, 48000, 32000];
        var baseRate = baseRates[sampleRateIndex];
        return versionBits switch
        {
            0b11 => baseRate,       // MPEG-1
            0b10 => baseRate / 2,   // MPEG-2
            0b00 => baseRate / 4,   // MPEG-2.5
            _ => 0
        };
    }

    /// <summary>
    /// Tables hold kbps per bitrate index; layer bits 11, 10 and 01 mean Layers I, II and III, and
    /// MPEG-2 and 2.5 share one table for Layers II and III.
    /// </summary>
    private static int GetBitrateKbps(bool isMpeg1, int layerBits, int bitrateIndex)
    {
        ReadOnlySpan<int> mpeg1Layer1 = [0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448, 0];
        ReadOnlySpan<int> mpeg1Layer2 = [0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384, 0];
        ReadOnlySpan<int> mpeg1Layer3 = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0];
        ReadOnlySpan<int> mpeg2Layer1 = [0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256, 0];
        ReadOnlySpan<int> mpeg2Layer23 = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0];

        if (isMpeg1)
        {
            return layerBits switch
            {
                0b11 => mpeg1Layer1[bitrateIndex],
                0b10 => mpeg1Layer2[bitrateIndex],
                0b01 => mpeg1Layer3[bitrateIndex],
                _ => 0
            };
        }

        return layerBits == 0b11 ? mpeg2Layer1[bitrateIndex] : mpeg2Layer23[bitrateIndex];
    }

    private static Mp3TagWriteResult CreateSkipResult(string filePath, string? reason)
    {
        var details = string.IsNullOrWhiteSpace(reason) ? "unbekannter Dateifehler" : reason.Trim();
        return new Mp3TagWriteResult(
            false,
            $"ID3-Tags wurden für '{Path.GetFileName(filePath)}' übersprungen: {details}");
    }

    /// <summary>
    /// Optional lines are left out when their value is absent, or for BPM and vocal share not
    /// positive; Energie, Start and Ende always appear, and numbers use invariant culture, so a BPM
    /// of 127.96 is written as 128.0.
    /// </summary>
    private static string BuildAnalysisBlock(TrackMetadata track)
    {
        var lines = new List<string>
        {
            BlockStart
        };

        if (track.Bpm is > 0)
        {
            lines.Add("BPM: " + track.Bpm.Value.ToString("0.0", CultureInfo.InvariantCulture));
        }

        if (!string.IsNullOrWhiteSpace(track.MusicalKey))
        {
            lines.Add("Tonart: " + track.MusicalKey);
        }

        if (track.IntegratedLufs is not null)
        {
            lines.Add("LUFS: " + track.IntegratedLufs.Value.ToString("0.0", CultureInfo.InvariantCulture));
        }

        if (track.TruePeakDbtp is not null)
        {
            lines.Add("True Peak: " + track.TruePeakDbtp.Value.ToString("0.0", CultureInfo.InvariantCulture) + " dBTP");
        }

        lines.Add("Energie: " + track.Energy.ToString("0", CultureInfo.InvariantCulture) + " %");
        lines.Add($"Start: {track.StartType}");
        lines.Add($"Ende: {track.EndType}");
        if (track.VocalShare > 0)
        {
            lines.Add("Gesangsanteil: " + track.VocalShare.ToString("0.0", CultureInfo.InvariantCulture) + " %");
        }

        if (track.AnalyzedAt is not null)
        {
            lines.Add($"Analysiert: {track.AnalyzedAt.Value:yyyy-MM-dd HH:mm:ss zzz}");
        }

        lines.Add(BlockEnd);
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The lazy, multi-line pattern removes every earlier block from start to end marker; text such
    /// as 'Nice track' is kept, followed by a blank line and the new block, while a start marker
    /// without an end marker is left as it is.
    /// </summary>
    private static string MergeAnalysisBlock(string? existingComment, string newBlock)
    {
        var current = existingComment?.Trim() ?? string.Empty;
        var pattern = Regex.Escape(BlockStart) + ".*?" + Regex.Escape(BlockEnd);
        current = Regex.Replace(current, pattern, string.Empty, RegexOptions.Singleline).Trim();

        if (string.IsNullOrWhiteSpace(current))
        {
            return newBlock;
        }

        return current + Environment.NewLine + Environment.NewLine + newBlock;
    }
}
