using System.Diagnostics;

namespace ZalreDor.Tests.Analysis;

/// <summary>
/// Makes test MP3s and images with Debian's ffmpeg and finds the ffmpeg.exe stand-in.
/// </summary>
internal static class Ffmpeg
{
    public static string StandInPath => TestAudio.RepositoryPath("stubs", "ffmpeg", "ffmpeg.exe");

    /// <summary>Runs ffmpeg with the arguments and returns the last one (the output file).</summary>
    public static string Run(params string[] arguments)
    {
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var argument in new[] { "-v", "error", "-y" }.Concat(arguments)) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, errors);
        return arguments[^1];
    }

    public static string Image(string path, string color = "red") =>
        Run("-f", "lavfi", "-i", $"color=c={color}:s=16x16", "-frames:v", "1", path);

    /// <summary>A two-second 440 Hz MP3 with the given extra ffmpeg arguments before the output.</summary>
    public static string Mp3(string path, params string[] tagArguments) =>
        Run(new[] { "-f", "lavfi", "-i", "sine=frequency=440:duration=2" }.Concat(tagArguments).Concat(new[] { "-c:a", "libmp3lame", path }).ToArray());
}
