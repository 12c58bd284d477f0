using NAudio.Wave;

namespace ZalreDor.Tests.Library;

/// <summary>
/// Writes the audio files the tests work on into a temporary folder.
/// </summary>
internal static class TestAudio
{
    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zalredor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Writes a mono 44.1 kHz WAV; sample(t) gives the value at t seconds.
    /// </summary>
    public static string WriteWav(string path, double seconds, Func<double, float> sample)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(44100, 1));
        var count = (int)(seconds * 44100);
        for (var index = 0; index < count; index++)
        {
            writer.WriteSample(sample(index / 44100.0));
        }

        return path;
    }

    public static string WriteTone(string path, double seconds = 1, double amplitude = 0.5) =>
        WriteWav(path, seconds, t => (float)(amplitude * Math.Sin(2 * Math.PI * 440 * t)));
}
