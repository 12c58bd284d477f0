/*
 * Finds an ffmpeg executable and runs it on one file. The first audio stream is split into two
 * branches: one goes to an ebur128 loudness meter, and the other is cut into mono 0.2 s blocks
 * whose astats RMS and peak levels are printed to stdout. AnalyzeAsync reads stdout line by line
 * and turns each RMS line into a linear energy value for the block whose pts_time came before it.
 * At the same time, stderr is collected for the ebur128 summary. After exit, the summary figures
 * are preferred over block-derived fallbacks, and AudioSignalAnalysis.Build produces the result.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace ZalreDor.Analysis;

/// <summary>
/// Lokale Audioanalyse über die im Repository vendored FFmpeg-Binaries.
/// </summary>
internal sealed class BundledFfmpegAudioAnalyzer
{
    /// <summary>11,025 Hz reicht für BPM und Energie und verkürzt Dekodierzeit sowie Messaufwand.</summary>
    private const int AnalysisSampleRate = 11_025;
    /// <summary>
    /// Must equal BlockSamples / AnalysisSampleRate (2205 / 11025 = 0.2); duration and tempo are
    /// computed from this constant, not from the stream.
    /// </summary>
    private const double BlockSeconds = 0.2;
    private const int BlockSamples = 2_205; // 0,2 Sekunden bei 11,025 Hz.
    /// <summary>
    /// Lines starting with these prefixes carry one dB value after the prefix; the remainder is
    /// trimmed and parsed by TryParseDb.
    /// </summary>
    private const string RmsPrefix = "lavfi.astats.Overall.RMS_level=";
    private const string PeakPrefix = "lavfi.astats.Overall.Peak_level=";
    /// <summary>
    /// \s* also spans line breaks, so the label and the "I:" value may sit on separate lines of the
    /// ebur128 summary.
    /// </summary>
    private static readonly Regex IntegratedLufsRegex = new(
        @"Integrated loudness:\s*I:\s*(?<value>[-+]?(?:\d+(?:\.\d+)?|inf))\s*LUFS",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex TruePeakRegex = new(
        @"True peak:\s*Peak:\s*(?<value>[-+]?(?:\d+(?:\.\d+)?|inf))\s*dBFS",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline);
    /// <summary>
    /// Matches the frame header that ametadata prints before each block's values, giving that
    /// block's start time in seconds.
    /// </summary>
    private static readonly Regex PtsTimeRegex = new(
        @"\bpts_time:(?<value>[-+]?\d+(?:\.\d+)?)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The path is stored as given; whether it can be started is only checked in AnalyzeAsync.
    /// </summary>
    public BundledFfmpegAudioAnalyzer(string executablePath)
    {
        ExecutablePath = executablePath;
    }

    public string ExecutablePath { get; }

    /// <summary>
    /// Returns null instead of throwing when no candidate file exists, so callers can skip analysis
    /// without ffmpeg.
    /// </summary>
    public static BundledFfmpegAudioAnalyzer? TryCreate(string? explicitPath = null)
    {
        var ffmpegPath = ResolveExecutable(explicitPath, "ffmpeg.exe");
        return ffmpegPath is null ? null : new BundledFfmpegAudioAnalyzer(ffmpegPath);
    }

    public async Task<AudioAnalysisResult> AnalyzeAsync(string filePath, CancellationToken cancellationToken)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = ExecutablePath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            },
            EnableRaisingEvents = true
        };
        // ArgumentList passes each argument separately, so file paths with spaces need no manual
        // quoting.
        AddArguments(process.StartInfo, filePath);

        try
        {
            if (!process.Start()) throw new InvalidOperationException("FFmpeg konnte nicht gestartet werden.");
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Both start failures are reported as InvalidOperationException, keeping the original
            // as inner exception.
            throw new InvalidOperationException($"FFmpeg konnte nicht gestartet werden: {exception.Message}", exception);
        }

        try
        {
            // Failure to set the priority is ignored; the analysis runs at whatever priority the
            // process has.
            process.PriorityClass = ProcessPriorityClass.Normal;
        }
        catch
        {
        }

        // Killing the whole tree closes stdout, which ends the ReadLineAsync loop; the
        // registration is disposed before the process, so a late cancel does not touch a disposed
        // object.
        using var registration = cancellationToken.Register(() =>
        {
            try
            {
                if (!process.HasExited) process.Kill(entireProcessTree: true);
            }
            catch
            {
                // Prozess ist möglicherweise schon beendet; die Analyse meldet anschließend diesen Zustand.
            }
        });
        // stderr is drained concurrently, because a full, unread stderr pipe could stall ffmpeg
        // while stdout is being read.
        var diagnosticsTask = process.StandardError.ReadToEndAsync(cancellationToken);
        var energies = new List<double>();
        // Holds the pts of the latest frame header; the RMS line that follows is attributed to it.
        double nextBlockStart = 0;
        double analysisDuration = 0;
        // Starts at negative infinity so the first parsed peak wins; if none is parsed it stays
        // non-finite and the -70 fallback applies.
        double truePeak = double.NegativeInfinity;
        string? currentOutput;
        while ((currentOutput = await process.StandardOutput.ReadLineAsync(cancellationToken).ConfigureAwait(false)) is not null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var timeMatch = PtsTimeRegex.Match(currentOutput);
            if (timeMatch.Success
                && double.TryParse(timeMatch.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var currentPts))
            {
                // Negative timestamps are clamped to 0 so they cannot shorten the duration.
                nextBlockStart = Math.Max(0, currentPts);
                analysisDuration = Math.Max(analysisDuration, nextBlockStart);
            }
            else if (currentOutput.StartsWith(RmsPrefix, StringComparison.Ordinal)
                     && TryParseDb(currentOutput[RmsPrefix.Length..].Trim(), out var rmsDb))
            {
                // Example: an RMS of -20 dB becomes 0.1; "-inf" becomes -120 dB and thus 0.
                energies.Add(DbToLinear(rmsDb));
                analysisDuration = Math.Max(analysisDuration, nextBlockStart);
            }
            else if (currentOutput.StartsWith(PeakPrefix, StringComparison.Ordinal)
                     && TryParseDb(currentOutput[PeakPrefix.Length..].Trim(), out var peakDb))
            {
                // This is the highest per-block sample peak of the resampled mono branch, used
                // only when ebur128 reports no true peak.
                truePeak = Math.Max(truePeak, peakDb);
            }
        }

        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        var diagnostics = await diagnosticsTask.ConfigureAwait(false);
        // A kill triggered by cancellation surfaces as OperationCanceledException here, rather
        // than as an exit-code error.
        cancellationToken.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
        {
            // Only the last 1,800 characters of stderr, flattened to one line, go into the
            // message.
            var message = Tail(diagnostics, 1_800);
            throw new InvalidDataException($"FFmpeg-Audioanalyse wurde mit Exitcode {process.ExitCode} beendet. {message}");
        }
        if (energies.Count == 0) throw new InvalidDataException("FFmpeg hat keine Energieblöcke für die Audioanalyse geliefert.");

        // Fallback loudness from the RMS of the block RMS values. Example: blocks 0.1 and 0.3 give
        // a mean square of 0.05 and an rms of 0.2236; 20·log10 gives -13.0, and minus 0.7 gives
        // -13.7.
        var meanSquare = energies.Average(value => value * value);
        var rms = Math.Sqrt(Math.Max(0, meanSquare));
        var fallbackIntegrated = rms <= 0 ? -70.0 : 20 * Math.Log10(rms) - 0.7;
        var fallbackTruePeak = double.IsFinite(truePeak) ? truePeak : -70.0;
        // The last summary match is used, since ebur128 prints its final figures at the end of
        // stderr.
        var integratedLufs = ParseLastMetric(IntegratedLufsRegex, diagnostics) ?? fallbackIntegrated;
        var truePeakDbfs = ParseLastMetric(TruePeakRegex, diagnostics) ?? fallbackTruePeak;
        // Takes the larger of the block count and the last pts plus one block. Example: 50 blocks
        // with a last pts of 9.8 s give max(10.0, 10.0) = 10 s.
        var duration = TimeSpan.FromSeconds(Math.Max(energies.Count * BlockSeconds, analysisDuration + BlockSeconds));
        return AudioSignalAnalysis.Build(duration, energies, integratedLufs, truePeakDbfs, BlockSeconds);
    }

    private static void AddArguments(ProcessStartInfo startInfo, string filePath)
    {
        // ebur128 with peak=true yields true peak. The other branch is made mono float and
        // resampled. asetnsamples p=1 pads the last frame to 2205 samples, astats reset=1 measures
        // each block on its own, and ametadata file=- prints to stdout.
        var analysisFilter =
            "[0:a:0]asplit=2[meter][analysis];[meter]ebur128=peak=true:framelog=verbose[meterout];" +
            "[analysis]aformat=sample_fmts=flt:channel_layouts=mono," +
            $"aresample={AnalysisSampleRate}," +
            $"asetnsamples=n={BlockSamples}:p=1," +
            "astats=metadata=1:reset=1:measure_perchannel=none:measure_overall=RMS_level+Peak_level," +
            "ametadata=mode=print:file=-:direct=1[analysisout]";
        // Each filter output is mapped to its own null output, so both branches are consumed and
        // neither stalls the graph.
        foreach (var argument in new[]
                 {
                     "-hide_banner",        // Nur benötigte Metrik- und Fehlermeldungen erzeugen; keine Programm-/Stream-Banner parsen.
                     "-nostdin",           // Kein Interaktionskanal blockiert den Messlauf.
                     "-nostats",           // Fortschrittszeilen nicht parsen; Metadaten bleiben aktiv.
                     "-loglevel", "info", // Behält FFmpeg-Warnungen/Fehler im Diagnosepfad, ohne Debug-Output zu verarbeiten.
                     "-i", filePath,
                     "-filter_complex", analysisFilter,
                     "-map", "[meterout]", "-f", "null", NullDevice,
                     "-map", "[analysisout]", "-f", "null", NullDevice
                 })
        {
            startInfo.ArgumentList.Add(argument);
        }
    }

    private static string NullDevice => OperatingSystem.IsWindows() ? "NUL" : "/dev/null";

    /// <summary>
    /// "-inf", printed for silent blocks, is mapped to -120, which DbToLinear turns into 0.
    /// </summary>
    private static bool TryParseDb(string value, out double parsed)
    {
        if (value.Equals("-inf", StringComparison.OrdinalIgnoreCase))
        {
            parsed = -120.0;
            return true;
        }
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed);
    }

    /// <summary>
    /// Example: -6 dB gives about 0.501; values at or below -120 dB, or non-finite ones, give 0.
    /// </summary>
    private static double DbToLinear(double db) => double.IsFinite(db) && db > -120
        ? Math.Pow(10, db / 20)
        : 0;

    /// <summary>
    /// A final "-inf" becomes the same -70 floor as the fallbacks; "+inf" or unparsable text
    /// returns null, so the caller's fallback is used.
    /// </summary>
    private static double? ParseLastMetric(Regex regex, string text)
    {
        var matches = regex.Matches(text);
        if (matches.Count == 0) return null;
        var value = matches[^1].Groups["value"].Value;
        if (value.Equals("-inf", StringComparison.OrdinalIgnoreCase)) return -70;
        if (value.Equals("inf", StringComparison.OrdinalIgnoreCase) || value.Equals("+inf", StringComparison.OrdinalIgnoreCase)) return null;
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Keeps the end of the text, where ffmpeg's final error lines appear.
    /// </summary>
    private static string Tail(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return "Keine FFmpeg-Diagnose verfügbar.";
        var normalized = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return normalized.Length <= maxLength ? normalized : normalized[^maxLength..];
    }

    /// <summary>
    /// Candidates are tried in order, and the first existing file wins. The order is: the explicit
    /// path, the FFmpeg and ZalreDor.FFmpeg subfolders, the base directory, a ZalreDor.FFmpeg
    /// folder four levels up, then each PATH entry.
    /// </summary>
    private static string? ResolveExecutable(string? explicitPath, string executableName)
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(explicitPath)) candidates.Add(explicitPath);
        var baseDirectory = AppContext.BaseDirectory;
        candidates.Add(Path.Combine(baseDirectory, "FFmpeg", executableName));
        candidates.Add(Path.Combine(baseDirectory, "ZalreDor.FFmpeg", executableName));
        candidates.Add(Path.Combine(baseDirectory, executableName));
        // Path errors for this candidate are swallowed, so the candidate is simply omitted.
        try { candidates.Add(Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "..", "ZalreDor.FFmpeg", executableName))); }
        catch { }
        var pathVariable = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrWhiteSpace(pathVariable))
            foreach (var directory in pathVariable.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                // PATH entries may be quoted; quotes and spaces are stripped, and invalid entries
                // are skipped.
                try { candidates.Add(Path.Combine(directory.Trim().Trim('"'), executableName)); }
                catch { }
            }
        return candidates
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate))
            .Select(candidate => candidate.Trim().Trim('"'))
            .FirstOrDefault(File.Exists);
    }
}
