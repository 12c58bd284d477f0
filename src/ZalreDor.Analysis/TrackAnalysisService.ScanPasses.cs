using System.Diagnostics;
using ZalreDor.Core.Models;

namespace ZalreDor.Analysis;

/// <summary>
/// Times of the current scan run, summed over every file and worker: the audio decode pass of
/// AnalyzeAsync (probe), the loudness tag pass, the tempo/energy backfill, the content
/// fingerprints and whole analyses.
/// </summary>
public sealed record AnalysisRunDiagnostics(
    TimeSpan ProbeTime,
    TimeSpan LoudnessTime,
    TimeSpan BpmTime,
    TimeSpan PhashTime,
    TimeSpan AnalysisTime);

public sealed partial class TrackAnalysisService
{
    private const int ProbeSlot = 0, LoudnessSlot = 1, BpmSlot = 2, PhashSlot = 3, AnalysisSlot = 4;
    private readonly long[] _runTicks = new long[5];

    /// <summary>
    /// Names how tracks are measured today; raising the version marks every stored analysis as
    /// made by an older recipe.
    /// </summary>
    public string AnalysisRecipe => AnalysisBackendName + ", Energieblöcke 0,2 s";
    public int AnalysisRecipeVersion => 1;

    public AnalysisRunDiagnostics GetRunDiagnostics() => new(
        TimeSpan.FromTicks(Interlocked.Read(ref _runTicks[ProbeSlot])),
        TimeSpan.FromTicks(Interlocked.Read(ref _runTicks[LoudnessSlot])),
        TimeSpan.FromTicks(Interlocked.Read(ref _runTicks[BpmSlot])),
        TimeSpan.FromTicks(Interlocked.Read(ref _runTicks[PhashSlot])),
        TimeSpan.FromTicks(Interlocked.Read(ref _runTicks[AnalysisSlot])));

    /// <summary>
    /// Reads the tags, measures loudness, true peak, tempo, energy and start/end type with FFmpeg
    /// (or NAudio where FFmpeg is missing or fails on a WAV/AIFF/MP3) and fingerprints the file. A
    /// file whose audio cannot be decoded comes back as Failed with the reason in Error.
    /// </summary>
    public async Task<TrackMetadata> AnalyzeAsync(string filePath, Guid? existingId, CancellationToken cancellationToken)
    {
        var total = Stopwatch.StartNew();
        try
        {
            var metadata = await ReadMetadataAsync(filePath, existingId, ShouldCacheEmbeddedCover(filePath), cancellationToken).ConfigureAwait(false);
            AudioAnalysisResult audio;
            var probe = Stopwatch.StartNew();
            try
            {
                audio = await AnalyzeAudioAsync(filePath, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return metadata with { AnalysisState = AnalysisState.Failed, Error = BuildDecoderError(filePath, ex) };
            }
            finally
            {
                AddTime(ProbeSlot, probe);
            }

            return metadata with
            {
                Bpm = audio.Bpm,
                IntegratedLufs = audio.Lufs,
                TruePeakDbtp = audio.TruePeak,
                Duration = metadata.Duration is { Ticks: > 0 } ? metadata.Duration : audio.Duration,
                Energy = audio.Energy,
                StartType = audio.StartType,
                EndType = audio.EndType,
                AnalysisState = AnalysisState.Ready,
                Fingerprint = await CreateTimedFingerprintAsync(filePath, cancellationToken).ConfigureAwait(false),
                AnalyzedAt = DateTimeOffset.Now,
                Error = null
            };
        }
        finally
        {
            AddTime(AnalysisSlot, total);
        }
    }

    /// <summary>
    /// Measures loudness and true peak where the record lacks them, then writes them with the
    /// other missing tags into a writable MP3 (the caller decides whether loudness tags are
    /// written at all).
    /// </summary>
    public async Task<TrackMetadata> BuildLoudnessMetadataAsync(TrackMetadata metadata, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            if (metadata.IntegratedLufs is null || metadata.TruePeakDbtp is null)
            {
                var audio = await AnalyzeAudioAsync(metadata.FilePath, cancellationToken).ConfigureAwait(false);
                metadata = metadata with { IntegratedLufs = audio.Lufs, TruePeakDbtp = audio.TruePeak };
            }

            if (!Path.GetExtension(metadata.FilePath).Equals(".mp3", StringComparison.OrdinalIgnoreCase) || !CanWriteOriginalFile(metadata.FilePath))
            {
                return metadata;
            }

            var result = await OriginalMp3TagWriter.TryWriteIfNeededAsync(metadata, cancellationToken).ConfigureAwait(false);
            if (result.Error is not null)
            {
                return metadata with { Error = string.IsNullOrWhiteSpace(metadata.Error) ? result.Error : metadata.Error + " | " + result.Error };
            }

            // The write changed the file's bytes, so the stored fingerprint is renewed.
            return result.Changed
                ? metadata with { Fingerprint = await CreateTimedFingerprintAsync(metadata.FilePath, cancellationToken).ConfigureAwait(false) }
                : metadata;
        }
        finally
        {
            AddTime(LoudnessSlot, watch);
        }
    }

    /// <summary>
    /// Fills the features AI play chooses by (tempo, energy, start and end type) for a record
    /// that was never analysed; an analysed or failed record comes back as the same instance.
    /// </summary>
    public async Task<TrackMetadata> BuildAiFeaturesMetadataAsync(TrackMetadata metadata, CancellationToken cancellationToken)
    {
        if (metadata.AnalyzedAt is not null || metadata.AnalysisState == AnalysisState.Failed)
        {
            return metadata;
        }

        var watch = Stopwatch.StartNew();
        try
        {
            var audio = await AnalyzeAudioAsync(metadata.FilePath, cancellationToken).ConfigureAwait(false);
            return metadata with { Bpm = metadata.Bpm ?? audio.Bpm, Energy = audio.Energy, StartType = audio.StartType, EndType = audio.EndType };
        }
        finally
        {
            AddTime(BpmSlot, watch);
        }
    }

    /// <summary>
    /// The record stored for a file whose analysis failed: its tags where readable, else its
    /// file name, marked Failed.
    /// </summary>
    public async Task<TrackMetadata> CreateFileFallbackMetadataAsync(string filePath, Guid? existingId, CancellationToken cancellationToken)
    {
        try
        {
            var metadata = await ReadMetadataAsync(filePath, existingId, ShouldCacheEmbeddedCover(filePath), cancellationToken).ConfigureAwait(false);
            return metadata with { AnalysisState = AnalysisState.Failed };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new TrackMetadata(existingId ?? Guid.NewGuid(), filePath, Path.GetFileNameWithoutExtension(filePath), "Unbekannt", AnalysisState: AnalysisState.Failed);
        }
    }

    /// <summary>
    /// Gives the file's path relative to its drive root, which stays the same when a removable
    /// drive comes back under another letter; false when the drive is not ready or the file is
    /// gone.
    /// </summary>
    public bool TryGetRecalculationToken(string filePath, string driveRoot, out string name)
    {
        name = string.Empty;
        try
        {
            if (!new DriveInfo(driveRoot).IsReady || !File.Exists(filePath))
            {
                return false;
            }

            name = Path.GetRelativePath(driveRoot, Path.GetFullPath(filePath));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when forced or when the file's tags (title, artist, album, genre, ISRC) no longer
    /// match the record; reads only the tags, not the audio. Unreadable tags need no refresh.
    /// </summary>
    public bool NeedsMetadataRefresh(string filePath, TrackMetadata metadata, bool force)
    {
        if (force)
        {
            return true;
        }

        try
        {
            using var tags = TagLib.File.Create(filePath);
            var title = string.IsNullOrWhiteSpace(tags.Tag.Title) ? Path.GetFileNameWithoutExtension(filePath) : tags.Tag.Title;
            var artist = tags.Tag.Performers.FirstOrDefault() ?? tags.Tag.AlbumArtists.FirstOrDefault() ?? "Unbekannt";
            return !SameText(title, metadata.Title)
                   || !SameText(artist, metadata.Artist)
                   || !SameText(tags.Tag.Album, metadata.Album)
                   || !SameText(tags.Tag.Genres.FirstOrDefault(), metadata.Genre)
                   || !SameText(ReadTagText(tags.Tag, "ISRC"), metadata.Isrc);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when the MP3 already holds every tag and the analysis block that the tag writer
    /// would store for this record, so writing it would change nothing.
    /// </summary>
    public bool MetadataMatchesRecalculation(string filePath, TrackMetadata metadata, string recalculationName)
    {
        return !OriginalMp3TagWriter.WouldChange(metadata with { FilePath = filePath }, CancellationToken.None);
    }

    /// <summary>
    /// True when forced, when the library has no state for the file, or when its size or write
    /// time differ from the stored ones (it changed on disk, so even a failed file is retried).
    /// </summary>
    public bool NeedsUserRecalculation(string filePath, TrackMetadata metadata, string driveRoot, bool force, IReadOnlyDictionary<string, TrackFileState> knownStates)
    {
        if (force || !knownStates.TryGetValue(filePath, out var state))
        {
            return true;
        }

        var info = new FileInfo(filePath);
        return !info.Exists || info.Length != state.FileSize || info.LastWriteTimeUtc.Ticks != state.LastWriteUtcTicks;
    }

    /// <summary>
    /// A failed analysis is not stale (it is retried only when the file changes); any other
    /// record is stale when it was stored without the current recipe, is not Ready, or lacks
    /// loudness, true peak or duration.
    /// </summary>
    public bool IsAnalysisStale(TrackMetadata metadata, string? recipe, int recipeVersion, bool storedRecipeMissing)
    {
        if (metadata.AnalysisState == AnalysisState.Failed)
        {
            return false;
        }

        return storedRecipeMissing
               || string.IsNullOrWhiteSpace(recipe)
               || recipeVersion > AnalysisRecipeVersion
               || metadata.AnalysisState != AnalysisState.Ready
               || metadata.IntegratedLufs is null
               || metadata.TruePeakDbtp is null
               || metadata.Duration is not { Ticks: > 0 };
    }

    /// <summary>
    /// FFmpeg first; NAudio where FFmpeg is missing or fails and the file is one NAudio reads
    /// (a .wav only with a real RIFF/WAVE header). Each NAudio use counts as a fallback.
    /// </summary>
    private async Task<AudioAnalysisResult> AnalyzeAudioAsync(string filePath, CancellationToken cancellationToken)
    {
        var canFallBack = CanUseNaudioFallback(filePath)
                          && (!Path.GetExtension(filePath).Equals(".wav", StringComparison.OrdinalIgnoreCase) || HasWaveHeader(filePath));
        if (_ffmpegAnalyzer is not null)
        {
            try
            {
                return await _ffmpegAnalyzer.AnalyzeAsync(filePath, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException && canFallBack)
            {
                LastFfmpegFallbackReason = ex.Message;
            }
        }
        else if (canFallBack)
        {
            LastFfmpegFallbackReason = "FFmpeg wurde nicht gefunden.";
        }
        else
        {
            throw new InvalidOperationException("FFmpeg wurde nicht gefunden, und NAudio kann diese Datei nicht lesen.");
        }

        Interlocked.Increment(ref _ffmpegFallbackCount);
        return await Task.Run(() => AnalyzeAudioWithNaudio(filePath, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    private async Task<string> CreateTimedFingerprintAsync(string filePath, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            return await CreateFingerprintAsync(filePath, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            AddTime(PhashSlot, watch);
        }
    }

    private void AddTime(int slot, Stopwatch watch) => Interlocked.Add(ref _runTicks[slot], watch.Elapsed.Ticks);

    private static bool SameText(string? left, string? right) =>
        string.Equals(left?.Trim() ?? string.Empty, right?.Trim() ?? string.Empty, StringComparison.Ordinal);
}
