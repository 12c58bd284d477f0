/*
 * Records about 0.8 s of a running audio engine, with deck A playing a generated sine, through a
 * session recorder. It then checks the session folder layout, the master WAV's format and content,
 * the session info JSON and the journal's start and stop records. BaseDirectory is set before
 * StartAsync, and the paths are read only after StopAsync.
 */
using System.Text.Json;
using NAudio.Wave;
using ZalreDor.Core.Models;
using ZalreDor.Recording;
using ZalreDor.Tests.Audio;

namespace ZalreDor.Tests.Recording;

public sealed class SessionRecorderTests
{
    [Fact]
    public async Task StartAndStopWriteMasterWavAndSessionInfoIntoSessionFolder()
    {
        await using var kit = new AudioTestKit();
        var engine = await kit.StartAsync();
        await engine.LoadDeckAsync(DeckId.A, AudioTestKit.Track(kit.WriteSine("a.wav", 5, 440)));
        engine.Play(DeckId.A);
        var recorder = new SessionRecorder(engine) { BaseDirectory = Path.Combine(kit.Folder, "Recordings") };

        await recorder.StartAsync(new SessionEventInfo("Sommerfest", DateTimeOffset.Now, Venue: "Stadthalle"));
        // The 800 ms wait gives the recorder audio to write, and the 0.2–5 s range on the WAV
        // length absorbs timing jitter.
        await Task.Delay(800);
        await recorder.StopAsync();

        var folder = recorder.SessionDirectory!;
        Assert.Equal(Path.Combine(kit.Folder, "Recordings"), Path.GetDirectoryName(folder));
        // The master file is named after the event name with a "_Master.wav" suffix.
        Assert.Equal(Path.Combine(folder, "Sommerfest_Master.wav"), recorder.RecordingPath);
        using (var wav = new WaveFileReader(recorder.RecordingPath!))
        {
            Assert.Equal(16, wav.WaveFormat.BitsPerSample);
            Assert.Equal(engine.SampleRate, wav.WaveFormat.SampleRate);
            Assert.InRange(wav.TotalTime.TotalSeconds, 0.2, 5);
            // The buffer holds half a second of interleaved samples: sample rate × channels / 2.
            var samples = new float[wav.WaveFormat.SampleRate * wav.WaveFormat.Channels / 2];
            var read = wav.ToSampleProvider().Read(samples, 0, samples.Length);
            // A peak above 0.05 shows that the deck's audio, not silence, reached the recording.
            Assert.True(samples.Take(read).Max(Math.Abs) > 0.05f, "the playing deck is heard in the master recording");
        }
        using var info = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(folder, "session.info.json")));
        Assert.Equal("completed", info.RootElement.GetProperty("State").GetString());
        Assert.Equal("Sommerfest", info.RootElement.GetProperty("Event").GetProperty("EventName").GetString());
        Assert.Equal(recorder.SessionId, info.RootElement.GetProperty("SessionId").GetGuid());
        // StoppedAt is filled in once StopAsync has run, together with the state "completed".
        Assert.NotEqual(JsonValueKind.Null, info.RootElement.GetProperty("StoppedAt").ValueKind);
        var journal = await HashJournal.ReadSnapshotAsync(Path.Combine(folder, "session.journal"), default);
        // The journal opens with SESSION_START and ends with SESSION_STOP.
        Assert.Equal("SESSION_START", journal[0].Type);
        Assert.Equal("SESSION_STOP", journal[^1].Type);
    }
}
