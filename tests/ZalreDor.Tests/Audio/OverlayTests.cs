/*
 * Exercises AudioEngine's overlay players. A remix clip's task completes when its segment ends and
 * ends with cancellation when stopped or cancelled. The drum bridge is tested with hit search and
 * section checks on a generated kick pattern before it plays. The second test checks that a
 * cancelled clip's pending stop leaves the next clip playing.
 */
using ZalreDor.Core.Models;

namespace ZalreDor.Tests.Audio;

public sealed class OverlayTests
{
    [Fact]
    public async Task Remix_clip_plays_to_its_end_or_stops_on_request()
    {
        await using var kit = new AudioTestKit();
        var engine = await kit.StartAsync();
        var clip = kit.WriteSine("clip.wav", 1, 440);

        // Plays 0.3 s starting 0.2 s into the clip, and IsRemixClipPlaying is already true on
        // return.
        var played = engine.PlayRemixClipAsync(clip, TimeSpan.FromSeconds(0.2), TimeSpan.FromSeconds(0.3));
        Assert.True(engine.IsRemixClipPlaying);
        // The 0.3 s segment should end well inside the 5 s limit, and WaitAsync throws
        // TimeoutException otherwise.
        await played.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(engine.IsRemixClipPlaying);

        var stopped = engine.PlayRemixClipAsync(clip, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        engine.StopRemixClip();
        // StopRemixClip ends the pending task with cancellation.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => stopped);
        Assert.False(engine.IsRemixClipPlaying);
    }

    [Fact]
    public async Task Cancelling_a_clip_does_not_stop_the_clip_started_right_after_it()
    {
        await using var kit = new AudioTestKit();
        var engine = await kit.StartAsync();
        var clip = kit.WriteSine("clip.wav", 1, 440);

        // The cancelled clip's queued stop mostly runs after the next clip has started; three
        // tries make that near certain.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            using var cancel = new CancellationTokenSource();
            var cancelled = engine.PlayRemixClipAsync(clip, TimeSpan.Zero, TimeSpan.FromSeconds(1), cancellationToken: cancel.Token);
            cancel.Cancel();
            // This clip is started without a token and never awaited, and it must still be playing
            // 50 ms later.
            _ = engine.PlayRemixClipAsync(clip, TimeSpan.Zero, TimeSpan.FromSeconds(1));

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
            await Task.Delay(50);
            Assert.True(engine.IsRemixClipPlaying);
        }
    }

    [Fact]
    public async Task Drum_bridge_finds_the_first_hit_and_plays_the_drum_section()
    {
        await using var kit = new AudioTestKit();
        var engine = await kit.StartAsync();
        // Silence, then a decaying 60 Hz kick with noise every 0.25 s from 1.5 s on.
        var noise = new Random(7);
        // Each hit decays with a 60 ms time constant, falling to e^(-0.25/0.06) ≈ 1/64 of its peak
        // before the next hit.
        var drums = TestAudio.WriteWav(Path.Combine(kit.Folder, "drums.wav"), 3.5, t =>
        {
            if (t < 1.5)
                return 0f;
            var sinceHit = (t - 1.5) % 0.25;
            return (float)(0.8 * Math.Exp(-sinceHit / 0.06) * (0.7 * Math.Sin(2 * Math.PI * 60 * sinceHit) + 0.3 * (noise.NextDouble() * 2 - 1)));
        }, 48_000);

        // The search covers 0 to 3 s, and the first kick comes at 1.5 s after pure silence.
        var hit = await engine.FindDrumHitAsync(drums, TimeSpan.Zero, TimeSpan.FromSeconds(3), requireEnergyRise: true);
        Assert.True(await engine.HasUsableDrumSectionAsync(drums, TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(2)));
        // The section from the first kick counts as usable, while the silent stretch from zero
        // does not.
        Assert.False(await engine.HasUsableDrumSectionAsync(drums, TimeSpan.Zero, TimeSpan.FromSeconds(1.4)));
        Assert.NotNull(hit);
        Assert.InRange(hit.Value.TotalSeconds, 1.49, 1.52);

        engine.StartDrumBridge(drums, hit.Value, TimeSpan.FromSeconds(2), speedRatio: 1.1, gain: 1);
        Assert.True(engine.IsDrumBridgePlaying);
        // The source position must pass 1.8 s, about 0.3 s beyond the hit.
        Assert.True(await AudioTestKit.WaitUntilAsync(() => engine.DrumBridgeSourcePosition > TimeSpan.FromSeconds(1.8)));
        engine.StopDrumBridge();
        Assert.False(engine.IsDrumBridgePlaying);
    }
}
