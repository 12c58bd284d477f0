/*
 * Keeps stem separation results on disk for each track and hands them out as playback sets.
 * GetOrCreateAsync first calls TryGetCached, which needs a JSON manifest in the track's cache
 * directory, a matching backend id and a usable WAV file for every StemKind value. If any of that
 * fails, it asks the separator to split the track and scans the vocal stem for active regions by
 * block RMS energy. It then writes the manifest through a temporary file and builds the playback
 * set from that manifest. Progress goes out at 5, 84, 88 and 100 percent.
 */
using System.Text.Json;
using ZalreDor.Core.Models;
using NAudio.Wave;

namespace ZalreDor.Stems;

public sealed class StemCacheService : IAsyncDisposable
{
    private const string ManifestFileName = "stem-analysis.json";

    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// The separator decides the cache directory, the stem file names and the backend id. This
    /// class only adds the manifest and the vocal markers.
    /// </summary>
    private readonly DemucsStemSeparationService _separator;

    public StemCacheService(DemucsOptions options)
    {
        _separator = new DemucsStemSeparationService(options ?? throw new ArgumentNullException(nameof(options)));
    }

    /// <summary>
    /// Handlers are attached straight to the separator's event, so they are raised from the
    /// separator's code.
    /// </summary>
    public event EventHandler<StemRuntimeSetupProgress>? RuntimeSetupProgressChanged
    {
        add => _separator.RuntimeSetupProgressChanged += value;
        remove => _separator.RuntimeSetupProgressChanged -= value;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    public Task<StemAccelerationStatus> ProbeAccelerationAsync(CancellationToken cancellationToken = default)
        => _separator.ProbeAccelerationAsync(cancellationToken);

    public void CancelPreparation(Guid trackId) => _separator.CancelSeparation(trackId);

    /// <summary>
    /// Never throws: a missing, unreadable or foreign manifest, or any exception, gives null and
    /// the caller re-separates.
    /// </summary>
    public StemPlaybackSet? TryGetCached(TrackMetadata track)
    {
        try
        {
            string directory = _separator.GetTrackCacheDirectory(track);
            string manifestPath = Path.Combine(directory, ManifestFileName);
            if (!File.Exists(manifestPath))
            {
                return null;
            }

            StemManifest? manifest = JsonSerializer.Deserialize<StemManifest>(File.ReadAllText(manifestPath), _jsonOptions);
            if (manifest is null)
            {
                return null;
            }

            // A manifest with no backend id, or one from another backend, counts as a miss, so
            // stems from a different separator are not reused.
            if (string.IsNullOrWhiteSpace(manifest.BackendId) ||
                !string.Equals(manifest.BackendId, _separator.BackendId, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            StemPlaybackSet? playback = BuildPlaybackSet(track, directory, manifest);
            if (playback is not null)
            {
                return playback;
            }

            // The manifest is deleted when its stems are unusable, so the next lookup misses at
            // once. A failed delete is ignored.
            try { File.Delete(manifestPath); } catch { }
            return null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<StemPlaybackSet> GetOrCreateAsync(
        TrackMetadata track,
        IProgress<StemPreparationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        StemPlaybackSet? cached = TryGetCached(track);
        // A cached set is used only when HasAllSixStems is true. Otherwise separation runs again,
        // even if a valid manifest exists.
        if (cached is { HasAllSixStems: true })
        {
            progress?.Report(new StemPreparationProgress("Sechs Stems aus dem Demucs-Cache geladen", 100));
            return cached;
        }

        progress?.Report(new StemPreparationProgress(
            "HTDemucs-6s wird vorbereitet · private GPU-/CPU-Laufzeit",
            5));
        IReadOnlyList<StemFile> files = await _separator
            .SeparateAsync(track, cancellationToken)
            .ConfigureAwait(false);
        // The check only compares the count with the number of StemKind values. It does not check
        // that each kind appears once.
        if (files.Count != Enum.GetValues<StemKind>().Length)
        {
            throw new InvalidOperationException("Die Stem-Trennung hat nicht alle sechs Spuren erzeugt.");
        }
        string? runtimeDescription = _separator.LastRuntimeDescription;
        progress?.Report(new StemPreparationProgress(
            string.IsNullOrWhiteSpace(runtimeDescription)
                ? "Sechs Stems wurden getrennt"
                : "Sechs Stems wurden getrennt · " + runtimeDescription,
            84));

        progress?.Report(new StemPreparationProgress("Vocal-Stem wird analysiert", 88));
        // First throws if the separator returned no Vocals entry.
        string vocalPath = files.First(stem => stem.Kind == StemKind.Vocals).FilePath;
        // The block-by-block read is CPU and IO work, so it runs on the thread pool. The token can
        // stop it both before it starts and between blocks.
        VocalAnalysis analysis = await Task.Run(
            () => AnalyzeVocals(vocalPath, cancellationToken),
            cancellationToken).ConfigureAwait(false);

        // Times are stored as seconds in doubles. Stem file paths are not stored, because
        // BuildPlaybackSet derives them again from the directory.
        var manifest = new StemManifest(
            Version: 2,
            TrackId: track.Id,
            CacheKey: DemucsStemSeparationService.GetCacheKey(track),
            DurationSeconds: analysis.Duration.TotalSeconds,
            FirstVocalSeconds: analysis.FirstVocal?.TotalSeconds,
            LastVocalSeconds: analysis.LastVocal?.TotalSeconds,
            VocalShare: analysis.VocalShare,
            VocalSegments: analysis.Segments.Select(segment => new VocalSegmentManifest(
                segment.Start.TotalSeconds,
                segment.End.TotalSeconds,
                segment.Energy)).ToList(),
            BackendId: _separator.BackendId);

        string directory = _separator.GetTrackCacheDirectory(track);
        Directory.CreateDirectory(directory);
        string manifestPath = Path.Combine(directory, ManifestFileName);
        // The JSON goes to a side file first and is then moved over the real name. TryGetCached
        // therefore never reads a half-written manifest, and a cancelled write leaves only the
        // .tmp file behind.
        string temporaryPath = manifestPath + ".tmp";
        await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(manifest, _jsonOptions), cancellationToken).ConfigureAwait(false);
        File.Move(temporaryPath, manifestPath, overwrite: true);

        progress?.Report(new StemPreparationProgress("Stem-Cache und Vocal-Marker sind bereit", 100));
        // BuildPlaybackSet checks the stem files again. Null here means a freshly written stem
        // could not be opened, which is reported as an error, not as a miss.
        return BuildPlaybackSet(track, directory, manifest)
            ?? throw new InvalidOperationException("Der Stem-Cache konnte nicht geöffnet werden.");
    }

    /// <summary>
    /// Returns null when the duration is not positive or any stem file fails IsUsableStemFile.
    /// Negative times are raised to zero and the vocal share is clamped to 0..1, so a hand-edited
    /// manifest cannot give negative offsets.
    /// </summary>
    private StemPlaybackSet? BuildPlaybackSet(TrackMetadata track, string directory, StemManifest manifest)
    {
        var files = Enum.GetValues<StemKind>()
            .Select(kind => new StemFile(kind, Path.Combine(directory, DemucsStemSeparationService.GetStemFileName(kind))))
            .ToArray();

        if (manifest.DurationSeconds <= 0 || files.Any(stem => !IsUsableStemFile(stem.FilePath)))
        {
            return null;
        }

        return new StemPlaybackSet(
            track.Id,
            manifest.CacheKey,
            files,
            TimeSpan.FromSeconds(Math.Max(0, manifest.DurationSeconds)),
            manifest.FirstVocalSeconds is null ? null : TimeSpan.FromSeconds(Math.Max(0, manifest.FirstVocalSeconds.Value)),
            manifest.LastVocalSeconds is null ? null : TimeSpan.FromSeconds(Math.Max(0, manifest.LastVocalSeconds.Value)),
            Math.Clamp(manifest.VocalShare, 0, 1),
            manifest.VocalSegments.Select(segment => new VocalSegment(
                TimeSpan.FromSeconds(Math.Max(0, segment.StartSeconds)),
                TimeSpan.FromSeconds(Math.Max(0, segment.EndSeconds)),
                segment.Energy)).ToArray());
    }

    /// <summary>
    /// A file counts as usable if it exists, has at least 4096 bytes, opens as WAV, lasts more than
    /// half a second and has data. Any exception counts as unusable.
    /// </summary>
    private static bool IsUsableStemFile(string path)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists || file.Length < 4096)
            {
                return false;
            }

            using var reader = new WaveFileReader(path);
            return reader.TotalTime > TimeSpan.FromSeconds(0.5) && reader.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// AudioFileReader returns float samples with channels interleaved. Each block's RMS therefore
    /// mixes all channels into one level.
    /// </summary>
    private static VocalAnalysis AnalyzeVocals(string filePath, CancellationToken cancellationToken)
    {
        using var reader = new AudioFileReader(filePath);
        int channels = reader.WaveFormat.Channels;
        const double blockSeconds = 0.05;
        // At least one whole frame per block: at 44100 Hz stereo, 44100*2*0.05 = 4410 samples,
        // i.e. 2205 frames, one 50 ms block.
        int samplesPerBlock = Math.Max(channels, (int)(reader.WaveFormat.SampleRate * channels * blockSeconds));
        samplesPerBlock -= samplesPerBlock % channels;
        var buffer = new float[samplesPerBlock];
        var rms = new List<double>();

        while (true)
        {
            int read = reader.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                break;
            }

            // Cancellation is checked once per block, so it takes effect within one 50 ms block's
            // work.
            cancellationToken.ThrowIfCancellationRequested();
            double sum = 0;
            for (int i = 0; i < read; i++)
            {
                sum += buffer[i] * buffer[i];
            }

            // The last block may be short, but it still counts as one whole 0.05 s step when
            // BuildSegments turns indices into times.
            rms.Add(Math.Sqrt(sum / Math.Max(1, read)));
        }

        if (rms.Count == 0)
        {
            return new VocalAnalysis(reader.TotalTime, null, null, 0, []);
        }
        // Blocks at or below 0.00001 are left out of the statistics, so long silences do not pull
        // the noise percentile to zero. A fully silent stem gives no segments.
        double[] sortedLevels = rms.Where(value => value > 0.00001).OrderBy(value => value).ToArray();
        if (sortedLevels.Length == 0)
        {
            return new VocalAnalysis(reader.TotalTime, null, null, 0, []);
        }

        double noise = Percentile(sortedLevels, 0.2);
        double peak = Percentile(sortedLevels, 0.9);
        // Example: noise 0.01 and peak 0.2 give max(0.028, 0.015) = 0.028, which is above the
        // 0.0025 floor, so blocks at 0.028 or more are active.
        double threshold = Math.Max(0.0025, Math.Max(noise * 2.8, peak * 0.075));
        bool[] active = rms.Select(value => value >= threshold).ToArray();
        // With 0.05 s blocks, gaps of up to 5 blocks (0.25 s) are filled first, and then runs
        // shorter than 8 blocks (0.4 s) are dropped. Filling first lets phrases split by short
        // breaths count as one long run.
        FillShortGaps(active, (int)Math.Ceiling(0.25 / blockSeconds));
        RemoveShortRuns(active, (int)Math.Ceiling(0.4 / blockSeconds));

        List<VocalSegment> segments = BuildSegments(active, rms, blockSeconds);
        TimeSpan? first = segments.Count == 0 ? null : segments[0].Start;
        TimeSpan? last = segments.Count == 0 ? null : segments[^1].End;
        // The share is the total time of the segments divided by the file's total time, clamped to
        // 0..1.
        double totalActive = segments.Sum(segment => segment.Duration.TotalSeconds);
        double share = reader.TotalTime.TotalSeconds <= 0
            ? 0
            : totalActive / reader.TotalTime.TotalSeconds;
        return new VocalAnalysis(reader.TotalTime, first, last, Math.Clamp(share, 0, 1), segments);
    }

    /// <summary>
    /// Each maximal run of active blocks becomes one segment, and its end is exclusive. Example:
    /// active blocks 3 to 9 give a segment from 0.15 s to 0.5 s, with the mean RMS of those seven
    /// blocks as its energy.
    /// </summary>
    private static List<VocalSegment> BuildSegments(bool[] active, IReadOnlyList<double> energies, double blockSeconds)
    {
        var result = new List<VocalSegment>();
        int index = 0;
        while (index < active.Length)
        {
            if (!active[index])
            {
                index++;
                continue;
            }

            int start = index;
            while (index < active.Length && active[index])
            {
                index++;
            }

            int end = index;
            double average = energies.Skip(start).Take(end - start).DefaultIfEmpty(0).Average();
            result.Add(new VocalSegment(
                TimeSpan.FromSeconds(start * blockSeconds),
                TimeSpan.FromSeconds(end * blockSeconds),
                average));
        }

        return result;
    }

    /// <summary>
    /// Only inactive gaps with active blocks on both sides are filled. Leading and trailing silence
    /// stays inactive. Example with a limit of 5: true, false, false, false, true becomes all true.
    /// </summary>
    private static void FillShortGaps(bool[] values, int maxGapBlocks)
    {
        int index = 0;
        while (index < values.Length)
        {
            if (values[index])
            {
                index++;
                continue;
            }

            int start = index;
            while (index < values.Length && !values[index])
            {
                index++;
            }

            int gap = index - start;
            if (start > 0 && index < values.Length && values[start - 1] && values[index] && gap <= maxGapBlocks)
            {
                for (int i = start; i < index; i++)
                {
                    values[i] = true;
                }
            }
        }
    }

    /// <summary>
    /// Any active run shorter than the minimum is cleared, including runs at the start or end of
    /// the array.
    /// </summary>
    private static void RemoveShortRuns(bool[] values, int minRunBlocks)
    {
        int index = 0;
        while (index < values.Length)
        {
            if (!values[index])
            {
                index++;
                continue;
            }

            int start = index;
            while (index < values.Length && values[index])
            {
                index++;
            }

            if (index - start < minRunBlocks)
            {
                for (int i = start; i < index; i++)
                {
                    values[i] = false;
                }
            }
        }
    }

    /// <summary>
    /// Uses linear interpolation over a sorted list. Example: 5 values at 0.2 give position 0.8, so
    /// the result is s[0] + 0.8 × (s[1] − s[0]). At the last index, upper equals lower and the
    /// fraction is zero, so no index goes out of range.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> sorted, double percentile)
    {
        if (sorted.Count == 0)
        {
            return 0;
        }
        double position = Math.Clamp(percentile, 0, 1) * (sorted.Count - 1);
        int lower = (int)Math.Floor(position);
        int upper = Math.Min(sorted.Count - 1, lower + 1);
        double fraction = position - lower;
        return sorted[lower] + ((sorted[upper] - sorted[lower]) * fraction);
    }

    /// <summary>
    /// This is the JSON shape stored on disk. BackendId is optional, so manifests that lack it
    /// still deserialize, then fail the backend check.
    /// </summary>
    private sealed record StemManifest(
        int Version,
        Guid TrackId,
        string CacheKey,
        double DurationSeconds,
        double? FirstVocalSeconds,
        double? LastVocalSeconds,
        double VocalShare,
        List<VocalSegmentManifest> VocalSegments,
        string? BackendId = null);

    private sealed record VocalSegmentManifest(double StartSeconds, double EndSeconds, double Energy);

    private sealed record VocalAnalysis(
        TimeSpan Duration,
        TimeSpan? FirstVocal,
        TimeSpan? LastVocal,
        double VocalShare,
        List<VocalSegment> Segments);
}
