/*
 * Opens audio files as NAudio readers and checks each one with a short trial read before handing
 * it out. Files whose extension is not WAV, MP3 or AIFF go through a shared PCM WAV cache built by
 * a bundled FFmpeg, when one can be found. Other files are read natively and fall back to that
 * cache only on a decoder error that counts as recoverable. Cache entries are keyed by source
 * path, size and write time, and conversions to the same entry are serialized by a per-destination
 * lock. A background sweep started by the first Open call removes old entries, and a best-effort
 * log records cache use and failures.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using NAudio.Wave;

namespace ZalreDor.Audio;

public static class AudioReaderFactory
{
    /// <summary>
    /// One lock object per cache destination path, matched case-insensitively. Two threads asking
    /// for the same decoded file wait for each other, while different files convert in parallel.
    /// Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> ConversionLocks = new(StringComparer.OrdinalIgnoreCase);
    private static readonly string DecoderCacheDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DJ-Play 4.0",
        "Cache",
        "DecodedAudio");
    private static readonly string DecoderLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DJ-Play 4.0",
        "Logs",
        "AudioDecoder.log");
    /// <summary>
    /// A COM HRESULT that IsUnsupportedByteStream looks for anywhere in an exception chain, to
    /// choose the wording of the final error message.
    /// </summary>
    private const int MfUnsupportedByteStreamType = unchecked((int)0xC00D36C4);
    private const string MediaFoundationStreamTick = "MF_SOURCE_READERF_STREAMTICK";
    /// <summary>
    /// Set from 0 to 1 by StartCacheCleanupOnce, so the sweep runs at most once per process.
    /// </summary>
    private static int _cleanupStarted;

    public static AudioFileReader Open(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Die Audiodatei wurde nicht gefunden.", filePath);
        }

        // Runs before any decoding, so old cache files are swept even if this open fails.
        StartCacheCleanupOnce();

        // For other extensions the native decoder is skipped completely when FFmpeg exists. If
        // FFmpeg is missing, these files still get the native attempt below.
        if (RequiresPcmCacheForBackgroundDecode(filePath)
            && TryResolveFfmpeg(out _))
        {
            return OpenNativeAndProbe(GetOrCreateDecodedWave(filePath));
        }

        try
        {
            return OpenNativeAndProbe(filePath);
        }
        catch (Exception exception) when (IsRecoverableDecoderError(exception))
        {
            // If FFmpeg is missing here, GetOrCreateDecodedWave throws FileNotFoundException, and
            // that also ends in the combined error below.
            try
            {
                return OpenNativeAndProbe(GetOrCreateDecodedWave(filePath));
            }
            catch (Exception ffmpegException)
            {
                TryWriteLog(filePath, "DATEI NICHT DEKODIERBAR", ffmpegException);
                // Both failures are kept as inner exceptions, so the native cause is not lost.
                throw CreateReadableDecoderException(filePath, exception, ffmpegException);
            }
        }
    }

    public static AudioFileReader OpenForBufferedPlayback(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // Unlike Open, other extensions have no native fallback here: without FFmpeg,
        // OpenDecodedPcm throws FileNotFoundException.
        return RequiresPcmCacheForBackgroundDecode(filePath)
            ? OpenDecodedPcm(filePath)
            : Open(filePath);
    }

    /// <summary>
    /// Erzeugt beziehungsweise öffnet ausschließlich den gemeinsamen PCM-Cache.
    /// </summary>
    public static AudioFileReader OpenDecodedPcm(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Die Audiodatei wurde nicht gefunden.", filePath);
        }

        var cachedPath = GetOrCreateDecodedWave(filePath);
        TryWriteLog(filePath, "PCM-WIEDERGABECACHE VERWENDET | " + cachedPath);
        return OpenNativeAndProbe(cachedPath);
    }

    private static bool RequiresPcmCacheForBackgroundDecode(string filePath)
    {
        // Extensions are compared case-insensitively. A path with no extension yields an empty
        // string, matches none of the five, and therefore needs the cache.
        var extension = Path.GetExtension(filePath);
        return !extension.Equals(".wav", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".wave", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".aif", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".aiff", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsUnsupportedByteStream(Exception exception)
    {
        // The whole InnerException chain is checked, so a wrapped COMException still matches.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is COMException { HResult: MfUnsupportedByteStreamType })
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsRecoverableDecoderError(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // Any IOException subtype counts, including file-not-found and sharing errors, so
            // these also trigger the FFmpeg fallback.
            if (current is COMException
                or InvalidCastException
                or InvalidDataException
                or NotSupportedException
                or IOException)
            {
                return true;
            }

            // This InvalidOperationException is matched only by its message text containing the
            // stream-tick flag name.
            if (current is InvalidOperationException
                && current.Message.Contains(MediaFoundationStreamTick, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static AudioFileReader OpenNativeAndProbe(string filePath)
    {
        using (var probe = new AudioFileReader(filePath))
        {
            // Buffer size is in interleaved float samples. Stereo gives max(4096, 4096) = 4096,
            // six channels give 12288, and mono keeps the 4096 floor.
            var channelCount = Math.Max(1, probe.WaveFormat.Channels);
            var buffer = new float[Math.Max(4096, 2048 * channelCount)];
            var initialRead = probe.Read(buffer, 0, buffer.Length);
            if (initialRead <= 0)
            {
                throw new InvalidDataException("Der Audiodecoder lieferte beim Probelauf keine Samples.");
            }

            // Seeking back to zero and reading again tests seeking as well as decoding. A file
            // that decodes once but fails after a seek is rejected here, not during playback.
            probe.CurrentTime = TimeSpan.Zero;
            if (probe.Read(buffer, 0, Math.Min(buffer.Length, initialRead)) <= 0)
            {
                throw new InvalidDataException("Der Audiodecoder konnte nach dem Rücksprung keine Samples lesen.");
            }
        }

        // The probe reader has been disposed, so the caller gets a fresh reader positioned at the
        // start.
        return new AudioFileReader(filePath);
    }

    private static bool ShouldPreferFfmpeg(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        return extension.Equals(".wma", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".asf", StringComparison.OrdinalIgnoreCase);
    }

    private static string GetOrCreateDecodedWave(string sourcePath)
    {
        if (!TryResolveFfmpeg(out var ffmpegPath))
        {
            throw new FileNotFoundException("Das mitgelieferte FFmpeg wurde nicht gefunden.", "ffmpeg.exe");
        }

        Directory.CreateDirectory(DecoderCacheDirectory);

        var sourceInfo = new FileInfo(sourcePath);
        // Size and write time are part of the key, so replacing or editing the source gives a new
        // cache file instead of reusing stale audio. Upper-casing the full path matches the
        // case-insensitive file system.
        var identity = $"{Path.GetFullPath(sourcePath).ToUpperInvariant()}|{sourceInfo.Length}|{sourceInfo.LastWriteTimeUtc.Ticks}";
        // Only the first 32 hex characters (128 bits) of the SHA-256 digest form the file name.
        var cacheKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..32];
        var destination = Path.Combine(DecoderCacheDirectory, $"{cacheKey}.wav");
        // This lock only covers threads in this process. Other processes are kept apart by the
        // per-process temporary name below.
        var conversionLock = ConversionLocks.GetOrAdd(destination, static _ => new object());

        lock (conversionLock)
        {
            if (IsUsableWave(destination))
            {
                TryWriteLog(sourcePath, "FFMPEG-CACHE VERWENDET | " + destination);
                return destination;
            }

            // An existing destination that failed the check is deleted before reconverting.
            TryDelete(destination);
            // Process and thread ids in the name keep concurrent converters from writing the same
            // temporary file. The ".tmp." part lets the sweep age these files out after one day.
            var temporaryDestination = destination + $".{Environment.ProcessId}.{Environment.CurrentManagedThreadId}.tmp.wav";
            TryDelete(temporaryDestination);

            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                // Each argument is added separately, so a source path with spaces or quotes needs
                // no escaping. Only the first audio stream is taken and turned into 48 kHz stereo
                // 16-bit PCM.
                foreach (var argument in new[]
                {
                    "-hide_banner",
                    "-nostdin",
                    "-loglevel", "error",
                    "-y",
                    "-i", sourcePath,
                    "-map", "0:a:0",
                    "-vn",
                    "-ac", "2",
                    "-ar", "48000",
                    "-c:a", "pcm_s16le",
                    temporaryDestination
                })
                {
                    startInfo.ArgumentList.Add(argument);
                }
                using var process = new Process { StartInfo = startInfo };

                if (!process.Start())
                {
                    throw new InvalidOperationException("FFmpeg konnte nicht gestartet werden.");
                }

                // Both pipes are drained asynchronously before waiting. Without this, a full
                // output buffer could block FFmpeg so it never exits.
                var stdoutTask = process.StandardOutput.ReadToEndAsync();
                var stderrTask = process.StandardError.ReadToEndAsync();
                // 300000 ms is five minutes. On timeout the whole process tree is killed and the
                // temporary file is removed by the finally block.
                if (!process.WaitForExit(300_000))
                {
                    try { process.Kill(true); } catch { /* Prozess ist bereits beendet oder nicht mehr zugänglich. */ }
                    throw new TimeoutException("FFmpeg hat die Audiodatei nicht innerhalb von fünf Minuten dekodiert.");
                }

                Task.WaitAll([stdoutTask, stderrTask], 10_000);
                if (process.ExitCode != 0 || !IsUsableWave(temporaryDestination))
                {
                    // Only the last 1200 characters of stderr go into the message. Stderr that has
                    // not finished within the 10 seconds above is replaced by a fixed text.
                    var errorText = stderrTask.IsCompletedSuccessfully ? stderrTask.Result.Trim() : "keine FFmpeg-Detailmeldung";
                    throw new InvalidDataException($"FFmpeg konnte den Audiostrom nicht dekodieren (Exitcode {process.ExitCode}). {Tail(errorText, 1200)}");
                }

                // The cache entry appears under its final name only after a full, verified
                // conversion, so readers never see a half-written file.
                File.Move(temporaryDestination, destination, overwrite: true);
                TryWriteLog(sourcePath, "FFMPEG-CACHE ERSTELLT | " + destination);
                return destination;
            }
            finally
            {
                TryDelete(temporaryDestination);
            }
        }
    }

    private static bool IsUsableWave(string filePath)
    {
        try
        {
            // 44 bytes is the size of a canonical WAV header, so a file of that size or smaller
            // cannot hold samples.
            if (!File.Exists(filePath) || new FileInfo(filePath).Length <= 44)
            {
                return false;
            }

            using var reader = new AudioFileReader(filePath);
            var buffer = new float[2048];
            // A file that exists but cannot be parsed or read throws, and the catch turns that
            // into false.
            return reader.Read(buffer, 0, buffer.Length) > 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryResolveFfmpeg(out string path)
    {
        // The candidates are tried in order, and the first existing one wins. The last path climbs
        // five directory levels up from the application base directory.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "FFmpeg", "ffmpeg.exe"),
            Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "ZalreDor.FFmpeg", "ffmpeg.exe"))
        };

        path = candidates.FirstOrDefault(File.Exists) ?? string.Empty;
        return path.Length > 0;
    }

    private static Exception CreateReadableDecoderException(string filePath, Exception nativeException, Exception fallbackException)
    {
        var extension = Path.GetExtension(filePath);
        var reason = IsUnsupportedByteStream(nativeException)
            ? "Der Datenstromtyp " + extension + " wird vom Windows-Audiodecoder nicht unterstützt"
            : "Die Audiodatei konnte nicht zuverlässig dekodiert werden";
        return new NotSupportedException(
            $"{reason}: {filePath}. Auch der FFmpeg-Ersatzdecoder ist fehlgeschlagen: {fallbackException.Message}",
            new AggregateException(nativeException, fallbackException));
    }

    private static void StartCacheCleanupOnce()
    {
        // Only the first caller sees the old value 0 and starts the task. Later callers return at
        // once.
        if (Interlocked.Exchange(ref _cleanupStarted, 1) != 0)
        {
            return;
        }

        _ = Task.Run(() =>
        {
            try
            {
                if (!Directory.Exists(DecoderCacheDirectory))
                {
                    return;
                }

                var now = DateTime.UtcNow;
                foreach (var file in Directory.EnumerateFiles(DecoderCacheDirectory))
                {
                    try
                    {
                        var info = new FileInfo(file);
                        // Names containing ".tmp." are leftover conversions and expire after one
                        // day. Finished cache files expire 45 days after their last write.
                        var maximumAge = file.Contains(".tmp.", StringComparison.OrdinalIgnoreCase)
                            ? TimeSpan.FromDays(1)
                            : TimeSpan.FromDays(45);
                        if (now - info.LastWriteTimeUtc > maximumAge)
                        {
                            info.Delete();
                        }
                    }
                    catch
                    {
                        // Eine in Benutzung befindliche Datei bleibt bewusst stehen.
                    }
                }
            }
            catch
            {
                // Cache-Bereinigung darf die DJ-Anwendung niemals stören.
            }
        });
    }

    private static void TryWriteLog(string sourcePath, string action, Exception? exception = null)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DecoderLogPath)!);
            // Only the exception type name and message are written, not the stack trace or inner
            // exceptions.
            var exceptionText = exception is null ? string.Empty : " | " + exception.GetType().Name + ": " + exception.Message;
            File.AppendAllText(
                DecoderLogPath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {action} | Datei={sourcePath}{exceptionText}{Environment.NewLine}");
        }
        catch
        {
            // Logging darf keinen Audioabbruch verursachen.
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Eine in Benutzung befindliche Datei bleibt stehen.
        }
    }

    private static string Tail(string value, int maximumLength)
    {
        // Keeps the end of the text, where FFmpeg usually prints the error. A 1500-character value
        // becomes its last 1200 characters.
        return value.Length <= maximumLength
            ? value
            : value[^maximumLength..];
    }
}
