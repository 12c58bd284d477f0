/*
 * Builds a three-band (bass, mid, high) loudness envelope of an audio file and marks likely breaks
 * and drops on it. GetFrequencyPeaksAsync checks the path, clamps the peak count, answers from a
 * per-instance memory cache keyed by full path, last write time and peak count, and otherwise
 * decodes on a pool thread. ReadFrequencyPeaks mixes each frame to mono, filters it into three
 * bands and keeps the highest absolute value per time bucket. It then normalizes and smooths each
 * band before DetectStructureMarkers scans per-second averages for quiet stretches and sudden
 * rises. Decoder stream ticks and non-fatal decode errors give a partial or empty result plus a
 * log line.
 */
using System.Collections.Concurrent;
using System.IO;
using NAudio.Dsp;
using NAudio.Wave;

namespace ZalreDor.Audio.Visualization;

/// <summary>Liest aus der originalen Datei dreibandige Waveform-Daten mit erkannten Musikstrukturen.</summary>
public sealed class WaveformPeakService
{
    /// <summary>
    /// Holds only non-empty results of scans that were not cancelled. A changed last write time
    /// gives a new key, so edited files are decoded again. Two callers that miss on the same key at
    /// once each decode, and the later write replaces the earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<WaveformCacheKey, WaveformBandPeaks> _memoryCache = new();
    /// <summary>
    /// Matched case-insensitively against the messages of an exception and its inner exceptions,
    /// not against an error code.
    /// </summary>
    private const string MediaFoundationStreamTick = "MF_SOURCE_READERF_STREAMTICK";
    /// <summary>
    /// Cap on stream tick exceptions in a row with no successful Read in between; exceeding it, or
    /// the per-file total below, ends the scan with whatever buckets are filled.
    /// </summary>
    private const int MaximumConsecutiveStreamTicks = 32;
    private const int MaximumStreamTicksPerFile = 2048;

    public Task<WaveformBandPeaks> GetFrequencyPeaksAsync(string filePath, int peakCount = 1800, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Es wurde keine Audiodatei angegeben.", nameof(filePath));
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Die Audiodatei für die Waveform wurde nicht gefunden.", filePath);
        }

        // Out-of-range requests are pulled into range, e.g. 100 becomes 256 and 100000 becomes
        // 65536, so the clamped value is the one stored in the cache key.
        peakCount = Math.Clamp(peakCount, 256, 65536);
        var key = new WaveformCacheKey(Path.GetFullPath(filePath), File.GetLastWriteTimeUtc(filePath).Ticks, peakCount);
        if (_memoryCache.TryGetValue(key, out var cachedPeaks))
        {
            return Task.FromResult(cachedPeaks);
        }

        // The token is checked only inside the delegate, so cancellation shows up as an Empty
        // result rather than as a cancelled task.
        return Task.Run(() =>
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return WaveformBandPeaks.Empty;
            }

            try
            {
                var peaks = ReadFrequencyPeaks(key.FilePath, peakCount, cancellationToken);
                // A scan cancelled partway returns Empty or stops early, so only a full result
                // reaches the cache.
                if (!peaks.IsEmpty && !cancellationToken.IsCancellationRequested)
                {
                    _memoryCache[key] = peaks;
                }

                return peaks;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of this caller's token is turned into Empty; other
                // OperationCanceledExceptions go on to the next filter.
                return WaveformBandPeaks.Empty;
            }
            catch (Exception exception) when (IsNonFatalWaveformDecodeError(exception))
            {
                // Exception types not listed in IsNonFatalWaveformDecodeError are not caught and
                // fault the returned task.
                TryWriteDecoderLog(key.FilePath, "WAVEFORM ÜBERSPRUNGEN", exception);
                return WaveformBandPeaks.Empty;
            }
        });
    }

    /// <summary>
    /// Flattens the bands into one envelope by taking, at each index, the largest of the three
    /// normalized band values, over the shortest band's length.
    /// </summary>
    public async Task<float[]> GetPeaksAsync(string filePath, int peakCount = 1800, CancellationToken cancellationToken = default)
    {
        var bands = await GetFrequencyPeaksAsync(filePath, peakCount, cancellationToken).ConfigureAwait(false);
        if (bands.IsEmpty)
        {
            return Array.Empty<float>();
        }

        var length = Math.Min(
            bands.Bass.Length,
            Math.Min(bands.Mid.Length, bands.High.Length));
        var values = new float[length];
        for (var index = 0; index < length; index++)
        {
            values[index] = Math.Max(
                bands.Bass[index],
                Math.Max(bands.Mid[index], bands.High[index]));
        }

        return values;
    }

    private static WaveformBandPeaks ReadFrequencyPeaks(string filePath, int peakCount, CancellationToken cancellationToken)
    {
        // The reader is disposed when the method returns, including the early returns on
        // cancellation.
        using var reader = AudioReaderFactory.Open(filePath);
        var channels = Math.Max(1, reader.WaveFormat.Channels);
        var sampleRate = Math.Max(8000, reader.WaveFormat.SampleRate);
        const double minimumDurationSeconds = 0.001;
        var durationSeconds = Math.Max(minimumDurationSeconds, reader.TotalTime.TotalSeconds);
        // Frames per channel expected from the reported duration; bucket positions are computed
        // against this estimate, not against the frames actually read.
        var estimatedMonoFrames = Math.Max(1L, (long)Math.Ceiling(durationSeconds * sampleRate));
        var bass = new float[peakCount];
        var mid = new float[peakCount];
        var high = new float[peakCount];
        var maximumCutoff = sampleRate * 0.45f;
        var bassLow = Math.Min(180f, maximumCutoff);
        var bassHigh = Math.Min(160f, maximumCutoff);
        var midLow = Math.Min(2800f, maximumCutoff);
        var midHigh = Math.Min(2400f, maximumCutoff);
        // Each BiQuadFilter keeps state between Transform calls, so every filter must see the mono
        // samples in order, and each filter instance serves only its own band path.
        var lowPass = BiQuadFilter.LowPassFilter(sampleRate, bassLow, 0.78f);
        var bassHighPass = BiQuadFilter.HighPassFilter(sampleRate, bassHigh, 0.72f);
        var midLowPass = BiQuadFilter.LowPassFilter(sampleRate, midLow, 0.72f);
        var midHighPass = BiQuadFilter.HighPassFilter(sampleRate, midHigh, 0.78f);
        // Room for 8192 interleaved frames, so one Read returns at most 8192 frames whatever the
        // channel count.
        var buffer = new float[8192 * channels];
        long framePosition = 0;
        var consecutiveStreamTicks = 0;
        var streamTickCount = 0;
        var streamTickLimitReached = false;

        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return WaveformBandPeaks.Empty;
            }

            int samplesRead;
            try
            {
                samplesRead = reader.Read(buffer, 0, buffer.Length);
                // Any successful Read resets the run of ticks, so only ticks with no data between
                // them count toward the consecutive limit.
                consecutiveStreamTicks = 0;
            }
            catch (InvalidOperationException exception) when (IsMediaFoundationStreamTick(exception))
            {
                // Unvollständige MP3s können in Media Foundation vorzeitig ein Stream-Tick erzeugen.
                // Die bis dahin gelesenen Peaks sind in diesem Fall der beste verfügbare Teil-Scan.
                streamTickCount++;
                consecutiveStreamTicks++;
                if (consecutiveStreamTicks > MaximumConsecutiveStreamTicks || streamTickCount > MaximumStreamTicksPerFile)
                {
                    streamTickLimitReached = true;
                    break;
                }

                // Gives the decoder a moment before the same Read is tried again.
                Thread.Yield();
                continue;
            }

            // Zero samples from Read is taken as end of stream.
            if (samplesRead <= 0)
            {
                break;
            }

            // Integer division drops a trailing partial frame, so a sample count that is not a
            // multiple of the channel count loses its last samples.
            var framesRead = samplesRead / channels;
            for (var frameIndex = 0; frameIndex < framesRead; frameIndex++)
            {
                var offset = frameIndex * channels;
                var monoSample = 0f;
                for (var channel = 0; channel < channels; channel++)
                {
                    monoSample += buffer[offset + channel];
                }

                // Averaging instead of summing keeps the mono value in the same range as one
                // channel.
                monoSample /= channels;
                var bassSample = Math.Abs(lowPass.Transform(monoSample));
                // The mid band is taken from a 160 Hz high-pass followed by a 2800 Hz low-pass;
                // the bass band uses its own 180 Hz low-pass and the high band a 2400 Hz high-pass, so
                // the bands overlap at their edges.
                var midSample = Math.Abs(midLowPass.Transform(bassHighPass.Transform(monoSample)));
                var highSample = Math.Abs(midHighPass.Transform(monoSample));
                // Example: at 44100 Hz and 180 s the estimate is 7938000 frames; with 1800 peaks
                // frame 3969000 maps to 3969000*1800/7938000 = bucket 900. Frames past the
                // estimate pile into the last bucket.
                var bucket = (int)Math.Min(
                    peakCount - 1,
                    framePosition * peakCount / estimatedMonoFrames);
                if (bassSample > bass[bucket])
                {
                    bass[bucket] = bassSample;
                }

                if (midSample > mid[bucket])
                {
                    mid[bucket] = midSample;
                }

                if (highSample > high[bucket])
                {
                    high[bucket] = highSample;
                }

                framePosition++;
            }
        }

        // No decoded frame at all, for example a tick on the first Read, gives Empty even though
        // streamTickCount may be above zero.
        if (framePosition <= 0)
        {
            return WaveformBandPeaks.Empty;
        }

        if (streamTickCount > 0)
        {
            // Tells apart a scan that stopped at a tick limit from one that read past its ticks to
            // the end of the stream.
            var note = streamTickLimitReached
                ? $"STREAMTICK-GRENZE ERREICHT; Teil-Waveform verwendet; Ticks={streamTickCount}"
                : $"STREAMTICK ABGEFANGEN; Ticks={streamTickCount}";
            TryWriteDecoderLog(filePath, note, null);
        }

        // Normalization runs before smoothing so smoothing works on the 0..1 values. The smaller
        // exponents lift quiet parts more, and the gain above one lets values near the band
        // maximum clip to 1.
        NormalizeBand(bass, exponent: 0.60, gain: 1.02f);
        NormalizeBand(mid, exponent: 0.58, gain: 1.00f);
        NormalizeBand(high, exponent: 0.54, gain: 1.12f);
        SmoothBand(bass);
        SmoothBand(mid);
        SmoothBand(high);
        // Markers use the duration reported by the reader, so the bucket-to-second mapping assumes
        // the buckets span that duration.
        var markers = DetectStructureMarkers(bass, mid, high, durationSeconds);
        return new WaveformBandPeaks(bass, mid, high, markers);
    }

    private static IReadOnlyList<WaveformStructureMarker> DetectStructureMarkers(
        float[] bass,
        float[] mid,
        float[] high,
        double durationSeconds)
    {
        // Bands shorter than 32 peaks and tracks shorter than 25 seconds get no markers; peakCount
        // is clamped to at least 256, so via the public entry point only the duration test can fail.
        if (durationSeconds < 25 || bass.Length < 32)
        {
            return Array.Empty<WaveformStructureMarker>();
        }

        // Each band index is mapped to a whole second, the per-second bass average becomes energy
        // and a weighted mix of all three bands becomes crest; both timelines are then smoothed.
        var secondCount = Math.Max(1, (int)Math.Ceiling(durationSeconds));
        var energy = new double[secondCount];
        var crest = new double[secondCount];
        var counts = new int[secondCount];
        var length = Math.Min(bass.Length, Math.Min(mid.Length, high.Length));
        for (var index = 0; index < length; index++)
        {
            // Example: 1800 peaks over 180 s put index 900 at floor(900/1799*180) = second 90; the
            // clamp keeps the last index inside the array.
            var second = Math.Clamp(
                (int)Math.Floor((double)index / Math.Max(1, length - 1) * durationSeconds),
                0,
                secondCount - 1);
            energy[second] += bass[index];
            crest[second] += bass[index] * 0.44 + mid[index] * 0.38 + high[index] * 0.18;
            counts[second]++;
        }

        for (var second = 0; second < secondCount; second++)
        {
            var count = Math.Max(1, counts[second]);
            energy[second] /= count;
            crest[second] /= count;
        }

        SmoothTimeline(energy);
        SmoothTimeline(crest);
        // For 180 s, seconds 10 to 169 form the middle part whose medians set the thresholds, so
        // intro and outro levels do not move them. Median sorts its argument, which is why copies
        // are passed.
        var introEnd = Math.Min(secondCount - 1, 10);
        var outroStart = Math.Max(introEnd + 1, secondCount - 10);
        var middleCrest = crest.Skip(introEnd).Take(outroStart - introEnd).ToArray();
        var middleEnergy = energy.Skip(introEnd).Take(outroStart - introEnd).ToArray();
        var crestMedian = Median(middleCrest);
        var energyMedian = Median(middleEnergy);
        // A near-silent middle would make the thresholds almost zero and the confidence division
        // unstable, so no markers are returned.
        if (crestMedian <= 0.001)
        {
            return Array.Empty<WaveformStructureMarker>();
        }

        var markers = new List<WaveformStructureMarker>();
        var quietThreshold = crestMedian * 0.50;
        var lowThreshold = Math.Max(0.04, energyMedian * 0.58);
        // The scan keeps clear of the edges: for 180 s it runs from second 9 up to, not including,
        // second 169.
        var minimumStart = Math.Max(8, (int)Math.Round(durationSeconds * 0.05));
        var maximumEnd = Math.Min(secondCount - 8, (int)Math.Round(durationSeconds * 0.94));
        var scan = minimumStart;
        // A break starts at a second whose crest is at most half the median and whose energy is at
        // or below the low threshold; at most five breaks are recorded.
        while (scan < maximumEnd && markers.Count(marker => marker.Kind == WaveformStructureKind.Break) < 5)
        {
            if (crest[scan] > quietThreshold || energy[scan] > lowThreshold)
            {
                scan++;
                continue;
            }

            var start = scan;
            // The looser limits (12% and 18% above the entry thresholds) let a break continue
            // through small bumps. The loop always advances at least once, so the outer scan
            // cannot stall.
            while (scan < maximumEnd &&
                   crest[scan] <= quietThreshold * 1.12 &&
                   energy[scan] <= lowThreshold * 1.18)
            {
                scan++;
            }

            var end = scan;
            if (end - start >= 2)
            {
                // Quieter breaks give higher confidence: an average crest of a quarter of the
                // median gives 0.75, limited to 0.35..0.98.
                var confidence = Math.Clamp(1.0 - (crest.Skip(start).Take(end - start).Average() / crestMedian), 0.35, 0.98);
                markers.Add(new WaveformStructureMarker(start, WaveformStructureKind.Break, "BREAK", confidence));
                // After a break of at least two seconds, the first of the next nine seconds whose
                // two-second averages rise by 35% or more in both crest and energy, and are near
                // the middle level, is marked as the drop following it.
                var dropSearchEnd = Math.Min(maximumEnd, end + 9);
                for (var candidate = end; candidate < dropSearchEnd; candidate++)
                {
                    var previousCrest = AverageWindow(crest, candidate - 2, 2);
                    var currentCrest = AverageWindow(crest, candidate, 2);
                    var previousEnergy = AverageWindow(energy, candidate - 2, 2);
                    var currentEnergy = AverageWindow(energy, candidate, 2);
                    var crestRise = currentCrest / Math.Max(0.03, previousCrest);
                    var energyRise = currentEnergy / Math.Max(0.025, previousEnergy);
                    if (currentCrest >= crestMedian * 0.72 &&
                        currentEnergy >= energyMedian * 0.68 &&
                        crestRise >= 1.35 &&
                        energyRise >= 1.35)
                    {
                        markers.Add(new WaveformStructureMarker(
                            candidate,
                            WaveformStructureKind.Drop,
                            "DROP",
                            Math.Clamp((crestRise + energyRise) / 4.0, 0.45, 0.99)));
                        break;
                    }
                }

                // Skips at least five seconds past the break before looking for the next one.
                scan = Math.Max(scan, end + 5);
            }
        }

        // Drops ohne vorangehenden Break erscheinen als schnelle, starke Anstiege von Dichte und Bassenergie.
        for (var candidate = minimumStart + 3; candidate < maximumEnd - 2; candidate++)
        {
            // At most six drops in total, counting those found after breaks.
            if (markers.Count(marker => marker.Kind == WaveformStructureKind.Drop) >= 6)
            {
                break;
            }

            // A candidate within 12 seconds of any existing drop is skipped, so one rise is not
            // marked twice.
            if (markers.Any(marker => marker.Kind == WaveformStructureKind.Drop && Math.Abs(marker.TimeSeconds - candidate) < 12))
            {
                continue;
            }

            var previousCrest = AverageWindow(crest, candidate - 3, 3);
            var currentCrest = AverageWindow(crest, candidate, 2);
            var previousEnergy = AverageWindow(energy, candidate - 3, 3);
            var currentEnergy = AverageWindow(energy, candidate, 2);
            var crestRise = currentCrest / Math.Max(0.04, previousCrest);
            var energyRise = currentEnergy / Math.Max(0.03, previousEnergy);
            // These thresholds are stricter than for drops after a break, since no quiet stretch
            // comes before them.
            if (currentCrest >= crestMedian * 0.90 &&
                currentEnergy >= energyMedian * 0.85 &&
                crestRise >= 1.65 &&
                energyRise >= 1.55)
            {
                markers.Add(new WaveformStructureMarker(
                    candidate,
                    WaveformStructureKind.Drop,
                    "DROP",
                    Math.Clamp((crestRise + energyRise) / 4.2, 0.50, 0.97)));
            }
        }

        // Marker times are whole-second indexes; both passes append out of order, hence the final
        // sort.
        return markers.OrderBy(marker => marker.TimeSeconds).ToArray();
    }

    private static bool IsMediaFoundationStreamTick(Exception exception)
    {
        // Walks the whole inner-exception chain, since the tick text may sit in a wrapped
        // exception.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current.Message.Contains(MediaFoundationStreamTick, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsNonFatalWaveformDecodeError(Exception exception)
    {
        // These types end in a log line and an Empty waveform; any other type propagates.
        return exception is IOException or
            InvalidDataException or
            InvalidOperationException or
            NotSupportedException or
            UnauthorizedAccessException or
            System.Runtime.InteropServices.COMException;
    }

    private static readonly object LogSync = new();
    /// <summary>
    /// A shared location under the machine-wide application data folder, the same for every
    /// instance.
    /// </summary>
    private static readonly string DecoderLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DJ-Play 4.0",
        "Logs",
        "WaveformDecoder.log");

    /// <summary>
    /// Appends one timestamped line with the action, file path and, if given, exception type and
    /// message. Any failure, including creating the folder, is swallowed, so logging never breaks a
    /// scan.
    /// </summary>
    private static void TryWriteDecoderLog(string filePath, string action, Exception? exception)
    {
        try
        {
            var directory = Path.GetDirectoryName(DecoderLogPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var details = exception is null
                ? string.Empty
                : $" | {exception.GetType().Name}: {exception.Message}";
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {action} | Datei={filePath}{details}{Environment.NewLine}";
            // The lock orders appends from parallel scans within this process only.
            lock (LogSync)
            {
                File.AppendAllText(DecoderLogPath, line);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Averages up to count values from start, clamping the window into the array. Example: length
    /// 5, start -2, count 2 averages indexes 0 and 1; start 4, count 2 averages only index 4.
    /// </summary>
    private static double AverageWindow(double[] values, int start, int count)
    {
        if (values.Length == 0 || count <= 0)
        {
            return 0;
        }

        start = Math.Clamp(start, 0, values.Length - 1);
        var end = Math.Clamp(start + count, start + 1, values.Length);
        var sum = 0.0;
        for (var index = start; index < end; index++)
        {
            sum += values[index];
        }

        return sum / Math.Max(1, end - start);
    }

    /// <summary>
    /// Sorts the passed array in place, so callers hand over a copy. Even lengths average the two
    /// middle values.
    /// </summary>
    private static double Median(double[] values)
    {
        if (values.Length == 0)
        {
            return 0;
        }

        Array.Sort(values);
        var middle = values.Length / 2;
        return values.Length % 2 == 0
            ? (values[middle - 1] + values[middle]) / 2.0
            : values[middle];
    }

    /// <summary>
    /// A 0.22/0.56/0.22 three-point blur that reads from a copy, so every output uses unsmoothed
    /// neighbours; the first and last values stay unchanged.
    /// </summary>
    private static void SmoothTimeline(double[] values)
    {
        if (values.Length < 3)
        {
            return;
        }

        var original = (double[])values.Clone();
        for (var index = 1; index < values.Length - 1; index++)
        {
            values[index] = original[index - 1] * 0.22 + original[index] * 0.56 + original[index + 1] * 0.22;
        }
    }

    /// <summary>
    /// Scales by the band maximum times gain, clips to 0..1 and raises to the exponent. Example:
    /// maximum 0.5, value 0.125, gain 1.02, exponent 0.6 gives 0.255, then about 0.44. A band whose
    /// maximum is at most 0.000001 is left as it is.
    /// </summary>
    private static void NormalizeBand(float[] values, double exponent, float gain)
    {
        var maximum = values.Length == 0 ? 0f : values.Max();
        if (maximum <= 0.000001f)
        {
            return;
        }

        for (var index = 0; index < values.Length; index++)
        {
            var linear = Math.Clamp(values[index] / maximum * gain, 0f, 1f);
            values[index] = (float)Math.Pow(linear, exponent);
        }
    }

    /// <summary>
    /// Works in place but keeps the unsmoothed current value in previous, so each point mixes its
    /// original left neighbour, itself and its original right neighbour. The ends are not changed.
    /// </summary>
    private static void SmoothBand(float[] values)
    {
        if (values.Length < 3)
        {
            return;
        }

        var previous = values[0];
        for (var index = 1; index < values.Length - 1; index++)
        {
            var current = values[index];
            var next = values[index + 1];
            values[index] = Math.Clamp(previous * 0.18f + current * 0.64f + next * 0.18f, 0f, 1f);
            previous = current;
        }
    }

    /// <summary>
    /// Holding the write time as ticks makes a rewritten file a new key even when path and peak
    /// count match.
    /// </summary>
    private readonly record struct WaveformCacheKey(string FilePath, long LastWriteTicks, int PeakCount);
}

public sealed record WaveformStructureMarker(
    double TimeSeconds,
    WaveformStructureKind Kind,
    string Label,
    double Confidence);

/// <summary>Spektrale Hüllkurven mit erkannten Musikstrukturen.</summary>
public sealed record WaveformBandPeaks(
    float[] Bass,
    float[] Mid,
    float[] High,
    IReadOnlyList<WaveformStructureMarker>? DetectedMarkers = null)
{
    /// <summary>
    /// One shared instance with zero-length arrays, returned for every cancelled, failed or silent
    /// scan.
    /// </summary>
    public static WaveformBandPeaks Empty { get; } = new(
        Array.Empty<float>(),
        Array.Empty<float>(),
        Array.Empty<float>(),
        Array.Empty<WaveformStructureMarker>());

    /// <summary>
    /// True when any of the three bands has no values, which is what callers test before using the
    /// bands.
    /// </summary>
    public bool IsEmpty => Bass.Length == 0 || Mid.Length == 0 || High.Length == 0;

    /// <summary>
    /// Lets callers read markers without a null check when the record was built without them.
    /// </summary>
    public IReadOnlyList<WaveformStructureMarker> StructureMarkers => DetectedMarkers ?? Array.Empty<WaveformStructureMarker>();
}
