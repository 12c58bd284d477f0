/*
 * Reads audio file tags into TrackMetadata records, caches a track's first embedded picture as
 * "<id>.png" or "<id>.jpg" in a covers folder, and otherwise asks a CoverArtLookupService for a
 * cached or downloaded cover. ReadMetadataAsync builds a new inventory-only record,
 * RefreshInventoryMetadataAsync overlays fresh tag values on an existing one, and
 * CompleteInventoryMetadataAsync resolves the cover and can write tags back into writable MP3
 * files, recomputing the file fingerprint afterwards. The WriteOriginalMp3Tags flag is shared
 * state: it decides whether embedded covers are cached or left inside MP3s that will be tagged.
 * Static helpers provide NAudio loudness analysis, WAVE header detection, decoder error text and a
 * sampled SHA-256 fingerprint.
 */
using System.Security.Cryptography;
using ZalreDor.Core.Contracts;
using ZalreDor.Core.Models;
using NAudio.Wave;

namespace ZalreDor.Analysis;

public sealed partial class TrackAnalysisService : ITrackAnalysisService
{
    /// <summary>
    /// Cache folder for cover images; the constructor also derives the cover download log location
    /// from it.
    /// </summary>
    private readonly string _coversPath;
    /// <summary>
    /// Null when TryCreate returns no analyzer; UsesBundledFfmpeg, AnalysisBackendName and
    /// FfmpegExecutablePath all follow from this.
    /// </summary>
    private readonly BundledFfmpegAudioAnalyzer? _ffmpegAnalyzer;
    private readonly CoverArtLookupService _coverLookup;
    /// <summary>
    /// Read and reset only through Interlocked, so the 64-bit value is never seen half-written,
    /// even on 32-bit platforms.
    /// </summary>
    private long _ffmpegFallbackCount;

    public bool WriteOriginalMp3Tags { get; set; }
    public bool UsesBundledFfmpeg => _ffmpegAnalyzer is not null;
    public string AnalysisBackendName => UsesBundledFfmpeg ? "FFmpeg EBU R128" : "NAudio-Fallback";
    public string? FfmpegExecutablePath => _ffmpegAnalyzer?.ExecutablePath;
    public string? LastFfmpegFallbackReason { get; private set; }
    public long FfmpegFallbackCount => Interlocked.Read(ref _ffmpegFallbackCount);

    /// <summary>
    /// Zeroes the fallback counter and clears the last reason, so the diagnostics describe only
    /// calls made after the reset.
    /// </summary>
    public void ResetRunDiagnostics()
    {
        Interlocked.Exchange(ref _ffmpegFallbackCount, 0);
        LastFfmpegFallbackReason = null;
    }

    public TrackAnalysisService(string? coversPath = null, string? ffmpegExecutablePath = null)
    {
        _coversPath = coversPath ?? Path.Combine(Path.GetTempPath(), "ZalreDor40", "Covers");
        _ffmpegAnalyzer = BundledFfmpegAudioAnalyzer.TryCreate(ffmpegExecutablePath);
        // The log goes two levels above the covers folder: for covers in "C:\App\Data\Covers",
        // GetParent gives "C:\App\Data" and its Parent gives "C:\App", so the log is
        // "C:\App\Logs\CoverDownload.log". Only when no such grandparent exists does the log go
        // inside the covers folder.
        var appRoot = Directory.GetParent(_coversPath)?.Parent;
        var logPath = appRoot is null
            ? Path.Combine(_coversPath, "CoverDownload.log")
            : Path.Combine(appRoot.FullName, "Logs", "CoverDownload.log");
        _coverLookup = new CoverArtLookupService(_coversPath, logPath);
    }

    /// <summary>
    /// Builds a new record from tags. If TagLib cannot read the file, the title falls back to the
    /// file name and the artist to "Unbekannt", and the other fields stay null.
    /// </summary>
    public async Task<TrackMetadata> ReadMetadataAsync(
        string filePath,
        Guid? existingId = null,
        bool cacheEmbeddedCover = true,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Audiodatei nicht gefunden.", filePath);
        }

        // The folder must exist before File.WriteAllBytesAsync can write a cover into it.
        Directory.CreateDirectory(_coversPath);

        // Reusing existingId gives the same cover file name, so a re-read overwrites the earlier
        // cached image instead of adding a second one.
        var id = existingId ?? Guid.NewGuid();
        var title = Path.GetFileNameWithoutExtension(filePath);
        var artist = "Unbekannt";
        string? album = null;
        string? genre = null;
        string? isrc = null;
        string? coverPath = null;
        string? version = null;
        string? composer = null;
        string? lyricist = null;
        string? arranger = null;
        string? publisher = null;
        string? workNumber = null;
        TimeSpan? duration = null;
        var hasEmbeddedCover = false;

        try
        {
            using var tags = TagLib.File.Create(filePath);
            title = string.IsNullOrWhiteSpace(tags.Tag.Title) ? title : tags.Tag.Title;
            // Takes the first performer, then the first album artist, and keeps the default only
            // when both lists are empty.
            artist = tags.Tag.Performers.FirstOrDefault() ?? tags.Tag.AlbumArtists.FirstOrDefault() ?? artist;
            album = tags.Tag.Album;
            genre = tags.Tag.Genres.FirstOrDefault();
            duration = tags.Properties.Duration;
            isrc = ReadTagText(tags.Tag, "ISRC");
            version = ReadTagText(tags.Tag, "Subtitle", "Version");
            composer = tags.Tag.Composers.FirstOrDefault() ?? ReadTagText(tags.Tag, "Composer");
            lyricist = ReadTagText(tags.Tag, "Lyricists", "Lyricist", "Writers");
            arranger = ReadTagText(tags.Tag, "Arrangers", "Arranger");
            publisher = ReadTagText(tags.Tag, "Publisher", "Publishers");
            workNumber = ReadTagText(tags.Tag, "WorkNumber", "CatalogNumber");

            // Kept apart from the caching decision: a file with embedded art but
            // cacheEmbeddedCover false still blocks the cover lookup below.
            hasEmbeddedCover = tags.Tag.Pictures.Length > 0;

            if (cacheEmbeddedCover && hasEmbeddedCover)
            {
                var picture = tags.Tag.Pictures[0];
                // Any MIME type containing "png" gives .png; every other type, including a null
                // MIME type, gives .jpg.
                var ext = picture.MimeType?.Contains("png", StringComparison.OrdinalIgnoreCase) == true ? ".png" : ".jpg";
                coverPath = Path.Combine(_coversPath, id.ToString("N") + ext);
                await File.WriteAllBytesAsync(coverPath, picture.Data.Data, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown before the catch-all below so that cancellation is not mistaken for an
            // unreadable file.
            throw;
        }
        catch
        {
            // Some audio files may have no readable embedded tags. Continue with filename-based metadata;
            // a cover that could not be written is not referenced.
            coverPath = null;
        }

        // The cache lookup runs only when no cover was written and the file has no embedded
        // picture. If writing failed after hasEmbeddedCover was set, coverPath is null but no
        // lookup happens.
        if (string.IsNullOrWhiteSpace(coverPath) && !hasEmbeddedCover)
        {
            coverPath = _coverLookup.TryGetCachedCover(id, artist, title, album, isrc);
        }

        // Values that tags cannot supply are passed as null, 0 or Unknown, and the state is
        // InventoryOnly, so the record counts as not yet analyzed.
        return new TrackMetadata(
            id,
            filePath,
            title,
            artist,
            album,
            null,
            null,
            null,
            null,
            isrc,
            genre,
            duration,
            coverPath,
            0,
            0,
            TrackStartType.Unknown,
            TrackEndType.Unknown,
            AnalysisState.InventoryOnly,
            null,
            null,
            null,
            version,
            composer,
            lyricist,
            arranger,
            publisher,
            workNumber);
    }

    /// <summary>
    /// Returns true only if the file exists, lacks the ReadOnly attribute and can actually be
    /// opened for writing. Any exception on the way yields false.
    /// </summary>
    public static bool CanWriteOriginalFile(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
                return false;
            var attributes = File.GetAttributes(filePath);
            if ((attributes & FileAttributes.ReadOnly) != 0)
                return false;
            // FileMode.Open with write access neither creates nor truncates the file, so the probe
            // leaves the content intact. It fails if another process holds the file with an
            // incompatible share mode.
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Write,
                FileShare.Read | FileShare.Write | FileShare.Delete, 1, FileOptions.None);
            return stream.CanWrite;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// False only when tags will be written into this file: WriteOriginalMp3Tags is on, the
    /// extension is .mp3 in any case and the file is writable. For example, a writable "song.MP3"
    /// with the flag set is not cached.
    /// </summary>
    private bool ShouldCacheEmbeddedCover(string filePath)
    {
        return !WriteOriginalMp3Tags ||
               !Path.GetExtension(filePath).Equals(".mp3", StringComparison.OrdinalIgnoreCase) ||
               !CanWriteOriginalFile(filePath);
    }

    /// <summary>
    /// Each tag value replaces the stored value only when it is non-empty, so data from earlier
    /// reads survives missing tags. Id, fingerprint and analysis fields pass through unchanged.
    /// </summary>
    public async Task<TrackMetadata> RefreshInventoryMetadataAsync(TrackMetadata existing, CancellationToken cancellationToken = default)
    {
        var filePath = existing.FilePath;
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Audiodatei nicht gefunden.", filePath);
        }

        Directory.CreateDirectory(_coversPath);

        var title = existing.Title;
        var artist = existing.Artist;
        var album = existing.Album;
        var genre = existing.Genre;
        var isrc = existing.Isrc;
        var duration = existing.Duration;
        var version = existing.Version;
        var composer = existing.Composer;
        var lyricist = existing.Lyricist;
        var arranger = existing.Arranger;
        var publisher = existing.Publisher;
        var workNumber = existing.WorkNumber;
        // A stored cover path is kept only if the file is still on disk; otherwise it is treated
        // as missing.
        var coverPath = !string.IsNullOrWhiteSpace(existing.CoverPath) && File.Exists(existing.CoverPath)
            ? existing.CoverPath
            : null;
        var hasEmbeddedCover = false;

        try
        {
            using var tags = TagLib.File.Create(filePath);
            title = string.IsNullOrWhiteSpace(tags.Tag.Title) ? title : tags.Tag.Title;
            artist = tags.Tag.Performers.FirstOrDefault() ?? tags.Tag.AlbumArtists.FirstOrDefault() ?? artist;
            album = string.IsNullOrWhiteSpace(tags.Tag.Album) ? album : tags.Tag.Album;
            genre = tags.Tag.Genres.FirstOrDefault() ?? genre;
            // A zero duration from TagLib keeps the stored duration.
            duration = tags.Properties.Duration > TimeSpan.Zero ? tags.Properties.Duration : duration;
            isrc = ReadTagText(tags.Tag, "ISRC") ?? isrc;
            version = ReadTagText(tags.Tag, "Subtitle", "Version") ?? version;
            composer = tags.Tag.Composers.FirstOrDefault() ?? ReadTagText(tags.Tag, "Composer") ?? composer;
            lyricist = ReadTagText(tags.Tag, "Lyricists", "Lyricist", "Writers") ?? lyricist;
            arranger = ReadTagText(tags.Tag, "Arrangers", "Arranger") ?? arranger;
            publisher = ReadTagText(tags.Tag, "Publisher", "Publishers") ?? publisher;
            workNumber = ReadTagText(tags.Tag, "WorkNumber", "CatalogNumber") ?? workNumber;
            hasEmbeddedCover = tags.Tag.Pictures.Length > 0;

            if (hasEmbeddedCover)
            {
                if (ShouldCacheEmbeddedCover(filePath))
                {
                    // An existing valid cover is reused; the embedded picture is written only when
                    // nothing usable is cached.
                    if (coverPath is null || !File.Exists(coverPath))
                    {
                        var picture = tags.Tag.Pictures[0];
                        var ext = picture.MimeType?.Contains("png", StringComparison.OrdinalIgnoreCase) == true ? ".png" : ".jpg";
                        coverPath = Path.Combine(_coversPath, existing.Id.ToString("N") + ext);
                        await File.WriteAllBytesAsync(coverPath, picture.Data.Data, cancellationToken).ConfigureAwait(false);
                    }
                }
                else
                {
                    // The picture stays inside the MP3 that will be tagged, so any previously
                    // referenced cover is dropped. Because hasEmbeddedCover is true, the lookup
                    // below is skipped as well.
                    coverPath = null;
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Filename/audio metadata remains usable even if the TagLib snapshot fails.
        }

        // Falls back to the lookup only when there is no cover and no embedded art. Artist, title,
        // album and ISRC are the refreshed values.
        if (string.IsNullOrWhiteSpace(coverPath) && !hasEmbeddedCover)
        {
            coverPath = _coverLookup.TryGetCachedCover(existing.Id, artist, title, album, isrc);
        }

        // The with-expression copies every field not listed here from the existing record.
        return existing with
        {
            Title = title,
            Artist = artist,
            Album = album,
            Genre = genre,
            Isrc = isrc,
            Duration = duration,
            CoverPath = coverPath,
            Version = version,
            Composer = composer,
            Lyricist = lyricist,
            Arranger = arranger,
            Publisher = publisher,
            WorkNumber = workNumber
        };
    }

    /// <summary>
    /// Unlike the other readers, this returns the record unchanged when the file is missing. Covers
    /// are tried in this order: existing file, embedded picture, cached lookup, download. After
    /// that, tags may be written into the MP3.
    /// </summary>
    public async Task<TrackMetadata> CompleteInventoryMetadataAsync(TrackMetadata existing, CancellationToken cancellationToken = default)
    {
        var filePath = existing.FilePath;
        if (!File.Exists(filePath))
        {
            return existing;
        }

        Directory.CreateDirectory(_coversPath);

        var coverPath = !string.IsNullOrWhiteSpace(existing.CoverPath) && File.Exists(existing.CoverPath)
            ? existing.CoverPath
            : null;
        var hasEmbeddedCover = false;

        // The file is opened with TagLib only when no valid cover is already referenced.
        if (string.IsNullOrWhiteSpace(coverPath))
        {
            try
            {
                using var tags = TagLib.File.Create(filePath);
                hasEmbeddedCover = tags.Tag.Pictures.Length > 0;
                // Embedded art that is not cached still sets hasEmbeddedCover, which suppresses
                // both lookups below.
                if (hasEmbeddedCover && ShouldCacheEmbeddedCover(filePath))
                {
                    var picture = tags.Tag.Pictures[0];
                    var ext = picture.MimeType?.Contains("png", StringComparison.OrdinalIgnoreCase) == true ? ".png" : ".jpg";
                    coverPath = Path.Combine(_coversPath, existing.Id.ToString("N") + ext);
                    await File.WriteAllBytesAsync(coverPath, picture.Data.Data, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // No embedded cover for this file format/path; filename-based metadata is enough.
            }
        }

        if (string.IsNullOrWhiteSpace(coverPath) && !hasEmbeddedCover)
        {
            coverPath = _coverLookup.TryGetCachedCover(existing.Id, existing.Artist, existing.Title, existing.Album, existing.Isrc);
        }

        // Downloading runs only after a cache miss and uses the stored metadata, since tags are
        // not re-read here.
        if (string.IsNullOrWhiteSpace(coverPath) && !hasEmbeddedCover)
        {
            coverPath = await _coverLookup.TryDownloadMissingCoverAsync(existing.Id, existing.Artist, existing.Title, existing.Album, existing.Isrc, cancellationToken).ConfigureAwait(false);
        }

        var updated = existing with { CoverPath = coverPath };

        // Uses the same three conditions as ShouldCacheEmbeddedCover, negated, so a file is either
        // cached or tagged, never both.
        if (WriteOriginalMp3Tags &&
            Path.GetExtension(filePath).Equals(".mp3", StringComparison.OrdinalIgnoreCase) &&
            CanWriteOriginalFile(filePath))
        {
            var writeResult = await OriginalMp3TagWriter.TryWriteIfNeededAsync(updated, cancellationToken).ConfigureAwait(false);
            // A changed file has a new length or write time, so the fingerprint is recomputed. The
            // local cover copy is deleted and CoverPath is cleared whenever TryDeleteCachedCover
            // reports success.
            if (writeResult.Error is null && writeResult.Changed)
            {
                var newFingerprint = await CreateFingerprintAsync(filePath, cancellationToken).ConfigureAwait(false);
                var deletedCached = TryDeleteCachedCover(coverPath);
                updated = updated with
                {
                    Fingerprint = newFingerprint,
                    CoverPath = deletedCached ? null : coverPath
                };
            }
            else if (writeResult.Error is not null)
            {
                // The new error is appended to any earlier one: existing "A" plus write error "B"
                // gives "A | B".
                var safeError = string.IsNullOrWhiteSpace(existing.Error)
                    ? writeResult.Error
                    : existing.Error + " | " + writeResult.Error;
                updated = updated with { Error = safeError };
            }
        }

        return updated;
    }

    public Task<TrackMetadata> AnalyzeAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // Delegates to the overload with null as its second argument.
        return AnalyzeAsync(filePath, null, cancellationToken);
    }

    /// <summary>
    /// True means the caller may drop the reference. This holds for an empty path, a path inside an
    /// "Online" folder (the file is not touched), or a file that is gone after deletion. False only
    /// when deletion threw.
    /// </summary>
    private static bool TryDeleteCachedCover(string? coverPath)
    {
        if (string.IsNullOrWhiteSpace(coverPath))
            return true;

        // The separators make only a whole folder named Online match, as in
        // "...\Covers\Online\x.jpg", but not a file named "OnlineMix.jpg".
        var onlineFolder = Path.DirectorySeparatorChar + "Online" + Path.DirectorySeparatorChar;
        if (coverPath.Contains(onlineFolder, StringComparison.OrdinalIgnoreCase))
            return true;

        try
        {
            if (File.Exists(coverPath))
                File.Delete(coverPath);
            return !File.Exists(coverPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Looks properties up by name through reflection because tag classes differ by format, and
    /// returns the first non-empty match in the order given. Strings are trimmed. String
    /// collections drop blank entries, trim the rest and join them with ", ", so ["A ", "", "B"]
    /// gives "A, B". Returns null if nothing matches.
    /// </summary>
    private static string? ReadTagText(TagLib.Tag tag, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            try
            {
                // A missing property yields null and the next name is tried; reflection errors are
                // caught below.
                var property = tag.GetType().GetProperty(propertyName);
                var value = property?.GetValue(tag);
                if (value is string text)
                {
                    if (string.IsNullOrWhiteSpace(text))
                        continue;
                    return text.Trim();
                }

                if (value is IEnumerable<string> values)
                {
                    var joined = string.Join(", ", values.Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim()));
                    if (!string.IsNullOrWhiteSpace(joined))
                        return joined;
                }
            }
            catch
            {
                // TagLib properties differ by format; absent extended tags are normal.
            }
        }

        return null;
    }

    /// <summary>
    /// Case-insensitive list of the extensions for which the NAudio path may be used.
    /// </summary>
    private static bool CanUseNaudioFallback(string filePath)
    {
        var ext = Path.GetExtension(filePath);
        return ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".wav", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".aif", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".aiff", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Streams the file through NAudio, accumulating the loudness curve and per-window energy into the
    /// shared structure pipeline.
    /// </summary>
    private static AudioAnalysisResult AnalyzeAudioWithNaudio(string filePath, CancellationToken token)
    {
        using var reader = new AudioFileReader(filePath);
        var sampleRate = reader.WaveFormat.SampleRate;
        var channels = reader.WaveFormat.Channels;
        // About 0.2 s of interleaved float samples per read: 44100 Hz stereo gives 44100*2/5 =
        // 17640 floats, that is 8820 frames. Math.Max keeps at least one frame. The 0.2 passed to
        // Build matches this window, although the last read may be shorter.
        var buffer = new float[Math.Max(channels, sampleRate * channels / 5)];
        var curve = new List<double>();
        var peakLinear = 0d;
        var sumSquares = 0d;
        long count = 0;
        int read;

        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            token.ThrowIfCancellationRequested();
            var windowSquares = 0d;
            for (var index = 0; index < read; index++)
            {
                // Absolute values of all channels feed one shared peak and one shared sum of
                // squares.
                var sample = Math.Abs(buffer[index]);
                peakLinear = Math.Max(peakLinear, sample);
                var square = sample * sample;
                sumSquares += square;
                windowSquares += square;
            }

            count += read;
            // One RMS value per read window forms the loudness curve.
            curve.Add(Math.Sqrt(windowSquares / Math.Max(1, read)));
        }

        // An empty stream leaves count at 0, so rms is 0 and both levels fall to the -70 floor.
        var rms = Math.Sqrt(sumSquares / Math.Max(1L, count));
        // For example, rms 0.1 gives 20*log10(0.1) - 0.7 = -20.7 dB, and a peak of 0.5 gives about
        // -6.02 dB.
        var loudnessDb = rms <= 0 ? -70 : 20 * Math.Log10(rms) - 0.7;
        var peakDb = peakLinear <= 0 ? -70 : 20 * Math.Log10(peakLinear);
        return AudioSignalAnalysis.Build(reader.TotalTime, curve, loudnessDb, peakDb, 0.2);
    }


    /// <summary>
    /// Checks for "RIFF" or "RF64" in bytes 0-3 and "WAVE" in bytes 8-11. The size field in bytes
    /// 4-7 is ignored.
    /// </summary>
    private static bool HasWaveHeader(string filePath)
    {
        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Files shorter than 12 bytes, short reads, and I/O or access errors all yield false.
            // Other exceptions propagate.
            if (stream.Length < 12)
                return false;
            Span<byte> header = stackalloc byte[12];
            if (stream.Read(header) != header.Length)
                return false;
            var isRiff = header[0] == (byte)'R' && header[1] == (byte)'I' && header[2] == (byte)'F' && header[3] == (byte)'F';
            var isRf64 = header[0] == (byte)'R' && header[1] == (byte)'F' && header[2] == (byte)'6' && header[3] == (byte)'4';
            var isWave = header[8] == (byte)'W' && header[9] == (byte)'A' && header[10] == (byte)'V' && header[11] == (byte)'E';
            return (isRiff || isRf64) && isWave;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string BuildDecoderError(string filePath, Exception ex)
    {
        var ext = Path.GetExtension(filePath);
        // This one COM HResult gets a fixed message naming the extension. Every other exception
        // uses its own message.
        if (ex is System.Runtime.InteropServices.COMException { HResult: unchecked((int)0xC00D36C4) })
        {
            return $"Der Windows-Audiodecoder unterstützt den Datenstromtyp {ext} dieser Datei nicht. Die Datei wurde übersprungen.";
        }

        // Line breaks are replaced by spaces so the message stays on one line: "bad\r\nheader"
        // becomes "bad  header".
        var message = ex.Message.Replace("\r", " ").Replace("\n", " ").Trim();
        return $"Audioformat konnte nicht gelesen werden ({ext}): {message}";
    }

    /// <summary>
    /// Hashes with SHA-256 a text of "length|UTC write ticks|lowercase extension" plus up to three
    /// 64 KiB samples (start, middle, end), not the whole file. Changes outside the samples show up
    /// only through length or timestamp.
    /// </summary>
    private static async Task<string> CreateFingerprintAsync(string path, CancellationToken token)
    {
        var fileInfo = new FileInfo(path);
        if (!fileInfo.Exists)
        {
            throw new FileNotFoundException("Audiodatei nicht gefunden.", path);
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var enc = System.Text.Encoding.UTF8;
        hash.AppendData(enc.GetBytes($"{fileInfo.Length}|{fileInfo.LastWriteTimeUtc.Ticks}|{Path.GetExtension(path).ToLowerInvariant()}"));
        const int ChunkSize = 64 * 1024;
        long[] sampleOffsets;
        await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.RandomAccess | FileOptions.Asynchronous))
        {
            // For a 200,000-byte file the offsets are 0, 67232 and 134464. A file of 64 KiB or
            // less gives three zeros, which Distinct reduces to one read.
            var tailOffset = Math.Max(0L, fileInfo.Length - ChunkSize);
            sampleOffsets = new[]
            {
                0L,
                Math.Max(0L, (fileInfo.Length - ChunkSize) / 2),
                tailOffset
            }.Distinct().ToArray();
            var buffer = new byte[ChunkSize];
            foreach (var offset in sampleOffsets)
            {
                token.ThrowIfCancellationRequested();
                stream.Position = offset;
                // Limited to the bytes left after the offset. ReadAsync may return fewer bytes, so
                // the loop repeats, and it stops early at end of file.
                var wanted = (int)Math.Min(ChunkSize, Math.Max(0L, fileInfo.Length - offset));
                var totalRead = 0;
                while (totalRead < wanted)
                {
                    var read = await stream.ReadAsync(buffer.AsMemory(totalRead, wanted - totalRead), token).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }

                    totalRead += read;
                }
                if (totalRead > 0)
                {
                    hash.AppendData(buffer.AsSpan(0, totalRead));
                }
            }
        }

        // A 32-byte digest becomes 64 uppercase hex characters.
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
