/*
 * Tests AudioEngine output paths beyond plain deck playback. These are the headphones device
 * taking the preview and deck cue, master recording to WAV, clipping of overs, and key-locked
 * tempo measured by zero crossings. They also cover the lock on outputs during recording and the
 * refusal of calls before StartAsync. RecordDeckAsync is the shared helper: it loads deck A, waits
 * for signal, records while the deck advances and returns the left channel. Tests therefore set
 * the crossfader, gain and key lock before calling it.
 */
using NAudio.Wave;
using ZalreDor.Audio.Engine;
using ZalreDor.Core.Models;
using ZalreDor.Devices;

namespace ZalreDor.Tests.Audio;

public sealed class EngineOutputTests
{
    [Fact]
    public async Task Headphones_output_plays_the_preview_and_takes_the_deck_cue()
    {
        await using var kit = new AudioTestKit();
        var engine = await kit.StartAsync();
        // The test machine must offer exactly one output device, and it becomes the headphones
        // output below.
        var device = Assert.Single(new AudioDeviceService().GetOutputDevices());
        var path = kit.WriteSine("a.wav", 3, 440);
        await engine.LoadPreviewAsync(AudioTestKit.Track(path));
        await engine.LoadDeckAsync(DeckId.A, AudioTestKit.Track(path));
        engine.PlayPreview();
        await Task.Delay(300);
        // Without a headphones device nothing pulls the preview.
        Assert.Equal(TimeSpan.Zero, engine.PreviewPosition);

        // The second argument becomes HeadphonesDeviceId, as asserted below, and after this the
        // preview starts advancing.
        await engine.ConfigureOutputsAsync(null, device.Id);
        engine.SetHeadphonesCue(DeckId.A, true);

        Assert.Equal(device.Id, engine.HeadphonesDeviceId);
        Assert.True(await AudioTestKit.WaitUntilAsync(() => engine.PreviewPosition > TimeSpan.FromSeconds(0.2)));
        Assert.True(engine.IsPreviewPlaying);
        Assert.True(engine.GetHeadphonesCue(DeckId.A));
    }

    [Fact]
    public async Task Master_recording_writes_the_mix_as_wav()
    {
        await using var kit = new AudioTestKit();
        var engine = await kit.StartAsync();
        engine.SetCrossfader(-1);
        var samples = await RecordDeckAsync(kit, kit.WriteSine("a.wav", 3, 440, 0.5));

        // At 48,000 frames per second the recording must last between 0.4 s and 2 s.
        Assert.InRange(samples.Length / 48_000d, 0.4, 2);
        // Hard left passes the 0.5 sine unscaled, and 16-bit quantisation stays well inside ±0.02.
        Assert.InRange(samples.Max(Math.Abs), 0.48, 0.52);
        var crossings = samples.Zip(samples.Skip(1)).Count(pair => pair.First < 0 && pair.Second >= 0);
        // A 440 Hz sine crosses zero upward 440 times a second, and ±20 covers the edges of the
        // recording.
        Assert.InRange(crossings / (samples.Length / 48_000d), 420, 460);
    }

    [Fact]
    public async Task Master_recording_clips_overs_instead_of_wrapping_them()
    {
        await using var kit = new AudioTestKit();
        var engine = await kit.StartAsync();
        engine.SetCrossfader(-1);
        // Gain 2 on a 0.8 sine drives the mix to 1.6, well above full scale.
        engine.SetDeckGain(DeckId.A, 2);
        var samples = await RecordDeckAsync(kit, kit.WriteSine("a.wav", 3, 440, 0.8));

        // The largest 16-bit value reads back as 32767 / 32768 ≈ 0.99997.
        Assert.True(samples.Max() > 0.99);
        // A 440 Hz sine at 1.6 moves at most 0.1 per sample; a wrapped over jumps by about 2.
        Assert.True(samples.Zip(samples.Skip(1)).Max(pair => Math.Abs(pair.Second - pair.First)) < 0.2);
    }

    [Fact]
    public async Task Key_locked_deck_plays_at_the_set_tempo_with_the_pitch_kept()
    {
        await using var kit = new AudioTestKit();
        var engine = await kit.StartAsync();
        engine.SetCrossfader(-1);
        engine.SetKeyLock(DeckId.A, true);
        // Key lock and tempo are set before loading, so the whole recording is at +16 %.
        engine.SetTempoPercent(DeckId.A, 16);
        // 500, 700, 900 and 1100 Hz, one second each.
        var steps = TestAudio.WriteWav(Path.Combine(kit.Folder, "steps.wav"), 4, t => TestAudio.Sine(t, 500 + 200 * (int)t, 0.5), 48_000);
        // 2.5 s of deck position spans at least two tone changes.
        var samples = await RecordDeckAsync(kit, steps, 2.5);

        // The frequency heard in each 50 ms window, from its zero crossings, and the tone step it is.
        var heard = samples.Chunk(2400).SkipLast(1)
            .Select(window => window.Zip(window.Skip(1)).Count(pair => pair.First < 0 != pair.Second < 0) * 10.0)
            .ToList();
        // Maps 500, 700, 900 and 1100 Hz to steps 0 to 3. For example, 890 Hz gives (890 - 500) /
        // 200 = 1.95, which rounds to 2.
        var step = heard.Select(frequency => (int)Math.Round((frequency - 500) / 200)).ToList();
        // These are the window indices whose step differs from the window before, so they mark the
        // boundaries.
        var changes = Enumerable.Range(1, step.Count - 1).Where(index => step[index] != step[index - 1]).ToList();

        // At +16 % each one-second step lasts 1 / 1.16 = 0.862 s.
        Assert.True(changes.Count >= 2);
        // Window distance × 0.05 s gives the step length, and 0.862 s falls inside 0.8 to 0.93.
        Assert.InRange((changes[1] - changes[0]) * 0.05, 0.8, 0.93);
        // Windows at or just after a change hold two tones and are skipped. Every other window
        // must lie within 30 Hz of its step, which a 16 % pitch shift would break, since 16 % of
        // 700 Hz is 112 Hz.
        Assert.All(Enumerable.Range(1, heard.Count - 2).Where(index => !changes.Contains(index) && !changes.Contains(index + 1)),
            index => Assert.InRange(heard[index], 470 + 200 * step[index], 530 + 200 * step[index]));
    }

    [Fact]
    public async Task Outputs_cannot_change_during_a_master_recording()
    {
        await using var kit = new AudioTestKit();
        var engine = await kit.StartAsync();
        engine.StartMasterRecording(Path.Combine(kit.Folder, "mix.wav"));

        // The output change is refused, and the recording must keep running afterwards.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await engine.ConfigureOutputsAsync(null, null));

        Assert.True(engine.IsMasterRecording);
        engine.StopMasterRecording();
    }

    [Fact]
    public async Task Calls_before_start_are_refused()
    {
        // This engine is never started, so every call below must throw InvalidOperationException.
        await using var engine = new AudioEngine();
        var track = AudioTestKit.Track("a.wav");

        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.LoadDeckAsync(DeckId.A, track));
        Assert.Equal("Die Audio-Engine ist noch nicht gestartet.", exception.Message);
        Assert.Throws<InvalidOperationException>(() => engine.Play(DeckId.B));
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.LoadPreviewAsync(track));
        Assert.Throws<InvalidOperationException>(() => engine.StartMasterRecording("mix.wav"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.PlayRemixClipAsync("a.wav", TimeSpan.Zero, TimeSpan.FromSeconds(1)));
        Assert.Throws<InvalidOperationException>(() => engine.StartDrumBridge("a.wav", TimeSpan.Zero, TimeSpan.FromSeconds(1), 1, 1));
    }

    /// <summary>
    /// Plays the file on deck A, records the master while the deck advances by the given seconds
    /// (half a second by default) and returns the left channel of the recording.
    /// </summary>
    private static async Task<float[]> RecordDeckAsync(AudioTestKit kit, string path, double seconds = 0.5)
    {
        var engine = kit.Engine;
        await engine.LoadDeckAsync(DeckId.A, AudioTestKit.Track(path));
        engine.Play(DeckId.A);
        // Recording starts only once the deck meter shows signal.
        Assert.True(await AudioTestKit.WaitUntilAsync(() => engine.GetDeckSignalPeak(DeckId.A) > 0));
        var recording = Path.Combine(kit.Folder, "mix.wav");
        engine.StartMasterRecording(recording);
        // Deck position, not wall time, limits the recording, so a lagging output still captures
        // the requested span of the file.
        var start = engine.GetPosition(DeckId.A);
        Assert.True(await AudioTestKit.WaitUntilAsync(() => engine.GetPosition(DeckId.A) > start + TimeSpan.FromSeconds(seconds)));
        engine.StopMasterRecording();

        using var reader = new WaveFileReader(recording);
        // The recording is 48 kHz, 16-bit stereo even though the source file is mono.
        Assert.Equal(new WaveFormat(48_000, 16, 2), reader.WaveFormat);
        var left = new List<float>();
        // ReadNextSampleFrame returns null at the end of the file, and frame[0] is the left
        // channel.
        while (reader.ReadNextSampleFrame() is { } frame)
            left.Add(frame[0]);
        return [.. left];
    }
}
