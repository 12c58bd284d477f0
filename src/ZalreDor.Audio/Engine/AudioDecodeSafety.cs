/*
 * Sorts exceptions from audio decoding into recoverable and non-recoverable ones, and appends one
 * timestamped line per caught decoder failure to a shared log under the common application data
 * folder. The two methods are independent of each other.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ZalreDor.Audio.Engine;

internal static class AudioDecodeSafety
{
    private static readonly object LogSync = new();
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DJ-Play 4.0",
        "Logs",
        "AudioDecoder.log");

    /// <summary>
    /// True when the reader factory's own check accepts the exception or when it is one of the six
    /// listed types, including subclasses such as FileNotFoundException under IOException.
    /// </summary>
    public static bool IsRecoverable(Exception exception)
    {
        return AudioReaderFactory.IsRecoverableDecoderError(exception)
            || exception is COMException
                or InvalidCastException
                or InvalidOperationException
                or InvalidDataException
                or IOException
                or NotSupportedException;
    }

    public static void Report(string context, string filePath, Exception exception)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            // A zero HResult is left out of the entry.
            string hResult = exception.HResult == 0
                ? string.Empty
                : $" | HRESULT=0x{exception.HResult:X8}";
            string entry =
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ECHTZEIT-DEKODER ABGEFANGEN | {context} | " +
                $"Datei={filePath ?? "unbekannt"}{hResult} | {exception.GetType().Name}: {exception.Message}{Environment.NewLine}";
            // The lock keeps concurrent reports from this process from interleaving their lines.
            lock (LogSync) File.AppendAllText(LogPath, entry);
        }
        catch
        {
            // Die Diagnose darf den Audio-Thread niemals selbst zum Fehlerauslöser machen.
        }
    }
}
