using NAudio.Wave;
using ZalreDor.Audio.Engine;
using ZalreDor.Core.Models;

namespace ZalreDor.Tests.Audio;

/// <summary>
/// Writes the short WAV files the audio tests play and starts an engine on the stand-in output.
/// </summary>
internal sealed class AudioTestKit : IAsyncDisposable
{
    public AudioTestKit()
    {
        Directory.CreateDirectory(Folder);
    }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "zalredor-audio-" + Guid.NewGuid().ToString("N"));
    public AudioEngine Engine { get; } = new();

    /// <summary>
    /// Writes a 48 kHz stereo float WAV whose samples are signal(time in seconds).
    /// </summary>
    public string WriteWav(string name, double seconds, Func<double, double> signal)
    {
        var path = Path.Combine(Folder, name);
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2));
        var frames = (int)(seconds * 48_000);
        var block = new float[frames * 2];
        for (var frame = 0; frame < frames; frame++)
            block[2 * frame] = block[2 * frame + 1] = (float)signal(frame / 48_000d);
        writer.WriteSamples(block, 0, block.Length);
        return path;
    }

    public string WriteSine(string name, double seconds, double frequency, double amplitude = 0.5)
        => WriteWav(name, seconds, t => amplitude * Math.Sin(2 * Math.PI * frequency * t));

    public static TrackMetadata Track(string path) => new(Guid.NewGuid(), path, Path.GetFileNameWithoutExtension(path), "Test");

    public async Task<AudioEngine> StartAsync()
    {
        await Engine.StartAsync();
        return Engine;
    }

    public async ValueTask DisposeAsync()
    {
        await Engine.DisposeAsync();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
