using NAudio.Wave;

namespace ZalreDor.Tests;

/// <summary>
/// Writes the WAV files the tests run on, gives each test its own temporary folder and finds the
/// repository's stand-ins.
/// </summary>
internal static class TestAudio
{
    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zalredor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A file or folder of the repository, found by walking up from the test binaries.</summary>
    public static string RepositoryPath(params string[] parts)
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            var candidate = Path.Combine([folder.FullName, .. parts]);
            if (File.Exists(candidate) || Directory.Exists(candidate)) return candidate;
        }

        throw new FileNotFoundException(Path.Combine(parts));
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
