using ZalreDor.Core.Models;

namespace ZalreDor.Tests.Audio;

public sealed class DeckPlaybackTests
{
    [Fact]
    public async Task Playing_deck_advances_its_position_on_the_output()
    {
        await using var kit = new AudioTestKit();
        var engine = await kit.StartAsync();
        await engine.LoadDeckAsync(DeckId.A, AudioTestKit.Track(kit.WriteSine("a.wav", 3, 440)));

        engine.Play(DeckId.A);
        await Task.Delay(600);

        Assert.True(engine.IsPlaying(DeckId.A));
        Assert.Equal(3, engine.GetDuration(DeckId.A).TotalSeconds, 2);
        Assert.InRange(engine.GetPosition(DeckId.A).TotalSeconds, 0.3, 1.2);
    }
}
