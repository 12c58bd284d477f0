/*
 * Appends one timestamped line per output-recovery event to a log under the common application
 * data folder. Each line adds the attempt number when it is positive, and the HRESULT, exception
 * type and message when an exception is given. Writes from this process are serialized by a lock,
 * and every error is swallowed.
 */
using System;
using System.IO;

namespace ZalreDor.Audio.Engine;

internal static class AudioOutputRecoveryLog
{
    private static readonly object Sync = new();
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DJ-Play 4.0", "Logs", "AudioOutputRecovery.log");

    public static void Report(string state, string outputName, Exception? exception, int attempt = 0)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            // Attempt 0, the default, leaves the count out, as the first interruption report does.
            string attemptText = attempt > 0 ? $" | Versuch={attempt}" : string.Empty;
            string exceptionText = exception is null
                ? string.Empty
                : $" | HRESULT=0x{exception.HResult:X8} | {exception.GetType().Name}: {exception.Message}";
            string entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {state} | Ausgang={outputName}{attemptText}{exceptionText}{Environment.NewLine}";
            lock (Sync)
                File.AppendAllText(LogPath, entry);
        }
        catch
        {
            // Die Diagnose darf nie die Audio-Wiederherstellung beeinträchtigen.
        }
    }
}
