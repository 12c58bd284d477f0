/*
 * Records the running audio engine's master mix to a WAV file inside a newly created, timestamped
 * session folder. Each session folder also holds a JSON info file and a journal that is appended
 * to through HashJournal. StartAsync builds the folder and paths, writes the first info file and a
 * start entry, and only then asks the engine to record, publishes the session state and starts a
 * background heartbeat. StopAsync cancels and awaits that heartbeat before stopping the engine,
 * then appends a stop entry and rewrites the info file with the final state.
 * RepairIncompleteRecordingsAsync works apart from any live session and patches WAV size fields to
 * match the bytes on disk.
 */
using ZalreDor.Audio.Engine;
using ZalreDor.Core.Contracts;
using ZalreDor.Core.Models;
using System.Text;
using System.Text.Json;

namespace ZalreDor.Recording;

/// <summary>
/// Records the audio engine's stereo master output into a per-session folder,
/// together with a session info file and a hash journal.
/// </summary>
public sealed class SessionRecorder : ISessionRecorder
{
    private readonly AudioEngine _audio;
    /// <summary>
    /// StartHeartbeat sets the heartbeat's cancellation source and task together, and
    /// StopHeartbeatAsync clears them together.
    /// </summary>
    private CancellationTokenSource? _heartbeatCts;
    private Task? _heartbeatTask;
    /// <summary>
    /// Journal of the current session, set only after a start succeeds and cleared by ResetState;
    /// the heartbeat loop skips its append while it is null.
    /// </summary>
    private string? _journalPath;
    /// <summary>
    /// Start time kept for StopAsync's final info file; its default value makes StopAsync fall back
    /// to the stop time.
    /// </summary>
    private DateTimeOffset _recordingStartedAt;

    /// <summary>
    /// Read at each StartAsync and RepairIncompleteRecordingsAsync call, so a change applies to
    /// later calls only.
    /// </summary>
    public string BaseDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
        "DJ-Play 4.0", "Sessions", "Recordings");
    public bool IsRecording { get; private set; }
    public Guid SessionId { get; private set; }
    public string? SessionDirectory { get; private set; }
    public string? RecordingPath { get; private set; }
    public SessionEventInfo? EventInfo { get; private set; }

    public SessionRecorder(AudioEngine audio)
    {
        _audio = audio ?? throw new ArgumentNullException(nameof(audio));
    }

    /// <summary>
    /// Takes the default event info and replaces only its event name, which may be null and then
    /// gets the fallback name in the main overload.
    /// </summary>
    public Task StartAsync(string? sessionName, CancellationToken cancellationToken = default)
        => StartAsync(SessionEventInfo.CreateDefault(null) with { EventName = sessionName }, cancellationToken);

    public async Task StartAsync(SessionEventInfo session, CancellationToken cancellationToken = default)
    {
        // A second start while recording is ignored and does not open a new session.
        if (IsRecording) return;
        ArgumentNullException.ThrowIfNull(session);
        cancellationToken.ThrowIfCancellationRequested();
        if (!_audio.IsRunning)
            throw new InvalidOperationException("Die Audio-Engine ist noch nicht gestartet.");

        SessionId = Guid.NewGuid();
        var startedAt = DateTimeOffset.Now;
        // Blank names become the fallback name; other names are trimmed and cleaned by
        // MakeSafeFileName.
        var cleanName = MakeSafeFileName(string.IsNullOrWhiteSpace(session.EventName) ? "DJ-Play Session" : session.EventName.Trim());
        // Adding the first eight hex digits of the new id keeps two sessions with the same name,
        // started in the same second, in separate folders.
        var folderName = $"{startedAt:yyyy-MM-dd_HHmmss}_{cleanName}_{SessionId.ToString("N")[..8]}";
        var sessionDirectory = Path.Combine(BaseDirectory, folderName);
        Directory.CreateDirectory(sessionDirectory);

        var recordingPath = Path.Combine(sessionDirectory, cleanName + "_Master.wav");
        var journalPath = Path.Combine(sessionDirectory, "session.journal");
        var infoPath = Path.Combine(sessionDirectory, "session.info.json");

        try
        {
            // The first info file has no stop time, 16 bits per sample and the state "running";
            // StopAsync later overwrites it.
            var info = new SessionInfo(
                SessionId, session, startedAt, null, recordingPath,
                _audio.SampleRate, _audio.Channels, 16, "running");
            await WriteInfoAsync(infoPath, info, cancellationToken).ConfigureAwait(false);
            await HashJournal.AppendAsync(journalPath, "SESSION_START", new
            {
                SessionId,
                StartedAt = startedAt,
                Event = session
            }, cancellationToken).ConfigureAwait(false);

            // Recording starts only after the info file and start entry exist, so a recording
            // never lacks its SESSION_START entry.
            _audio.StartMasterRecording(recordingPath);

            // State is published only after every step above succeeded, so a failure leaves the
            // public properties untouched apart from the new SessionId, which ResetState clears.
            SessionDirectory = sessionDirectory;
            RecordingPath = recordingPath;
            EventInfo = session;
            _journalPath = journalPath;
            IsRecording = true;
            StartHeartbeat(infoPath, startedAt);
        }
        catch
        {
            // Stops whatever the engine may have begun and deletes the partly built folder,
            // ignoring cleanup errors so the original exception is rethrown.
            try { _audio.StopMasterRecording(); } catch { }
            try { if (Directory.Exists(sessionDirectory)) Directory.Delete(sessionDirectory, recursive: true); } catch { }
            ResetState();
            throw;
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (!IsRecording) return;
        cancellationToken.ThrowIfCancellationRequested();

        // Stopping the heartbeat first keeps HEARTBEAT entries from landing after the SESSION_STOP
        // entry.
        await StopHeartbeatAsync().ConfigureAwait(false);
        Exception? recordingError;

        try
        {
            _audio.StopMasterRecording();
            // A stop call that returns normally can still report an earlier write error through
            // MasterRecordingError; both paths end in recordingError.
            recordingError = _audio.MasterRecordingError;
        }
        catch (Exception ex)
        {
            recordingError = ex;
        }
        finally
        {
            // Cleared even when stopping throws, so a later StopAsync returns at once and a new
            // StartAsync is allowed.
            IsRecording = false;
        }

        var stoppedAt = DateTimeOffset.Now;
        if (_journalPath is not null)
        {
            await HashJournal.AppendAsync(_journalPath, "SESSION_STOP", new
            {
                SessionId,
                StoppedAt = stoppedAt,
                RecordingStatus = recordingError is null ? "OK" : "ERROR",
                RecordingError = recordingError?.Message
            }, cancellationToken).ConfigureAwait(false);
        }

        // Rewrites the info file with the stop time and the state "completed" or
        // "recording_error".
        if (SessionDirectory is not null && EventInfo is not null && RecordingPath is not null)
        {
            var infoPath = Path.Combine(SessionDirectory, "session.info.json");
            var info = new SessionInfo(
                SessionId, EventInfo, _recordingStartedAt == default ? stoppedAt : _recordingStartedAt,
                stoppedAt, RecordingPath, _audio.SampleRate, _audio.Channels, 16,
                recordingError is null ? "completed" : "recording_error");
            await WriteInfoAsync(infoPath, info, cancellationToken).ConfigureAwait(false);
        }

        // Thrown only after the journal and info file have recorded the failure, with the engine
        // error kept as the inner exception.
        if (recordingError is not null)
            throw new IOException("Die Session-Aufnahme wurde wegen eines Schreibfehlers beendet.", recordingError);
    }

    /// <summary>
    /// Repairs the headers of WAV files below the base directory.
    /// It recalculates RIFF/data lengths from the valid bytes now present on disk.
    /// </summary>
    public async Task<int> RepairIncompleteRecordingsAsync(CancellationToken cancellationToken = default)
    {
        // With no base directory there is nothing to scan, so zero files are reported.
        if (!Directory.Exists(BaseDirectory)) return 0;
        var repaired = 0;
        foreach (var wav in Directory.EnumerateFiles(BaseDirectory, "*.wav", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each file is handled on its own; one that fails to parse or write is skipped and not
            // counted, so the result is the number of headers rewritten.
            try { if (RepairWaveHeader(wav)) repaired++; }
            catch { /* corrupted/mixed file; leave it in place for manual recovery */ }
        }
        // The scan above runs synchronously; this await only satisfies the async signature.
        await Task.CompletedTask;
        return repaired;
    }

    private void StartHeartbeat(string infoPath, DateTimeOffset startedAt)
    {
        _recordingStartedAt = startedAt;
        _heartbeatCts = new CancellationTokenSource();
        var token = _heartbeatCts.Token;
        // Every five seconds appends an entry whose AudioSeconds is the wall-clock time since
        // start; cancellation during the delay or the append ends the loop, other errors only skip
        // that beat.
        _heartbeatTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), token).ConfigureAwait(false);
                    if (_journalPath is null) continue;
                    await HashJournal.AppendAsync(_journalPath, "HEARTBEAT", new
                    {
                        SessionId,
                        At = DateTimeOffset.Now,
                        RecordingPath,
                        AudioSeconds = (DateTimeOffset.Now - startedAt).TotalSeconds
                    }, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch { /* heartbeat is diagnostic only; ignore transient disk errors */ }
            }
        }, token);
    }

    private async Task StopHeartbeatAsync()
    {
        // Fields are moved to locals and cleared before waiting, so a repeated call finds nothing
        // to stop.
        var cts = _heartbeatCts;
        var task = _heartbeatTask;
        _heartbeatCts = null;
        _heartbeatTask = null;
        if (cts is null) return;
        try { cts.Cancel(); } catch { }
        // Awaiting the loop before Dispose keeps the token source alive while the loop still uses
        // its token; faults are ignored.
        try { if (task is not null) await task.ConfigureAwait(false); } catch { }
        cts.Dispose();
    }

    private static async Task WriteInfoAsync(string path, SessionInfo info, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(info, JsonOptions.Pretty);
        // Writes UTF-8 with a byte-order mark and replaces any earlier content of the file.
        await File.WriteAllTextAsync(path, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true), cancellationToken).ConfigureAwait(false);
    }

    private static bool RepairWaveHeader(string path)
    {
        var info = new FileInfo(path);
        // 44 bytes is the smallest canonical WAV header; shorter files are not touched.
        if (!info.Exists || info.Length < 44L) return false;
        // Other readers may keep the file open, but no one else may write while the sizes are
        // patched.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        using var reader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);

        if (new string(reader.ReadChars(4)) != "RIFF") return false;
        stream.Position = 8;
        if (new string(reader.ReadChars(4)) != "WAVE") return false;

        long dataChunkSizePosition = -1;
        long audioDataStart = -1;
        stream.Position = 12;
        // Chunks start at offset 12 with a four-character id and a 32-bit size, and odd sizes
        // carry a pad byte, so a 17-byte chunk moves the position 8 + 18 = 26 bytes on.
        while (stream.Position + 8 <= stream.Length)
        {
            var chunkId = new string(reader.ReadChars(4));
            long chunkSizePosition = stream.Position;
            uint chunkSize = reader.ReadUInt32();
            if (chunkId == "data")
            {
                dataChunkSizePosition = chunkSizePosition;
                audioDataStart = stream.Position;
                break;
            }
            // Stay inside the valid physical stream for malformed optional chunks.
            stream.Position = Math.Min(stream.Length, stream.Position + chunkSize + (chunkSize % 2));
        }
        if (dataChunkSizePosition < 0 || audioDataStart < 0) return false;

        // A 1,000,044-byte file with audio starting at 44 gives a data size of 1,000,000 and a
        // RIFF size of 1,000,036; lengths beyond the uint range throw, and the caller counts that
        // file as not repaired.
        uint newDataSize = checked((uint)Math.Max(0, stream.Length - audioDataStart));
        stream.Position = dataChunkSizePosition;
        uint oldDataSize = reader.ReadUInt32();
        stream.Position = 4;
        uint oldRiffSize = reader.ReadUInt32();
        uint newRiffSize = checked((uint)(stream.Length - 8));
        // When both sizes already match, the file is left unwritten and not counted.
        if (oldDataSize == newDataSize && oldRiffSize == newRiffSize) return false;

        // The writer leaves the stream open because the stream's own using disposes it.
        using var binaryWriter = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);
        stream.Position = 4;
        binaryWriter.Write(newRiffSize);
        stream.Position = dataChunkSizePosition;
        binaryWriter.Write(newDataSize);
        binaryWriter.Flush();
        return true;
    }

    private void ResetState()
    {
        // Puts every public property and the journal path back to their values from before a
        // start.
        SessionId = Guid.Empty;
        SessionDirectory = null;
        RecordingPath = null;
        EventInfo = null;
        _journalPath = null;
        IsRecording = false;
    }

    private static string MakeSafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid characters become underscores, then outer whitespace and trailing dots are
        // removed, so "A/B. " becomes "A_B".
        var safe = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(safe) ? "DJ-Play Session" : safe;
    }

    /// <summary>
    /// Shape of session.info.json, serialized with the shared pretty-print options.
    /// </summary>
    private sealed record SessionInfo(
        Guid SessionId,
        SessionEventInfo Event,
        DateTimeOffset StartedAt,
        DateTimeOffset? StoppedAt,
        string RecordingPath,
        int SampleRate,
        int Channels,
        int BitsPerSample,
        string State);
}
