using NAudio.Wave;
using ZalreDor.Core.Models;
using ZalreDor.Stems;

namespace ZalreDor.Tests.Stems;

/// <summary>
/// Options for Debian's python3 with the demucs stand-in (stubs/python) on PYTHONPATH, the default
/// device with the CPU fallback as the App sets them, no auto-install, every folder in a fresh
/// temporary directory.
/// </summary>
internal static class StemTestSetup
{
    public static DemucsOptions CreateOptions(string root, string python = "/usr/bin/python3")
    {
        Environment.SetEnvironmentVariable("PYTHONPATH", TestAudio.RepositoryPath("stubs", "python"));
        return new DemucsOptions
        {
            PythonExecutable = python,
            FallBackToCpu = true,
            AutoInstallCudaRuntime = false,
            AutoInstallCpuRuntime = false,
            RuntimeRootDirectory = Path.Combine(root, "Runtime"),
            ModelCacheDirectory = Path.Combine(root, "Models"),
            CacheDirectory = Path.Combine(root, "Stems"),
        };
    }

    /// <summary>
    /// Three seconds of stereo: an 80 Hz bass throughout and a centred 440 Hz "voice" from 0.5 s
    /// to 2.5 s.
    /// </summary>
    public static TrackMetadata CreateTrack(string root)
    {
        string path = Path.Combine(root, "mix.wav");
        const int rate = 44100;
        using (var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, 2)))
        {
            for (int i = 0; i < rate * 3; i++)
            {
                double t = (double)i / rate;
                float sample = (float)(0.3 * Math.Sin(2 * Math.PI * 80 * t) +
                                       (t is > 0.5 and < 2.5 ? 0.3 * Math.Sin(2 * Math.PI * 440 * t) : 0));
                writer.WriteSample(sample);
                writer.WriteSample(sample);
            }
        }
        return new TrackMetadata(Guid.NewGuid(), path, "Test", "ZalreDor");
    }
}
