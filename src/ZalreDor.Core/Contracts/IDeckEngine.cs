/*
 * Contract for one of two playback decks: a track loads asynchronously, then synchronous transport
 * calls and settable tempo and gain control it.
 */
using ZalreDor.Core.Models;

namespace ZalreDor.Core.Contracts;

public interface IDeckEngine
{
    DeckId Id { get; }
    DeckState State { get; }
    TrackMetadata? Track { get; }
    TimeSpan Position { get; }
    double TempoPercent { get; set; }
    double Gain { get; set; }

    Task LoadAsync(TrackMetadata track, CancellationToken cancellationToken = default);
    void Play();
    void Pause();
    void Cue();
    void Seek(TimeSpan position);
}
