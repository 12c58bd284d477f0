using ZalreDor.Audio.Engine;
using ZalreDor.Core.Models;

namespace ZalreDor.Tests.Audio;

/// <summary>
/// An engine on the stand-in output plus a temporary folder for the WAV files a test writes.
/// </summary>
internal sealed class AudioTestKit : IAsyncDisposable
{
    public string Folder { get; } = TestAudio.NewFolder();
    public AudioEngine Engine { get; } = new();

    /// <summary>Writes a 48 kHz mono sine WAV into the folder and returns its path.</summary>
    public string WriteSine(string name, double seconds, double frequency, double amplitude = 0.5)
        => TestAudio.WriteWav(Path.Combine(Folder, name), seconds, t => TestAudio.Sine(t, frequency, amplitude), 48_000);

    public static TrackMetadata Track(string path) => new(Guid.NewGuid(), path, Path.GetFileNameWithoutExtension(path), "Test");

    public async Task<AudioEngine> StartAsync()
    {
        await Engine.StartAsync();
        return Engine;
    }

    /// <summary>
    /// Polls until the condition holds; false after the timeout. The output runs in real time, so
    /// on a busy machine it may lag the test's own clock.
    /// </summary>
    public static async Task<bool> WaitUntilAsync(Func<bool> condition, int timeoutMilliseconds = 5000)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited >= timeoutMilliseconds)
                return false;
            await Task.Delay(20);
        }

        return true;
    }

    public async ValueTask DisposeAsync()
    {
        await Engine.DisposeAsync();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
