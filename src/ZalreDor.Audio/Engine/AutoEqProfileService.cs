/*
 * Builds a per-track eight-band equalizer correction from the spectrum of an audio file, and
 * caches the measured band levels as JSON keyed by track id. GetProfileAsync takes a per-track
 * lock and tries the cache first. Only when no valid entry exists does it decode the file on a
 * worker thread, transform 14 windows spread over the track and average power per band.
 * BuildProfile then fits a line of level against log frequency, smooths the deviations from that
 * line and turns them into opposing gains limited by the options. Failures other than cancellation
 * are logged and yield a flat profile.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using ZalreDor.Core.Models;
using NAudio.Dsp;
using NAudio.Wave;

namespace ZalreDor.Audio.Engine;

public sealed class AutoEqProfileService
{
    internal const int BandCount = 8;
    /// <summary>
    /// Centers feed only the regression in BuildProfile; which band a bin belongs to is decided by
    /// BandEdgesHz.
    /// </summary>
    internal static readonly double[] BandCentersHz =
    [
        65.0,
        130.0,
        260.0,
        520.0,
        1040.0,
        2100.0,
        4800.0,
        11000.0
    ];

    /// <summary>
    /// Nine edges bound eight half-open bands [edge i, edge i+1), so bins below 30 Hz or at 16000
    /// Hz and above belong to no band.
    /// </summary>
    private static readonly double[] BandEdgesHz =
    [
        30.0,
        90.0,
        180.0,
        360.0,
        720.0,
        1440.0,
        3000.0,
        6500.0,
        16000.0
    ];

    /// <summary>
    /// Stored in every cache entry; an entry with a different value is ignored and the track is
    /// analyzed again.
    /// </summary>
    private const int AlgorithmVersion = 1;
    private const int FftSize = 4096;
    /// <summary>
    /// FFT takes the exponent, so 2^FftPower must equal FftSize (2^12 = 4096).
    /// </summary>
    private const int FftPower = 12;
    private const int AnalysisWindowCount = 14;

    private readonly string _cacheDirectory;
    private readonly string _logPath;
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// One semaphore per track id, created on first request and kept for the lifetime of the
    /// service.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _trackLocks = [];

    public AutoEqProfileService(string cacheDirectory, string logPath)
    {
        // Resolved once, so later changes to the current directory do not move the cache or the
        // log.
        _cacheDirectory = Path.GetFullPath(cacheDirectory);
        _logPath = Path.GetFullPath(logPath);
    }

    public async Task<AutoEqProfile> GetProfileAsync(
        TrackMetadata track,
        AutoEqOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(track);
        // A missing file returns a flat profile before any lock, cache or log is touched.
        if (!File.Exists(track.FilePath))
        {
            return AutoEqProfile.Flat("Datei nicht gefunden");
        }

        // A second caller for the same track waits here and then finds the cache entry written by
        // the first, instead of analyzing twice.
        var gate = _trackLocks.GetOrAdd(track.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var analysis = await TryLoadAnalysisAsync(track, cancellationToken).ConfigureAwait(false);
            analysis ??= await AnalyzeAndCacheAsync(track, cancellationToken).ConfigureAwait(false);
            return BuildProfile(analysis, options);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller rather than turning into a flat profile.
            throw;
        }
        catch (Exception ex)
        {
            await AppendLogAsync($"FEHLER | {track.Artist} – {track.Title} | {ex}").ConfigureAwait(false);
            return AutoEqProfile.Flat("Analyse nicht verfügbar");
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<CachedAutoEqAnalysis?> TryLoadAnalysisAsync(
        TrackMetadata track,
        CancellationToken cancellationToken)
    {
        try
        {
            var path = GetCachePath(track.Id);
            if (!File.Exists(path))
            {
                return null;
            }

            var json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
            var analysis = JsonSerializer.Deserialize<CachedAutoEqAnalysis>(json, _jsonOptions);
            // An entry counts only if version, file size and UTC write time still match the audio
            // file and it holds exactly eight levels, so editing or replacing the file forces a
            // new analysis.
            if (analysis is null ||
                analysis.AlgorithmVersion != AlgorithmVersion ||
                analysis.FileLength != new FileInfo(track.FilePath).Length ||
                analysis.FileWriteUtcTicks != File.GetLastWriteTimeUtc(track.FilePath).Ticks ||
                analysis.BandLevelsDb.Length != BandCount)
            {
                return null;
            }

            return analysis;
        }
        catch
        {
            // Eine defekte Cache-Datei darf niemals das Laden eines Tracks verhindern.
            return null;
        }
    }

    private async Task<CachedAutoEqAnalysis> AnalyzeAndCacheAsync(
        TrackMetadata track,
        CancellationToken cancellationToken)
    {
        // Decoding and FFT run off the calling thread; the token is checked again before each
        // window inside AnalyzeFile.
        var analysis = await Task.Run(
                () => AnalyzeFile(track.FilePath, cancellationToken),
                cancellationToken)
            .ConfigureAwait(false);

        Directory.CreateDirectory(_cacheDirectory);
        var cachePath = GetCachePath(track.Id);
        var temporaryPath = cachePath + ".tmp";
        var json = JsonSerializer.Serialize(analysis, _jsonOptions);
        // Writing to a .tmp file and then moving it over the target means cachePath holds either
        // the old JSON or the complete new JSON.
        await File.WriteAllTextAsync(temporaryPath, json, cancellationToken).ConfigureAwait(false);
        File.Move(temporaryPath, cachePath, overwrite: true);

        await AppendLogAsync(
                $"ANALYSE | {track.Artist} – {track.Title} | Fenster={analysis.ValidWindows}/{AnalysisWindowCount} | " +
                $"Konfidenz={analysis.Confidence:0.00}")
            .ConfigureAwait(false);
        return analysis;
    }

    private static CachedAutoEqAnalysis AnalyzeFile(string filePath, CancellationToken cancellationToken)
    {
        using var reader = AudioReaderFactory.Open(filePath);
        // Floors keep the channel divisor at least 1 and the sample rate at least 8000 Hz for the
        // bin-frequency math.
        var channels = Math.Max(1, reader.WaveFormat.Channels);
        var sampleRate = Math.Max(8000, reader.WaveFormat.SampleRate);
        var durationSeconds = Math.Max(1.0, reader.TotalTime.TotalSeconds);
        var bandEnergy = new double[BandCount];
        var bandSamples = new long[BandCount];
        var validWindows = 0;

        // Holds FftSize interleaved frames, i.e. 4096 × channels floats.
        var frame = new float[FftSize * channels];
        var fftSamples = new Complex[FftSize];

        for (var window = 0; window < AnalysisWindowCount; window++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Nicht exakt am Ende lesen und vordere Stummzone überspringen.
            var position = 0.08 + (0.84 * window / Math.Max(1, AnalysisWindowCount - 1));
            // Window positions run from 8 % to 92 % of the duration in 13 equal steps; for a 200 s
            // track that is 16 s, about 28.9 s, and so on up to 184 s. The clamp keeps each start
            // at least 0.25 s before the end.
            var seconds = Math.Clamp(durationSeconds * position, 0, Math.Max(0, durationSeconds - 0.25));
            try
            {
                reader.CurrentTime = TimeSpan.FromSeconds(seconds);
                Array.Clear(frame);
                var floatsRead = reader.Read(frame, 0, frame.Length);
                var frames = floatsRead / channels;
                // Reads shorter than 1365 frames (4096 / 3) are skipped and not counted as valid;
                // longer short reads are zero-padded by the loop below.
                if (frames < FftSize / 3)
                {
                    continue;
                }

                // Channels are averaged to mono and the Hamming window is applied before the
                // transform.
                for (var i = 0; i < FftSize; i++)
                {
                    float sample = 0;
                    if (i < frames)
                    {
                        var sourceOffset = i * channels;
                        for (var channel = 0; channel < channels; channel++)
                        {
                            sample += frame[sourceOffset + channel];
                        }
                        sample /= channels;
                    }

                    fftSamples[i].X = sample * (float)FastFourierTransform.HammingWindow(i, FftSize);
                    fftSamples[i].Y = 0;
                }

                FastFourierTransform.FFT(true, FftPower, fftSamples);

                var nyquist = sampleRate / 2.0;
                for (var bin = 1; bin < FftSize / 2; bin++)
                {
                    // At 44100 Hz a bin is about 10.77 Hz wide, so bins 3 to 1486 (about 32.3 Hz
                    // to 15999 Hz) fall inside the band range.
                    var frequency = bin * sampleRate / (double)FftSize;
                    if (frequency < BandEdgesHz[0] || frequency >= BandEdgesHz[^1] || frequency >= nyquist)
                    {
                        continue;
                    }

                    var band = FindBand(frequency);
                    if (band < 0)
                    {
                        continue;
                    }

                    var real = fftSamples[bin].X;
                    var imaginary = fftSamples[bin].Y;
                    var power = (real * real) + (imaginary * imaginary);
                    // The floor keeps every bin counted with a positive power.
                    bandEnergy[band] += Math.Max(1e-20, power);
                    // Counting bins lets the later division give mean power per bin, so wide upper
                    // bands are not raised merely by containing more bins.
                    bandSamples[band]++;
                }

                validWindows++;
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("MF_SOURCE_READERF_STREAMTICK", StringComparison.OrdinalIgnoreCase))
            {
                // Manche Container liefern am Ende einen Zeitmarker ohne verwertbare Audiodaten.
                continue;
            }
        }

        // With fewer than three usable windows this throws, which GetProfileAsync logs and turns
        // into a flat profile.
        if (validWindows < 3)
        {
            throw new InvalidDataException("Für den Auto-EQ konnten nicht genügend Audiobereiche gelesen werden.");
        }

        var levels = new double[BandCount];
        for (var i = 0; i < BandCount; i++)
        {
            // A band with no bins, for example 6500–16000 Hz at an 8000 Hz sample rate, divides by
            // 1 and ends at 10·log10(1e-20) = −200 dB.
            var meanPower = bandEnergy[i] / Math.Max(1L, bandSamples[i]);
            levels[i] = 10.0 * Math.Log10(Math.Max(1e-20, meanPower));
        }

        var fileInfo = new FileInfo(filePath);
        return new CachedAutoEqAnalysis(
            AlgorithmVersion,
            fileInfo.Length,
            File.GetLastWriteTimeUtc(filePath).Ticks,
            levels,
            validWindows,
            Math.Clamp(validWindows / (double)AnalysisWindowCount, 0, 1));
    }

    private static AutoEqProfile BuildProfile(CachedAutoEqAnalysis analysis, AutoEqOptions options)
    {
        // The 0.20 threshold matches the three-window minimum: 3/14 ≈ 0.21 passes, 2/14 ≈ 0.14
        // would not.
        if (analysis.BandLevelsDb.Length != BandCount || analysis.Confidence < 0.20)
        {
            return AutoEqProfile.Flat("zu wenig verwertbare Audiodaten");
        }

        var maxDb = Math.Clamp(options.MaxCorrectionDb, 0.5, 5.0);
        // Strength scales how much of each deviation is countered; any value besides Gentle and
        // Strong uses 0.44.
        var strength = options.Strength switch
        {
            AutoEqStrength.Gentle => 0.28,
            AutoEqStrength.Strong => 0.62,
            _ => 0.44
        };

        // log2(center / 1000) measures octaves from 1 kHz, e.g. 65 Hz gives about −3.94 and 1040
        // Hz about 0.06.
        var logFrequency = BandCentersHz
            .Select(value => Math.Log(value / 1000.0, 2))
            .ToArray();
        var observed = analysis.BandLevelsDb;

        // Ordinary least squares: slope = Σ(x−x̄)(y−ȳ) / Σ(x−x̄)². Subtracting this line removes
        // the track's overall tilt, so only bumps relative to it are corrected.
        var xAverage = logFrequency.Average();
        var yAverage = observed.Average();
        var denominator = logFrequency.Sum(value => Math.Pow(value - xAverage, 2));
        var numerator = logFrequency
            .Zip(observed)
            .Sum(pair => (pair.First - xAverage) * (pair.Second - yAverage));
        var slope = denominator <= 1e-9 ? 0 : numerator / denominator;
        var intercept = yAverage - (slope * xAverage);

        var residual = new double[BandCount];
        for (var i = 0; i < BandCount; i++)
        {
            // Residual is the measured level minus the fitted line at that band.
            residual[i] = observed[i] - (intercept + slope * logFrequency[i]);
        }

        // Leichte Glättung trennt Mastering-Charakter von einzelnen Transienten.
        var smoothed = new double[BandCount];
        // Weights sum to 1; at the ends the missing neighbour is replaced by the band itself, so
        // band 0 becomes 0.78·r0 + 0.22·r1.
        for (var i = 0; i < BandCount; i++)
        {
            var left = residual[Math.Max(0, i - 1)];
            var center = residual[i];
            var right = residual[Math.Min(BandCount - 1, i + 1)];
            smoothed[i] = (left * 0.22) + (center * 0.56) + (right * 0.22);
        }

        var overallError = smoothed.Max(value => Math.Abs(value));
        // A track needs correction when any smoothed deviation reaches 2.15 dB in either
        // direction.
        var needsCorrection = overallError >= 2.15;
        if (options.OnlyProblemTracks && !needsCorrection)
        {
            return AutoEqProfile.Flat("Titel liegt bereits im Zielkorridor");
        }

        // Each band gets the opposite sign of its deviation, minus a 0.75 dB dead zone and times
        // strength; for example +3.0 dB at 0.44 gives (3.0 − 0.75) × 0.44 = 0.99, so −0.99 dB.
        var correction = new double[BandCount];
        for (var i = 0; i < BandCount; i++)
        {
            var value = smoothed[i];
            var magnitude = Math.Max(0, Math.Abs(value) - 0.75);
            correction[i] = Math.Clamp(-Math.Sign(value) * magnitude * strength, -maxDb, maxDb);
        }

        // Subtracting the mean centers the curve on zero; the second clamp keeps the shifted
        // values within ±maxDb.
        var average = correction.Average();
        for (var i = 0; i < BandCount; i++)
        {
            correction[i] = Math.Clamp(correction[i] - average, -maxDb, maxDb);
        }

        // Trim is the negated largest boost, e.g. a +1.2 dB band gives −1.2 dB; with no boosts it
        // is 0.
        var masterTrim = -Math.Max(0, correction.Max());
        // Only bands moved by at least 0.15 dB are reported as changed in the summary.
        var changedBands = correction.Count(value => Math.Abs(value) >= 0.15);
        var summary = changedBands == 0
            ? "keine hörbare Korrektur erforderlich"
            : $"{changedBands} Bänder · max. {correction.Max(value => Math.Abs(value)):0.0} dB";
        return new AutoEqProfile(correction, masterTrim, needsCorrection, analysis.Confidence, summary);
    }

    /// <summary>
    /// Linear scan over the half-open edge intervals; returns −1 outside 30–16000 Hz.
    /// </summary>
    private static int FindBand(double frequency)
    {
        for (var i = 0; i < BandCount; i++)
        {
            if (frequency >= BandEdgesHz[i] && frequency < BandEdgesHz[i + 1])
            {
                return i;
            }
        }

        return -1;
    }

    private string GetCachePath(Guid trackId)
    {
        // "N" formats the id as 32 hex digits without hyphens, giving one file per track.
        return Path.Combine(_cacheDirectory, $"{trackId:N}.autoeq.json");
    }

    /// <summary>
    /// Any failure while writing the log is swallowed, so logging never changes the result of the
    /// caller.
    /// </summary>
    private async Task AppendLogAsync(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";
            await File.AppendAllTextAsync(_logPath, line).ConfigureAwait(false);
        }
        catch
        {
            // Logging ist Diagnose, nicht Teil des Audiopfads.
        }
    }

    /// <summary>
    /// Shape of the JSON cache entry; TryLoadAnalysisAsync compares its first three fields and the
    /// array length against the current file.
    /// </summary>
    private sealed record CachedAutoEqAnalysis(
        int AlgorithmVersion,
        long FileLength,
        long FileWriteUtcTicks,
        double[] BandLevelsDb,
        int ValidWindows,
        double Confidence);
}
