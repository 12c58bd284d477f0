/*
 * Walks a DeckEngine through its states. Play and Seek are ignored while it is Empty, loading
 * makes it Ready, a negative seek clamps to zero, and Cue pauses it and returns it to zero.
 */
using ZalreDor.Core.Models;
using ZalreDor.Decks;

namespace ZalreDor.Tests.Decks;

public sealed class DeckEngineTests
{
    [Fact]
    public async Task Deck_follows_load_play_cue_and_seek_and_ignores_them_while_empty()
    {
        var deck = new DeckEngine(DeckId.B);
        deck.Play();
        deck.Seek(TimeSpan.FromSeconds(5));
        Assert.Equal(DeckState.Empty, deck.State);
        Assert.Equal(TimeSpan.Zero, deck.Position);

        await deck.LoadAsync(new TrackMetadata(Guid.NewGuid(), "track.mp3", "Titel", "Artist"));
        Assert.Equal(DeckId.B, deck.Id);
        Assert.Equal(DeckState.Ready, deck.State);

        deck.Play();
        // The seek to -3 s must clamp to zero, not go negative.
        deck.Seek(TimeSpan.FromSeconds(-3));
        Assert.Equal(DeckState.Playing, deck.State);
        Assert.Equal(TimeSpan.Zero, deck.Position);

        deck.Seek(TimeSpan.FromSeconds(42));
        deck.Cue();
        Assert.Equal(DeckState.Paused, deck.State);
        Assert.Equal(TimeSpan.Zero, deck.Position);
    }
}
