/*
 * Holds one deck's transport state in memory. LoadAsync stores the track, zeroes Position and
 * marks the deck Ready, and then Play, Pause, Cue and Seek update State and Position. Until a
 * track is loaded, those four return without effect.
 */
using ZalreDor.Core.Contracts;
using ZalreDor.Core.Models;

namespace ZalreDor.Decks;

/// <summary>
/// High-level deck engine.
/// </summary>
public sealed class DeckEngine : IDeckEngine
{
    public DeckEngine(DeckId id)
    {
        Id = id;
    }

    public DeckId Id { get; }

    public DeckState State { get; private set; } = DeckState.Empty;
    public TrackMetadata? Track { get; private set; }
    public TimeSpan Position { get; private set; } = TimeSpan.Zero;

    public double TempoPercent { get; set; } = 0.0;
    public double Gain { get; set; } = 1.0;

    public Task LoadAsync(TrackMetadata track, CancellationToken cancellationToken = default)
    {
        Track = track;
        Position = TimeSpan.Zero;
        State = DeckState.Ready;
        return Task.CompletedTask;
    }

    public void Play()
    {
        if (Track is null) return;
        State = DeckState.Playing;
    }

    public void Pause()
    {
        if (Track is null) return;
        State = DeckState.Paused;
    }

    public void Cue()
    {
        if (Track is null) return;
        // Cue rewinds to zero and pauses, whatever the deck was doing before.
        Position = TimeSpan.Zero;
        State = DeckState.Paused;
    }

    public void Seek(TimeSpan position)
    {
        if (Track is null) return;
        // Negative targets clamp to zero, so -2 s becomes 0; nothing here limits positions past
        // the track's end.
        Position = position < TimeSpan.Zero ? TimeSpan.Zero : position;
    }
}
