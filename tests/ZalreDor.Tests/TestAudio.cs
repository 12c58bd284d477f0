using NAudio.Wave;

namespace ZalreDor.Tests;

/// <summary>
/// Writes the WAV files the tests run on, and gives each test its own temporary folder.
/// </summary>
internal static class TestAudio
{
    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zalredor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Writes a mono float WAV whose sample at each time (in seconds) comes from the function.</summary>
    public static string WriteWav(string path, double seconds, Func<double, float> sampleAt, int sampleRate = 22050)
    {
        var count = (int)(seconds * sampleRate);
        var samples = new float[count];
        for (var index = 0; index < count; index++)
        {
            samples[index] = sampleAt((double)index / sampleRate);
        }

        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1));
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    public static float Sine(double seconds, double frequency, double amplitude)
        => (float)(amplitude * Math.Sin(2 * Math.PI * frequency * seconds));
}
