/*
 * Contract for an audio engine that starts, stops and disposes asynchronously and reports its
 * format.
 */
namespace ZalreDor.Core.Contracts;

public interface IAudioEngine : IAsyncDisposable
{
    bool IsRunning { get; }
    int SampleRate { get; }
    int Channels { get; }

    ValueTask StartAsync(CancellationToken cancellationToken = default);
    ValueTask StopAsync(CancellationToken cancellationToken = default);
}
