/*
 * Passes the source audio through unchanged and, while a recording is active, also saves a copy of
 * it as a 16-bit WAV file. Each Read copies the samples it returns into a pooled array and queues
 * that array on a bounded channel without blocking. A background task empties the channel, clips
 * the samples and writes them to the file. Start opens the file and launches that task. Stop
 * completes the channel and waits until the task has written the queued blocks and disposed the
 * file. All shared state is guarded by _recordingGate, and a recording can also end on its own
 * when the queue overflows or writing fails.
 */
using System.Buffers;
using NAudio.Wave;
using System.Threading.Channels;

namespace ZalreDor.Audio.Engine;

/// <summary>
/// Schreibt den tatsächlich am Master ausgegebenen Audiostrom als WAV.
/// Die Wiedergabe läuft entkoppelt vom Dateischreiben; auf Engpässe wird ohne Blockierung des Audio-Callbacks reagiert.
/// </summary>
internal sealed class MasterMixRecordingProvider : ISampleProvider
{
    /// <summary>
    /// When this many blocks are still waiting to be written, the next Read cannot queue its block
    /// and the recording is ended.
    /// </summary>
    private const int RecordingQueueCapacity = 512;

    /// <summary>
    /// Count holds the number of valid samples, because a rented array can be longer than the size
    /// requested.
    /// </summary>
    private readonly record struct SampleBlock(float[] Buffer, int Count);

    private readonly ISampleProvider _source;
    private readonly WaveFormat _recordingFormat;
    private Channel<SampleBlock>? _recordingChannel;
    private Task? _writerTask;
    private readonly object _recordingGate = new();

    public MasterMixRecordingProvider(ISampleProvider source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        // The file keeps the source's sample rate and channel count but stores 16-bit PCM, so
        // WriteSamples converts the floats as it writes them.
        _recordingFormat = new WaveFormat(source.WaveFormat.SampleRate, 16, source.WaveFormat.Channels);
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public bool IsRecording
    {
        get
        {
            lock (_recordingGate)
            {
                return _recordingChannel is not null;
            }
        }
    }

    public string? CurrentFilePath { get; private set; }
    public Exception? LastError { get; private set; }

    public void Start(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var fullPath = Path.GetFullPath(filePath);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

        var writer = new WaveFileWriter(fullPath, _recordingFormat);
        // Because AllowSynchronousContinuations is false, the writer task's continuation does not
        // run inline on the thread calling TryWrite in Read.
        var channel = Channel.CreateBounded<SampleBlock>(new BoundedChannelOptions(RecordingQueueCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false
        });

        lock (_recordingGate)
        {
            // Checking _writerTask as well means that after an overflow or write failure, Stop
            // must run and clear the task before a new Start is accepted.
            if (_recordingChannel is not null || _writerTask is not null)
            {
                writer.Dispose();
                throw new InvalidOperationException("Es läuft bereits eine Master-Aufnahme.");
            }

            LastError = null;
            CurrentFilePath = fullPath;
            _recordingChannel = channel;
            _writerTask = Task.Run(() => WriteRecordingAsync(channel, writer));
        }
    }

    public void Stop()
    {
        Channel<SampleBlock>? channel;
        Task? writerTask;

        lock (_recordingGate)
        {
            // Clearing the channel right away makes Read stop queuing, while _writerTask stays set
            // until the writer has finished.
            channel = _recordingChannel;
            _recordingChannel = null;
            writerTask = _writerTask;
        }

        // Completing the channel lets ReadAllAsync end once the queued blocks are drained; if
        // FailRecording already completed it, this does nothing.
        channel?.Writer.TryComplete();

        if (writerTask is null) return;

        try
        {
            // Blocks the caller until every queued block is written and the WAV file is disposed.
            writerTask.GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            FailRecording(channel, ex);
        }
        finally
        {
            lock (_recordingGate)
            {
                // Clears the field only if it still refers to the task this call waited for.
                if (ReferenceEquals(_writerTask, writerTask)) _writerTask = null;
            }
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        if (read <= 0) return read;

        Channel<SampleBlock>? channel;
        lock (_recordingGate)
        {
            // Takes a snapshot of the channel under the lock; if Stop completes it afterwards,
            // TryWrite fails and FailRecording returns, because onlyIfActive finds the channel is
            // no longer current.
            channel = _recordingChannel;
        }

        if (channel is null) return read;

        // The caller's buffer is reused by the audio pipeline, so the samples must be copied
        // before queueing. An output fed through NAudio's SampleToWaveProvider passes a byte[]
        // seen as float[]; Array.Copy would convert its bytes, the span copy moves the samples.
        var copy = ArrayPool<float>.Shared.Rent(read);
        buffer.AsSpan(offset, read).CopyTo(copy);

        if (!channel.Writer.TryWrite(new SampleBlock(copy, read)))
        {
            // The block was not queued, so the array goes back to the pool here.
            ArrayPool<float>.Shared.Return(copy);
            FailRecording(
                channel,
                new IOException("Der Aufnahmepuffer ist übergelaufen. Die Musikwiedergabe läuft weiter, die Session-Aufnahme wurde jedoch beendet."),
                onlyIfActive: true);
        }

        return read;
    }

    private async Task WriteRecordingAsync(Channel<SampleBlock> channel, WaveFileWriter writer)
    {
        try
        {
            // Ends normally when the channel is completed and empty; a channel completed with an
            // error rethrows it here, and the catch below handles it.
            await foreach (var block in channel.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                try
                {
                    // The 16-bit conversion would wrap samples beyond ±1, so overs are clipped.
                    for (var i = 0; i < block.Count; i++) block.Buffer[i] = Math.Clamp(block.Buffer[i], -1f, 1f);
                    writer.WriteSamples(block.Buffer, 0, block.Count);
                }
                finally
                {
                    // The array is returned to the pool even if writing throws.
                    ArrayPool<float>.Shared.Return(block.Buffer);
                }
            }
        }
        catch (Exception ex)
        {
            FailRecording(channel, ex);
        }
        finally
        {
            // After a failure, blocks still in the queue are never written, but their arrays are
            // returned to the pool.
            while (channel.Reader.TryRead(out var pending))
            {
                ArrayPool<float>.Shared.Return(pending.Buffer);
            }

            try
            {
                // Disposing finalizes the WAV file; an error here is kept only if no earlier error
                // was recorded.
                writer.Dispose();
            }
            catch (Exception ex)
            {
                lock (_recordingGate)
                {
                    LastError ??= ex;
                }
            }
        }
    }

    private void FailRecording(Channel<SampleBlock>? channel, Exception error, bool onlyIfActive = false)
    {
        var shouldComplete = false;

        lock (_recordingGate)
        {
            // Comparing channel identity keeps a late failure from an older recording from ending
            // a newer one.
            var isCurrent = channel is not null && ReferenceEquals(_recordingChannel, channel);
            if (onlyIfActive && !isCurrent) return;

            LastError ??= error;
            if (isCurrent)
            {
                _recordingChannel = null;
                shouldComplete = true;
            }
        }

        // Completing with the error makes the writer's ReadAllAsync throw it and end.
        if (shouldComplete) channel!.Writer.TryComplete(error);
    }
}
