/*
 * Plays one clip at a time over a running mix through Provider, with gain and a fade at both ends,
 * and reports the clip's end through the task PlayAsync returns. PlayAsync builds a stereo,
 * resampled, seeked chain, replaces any current clip under _gate, and links the caller's token to
 * a stop of that clip only. The mixer pulls through the nested tap into Read, which applies the
 * envelope and completes the task successfully once the budget or the source runs out. Stop,
 * Dispose, a replacing PlayAsync, cancellation or a recoverable decode error cancel the task
 * instead.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ZalreDor.Audio.Engine;

/// <summary>
/// Spielt einen einzelnen Remix-Clip temposynchron über einen bereits laufenden Deck-Mix.
/// Die hörbare Kurzversion wird weiterhin als Datei erzeugt; im Live-Mix kann sie auf den
/// aktuellen Sample-Stream gelegt werden, ohne das Rhythmusdeck über einen zweiten Kanal hart zu ducken.
/// </summary>
internal sealed class RemixOverlayInputProvider : IDisposable
{
    private readonly WaveFormat _outputFormat;
    private readonly object _gate = new();
    private AudioFileReader? _reader;
    private ISampleProvider? _source;
    private string? _filePath;
    /// <summary>
    /// Task source of the current clip; its identity is what the cancellation callback and the
    /// second lock in PlayAsync compare against.
    /// </summary>
    private TaskCompletionSource<bool>? _completion;
    private CancellationTokenRegistration _cancellationRegistration;
    /// <summary>
    /// Clip length in interleaved output samples; together with _playedSamples it drives the fade
    /// envelope.
    /// </summary>
    private long _totalSamples;
    private long _remainingSamples;
    private long _playedSamples;
    private double _gain;
    private bool _paused;

    public RemixOverlayInputProvider(WaveFormat outputFormat)
    {
        _outputFormat = outputFormat;
        Provider = new OverlayTapProvider(this);
    }

    public ISampleProvider Provider { get; }
    public bool IsPlaying { get { lock (_gate) return _source != null && _remainingSamples > 0 && !_paused; } }

    /// <summary>
    /// Spielt genau einen Clip einmal ab. Die Task endet exakt am letzten hörbaren Rahmen und wird bei
    /// Scratch/Übergang/App-Stop abgebrochen. Ein kurzer Ein- und Ausblend-Fade verhindert Klicks an den Clipgrenzen.
    /// </summary>
    public Task PlayAsync(string filePath, TimeSpan start, TimeSpan duration, double gain, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        if (!File.Exists(filePath)) throw new FileNotFoundException("Der Remix-Clip wurde nicht gefunden.", filePath);
        if (duration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(duration));
        // An already-canceled token throws before any file is opened.
        cancellationToken.ThrowIfCancellationRequested();

        var reader = AudioReaderFactory.Open(filePath);
        ISampleProvider source = reader;
        try
        {
            if (source.WaveFormat.Channels == 1) source = new MonoToStereoSampleProvider(source);
            else if (source.WaveFormat.Channels != 2) throw new NotSupportedException($"{source.WaveFormat.Channels} Audiokanäle werden für Remix-Clips nicht unterstützt.");
            if (source.WaveFormat.SampleRate != _outputFormat.SampleRate)
                source = new WdlResamplingSampleProvider(source, _outputFormat.SampleRate);
            var safeStart = start < TimeSpan.Zero ? TimeSpan.Zero : (start > reader.TotalTime ? reader.TotalTime : start);
            reader.CurrentTime = safeStart;
            var available = reader.TotalTime - safeStart;
            var effectiveDuration = duration > available ? available : duration;
            // Duration is trimmed to what is left after the clamped start; a start at the very end
            // still yields a one-sample clip.
            var totalSamples = Math.Max(1L, (long)Math.Round(effectiveDuration.TotalSeconds * _outputFormat.SampleRate * _outputFormat.Channels));
            // Continuations are forced to run asynchronously because the task is settled inside
            // Read while _gate is held on the audio thread.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            lock (_gate)
            {
                // A clip still playing is canceled, not completed, when a new one replaces it.
                StopCore(canceled: true);
                _reader = reader; _source = source; _filePath = filePath;
                _gain = Math.Clamp(gain, 0, 2);
                _totalSamples = totalSamples; _remainingSamples = totalSamples; _playedSamples = 0;
                _paused = false;
                _completion = completion;
            }

            // The callback may run synchronously inside Cancel. It only queues the stop, so it never
            // takes _gate or disposes its own registration from inside the callback. The queued stop
            // ends this clip only, not one that replaced it in the meantime.
            var registration = cancellationToken.Register(static state =>
            {
                ThreadPool.QueueUserWorkItem(static queued =>
                {
                    var (provider, clip) = ((RemixOverlayInputProvider, TaskCompletionSource<bool>))queued!;
                    lock (provider._gate) if (provider._completion == clip) provider.StopCore(canceled: true);
                }, state);
            }, (this, completion));
            // Between the two locks the clip may have ended or been replaced; only a clip still
            // current keeps its registration in the field, where StopCore disposes it, and
            // otherwise it is disposed here at once.
            lock (_gate)
            {
                if (_completion == completion) _cancellationRegistration = registration;
                else registration.Dispose();
            }
            return completion.Task;
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Pausing keeps the task pending; only StopCore settles it.
    /// </summary>
    public void Pause() { lock (_gate) if (_source is not null && _remainingSamples > 0) _paused = true; }
    public void Resume() { lock (_gate) if (_source is not null && _remainingSamples > 0) _paused = false; }
    public void Stop() { lock (_gate) StopCore(canceled: true); }

    private int Read(float[] buffer, int offset, int count)
    {
        lock (_gate)
        {
            if (_source is null || _remainingSamples <= 0 || _paused)
            {
                Array.Clear(buffer, offset, count);
                return count;
            }

            // Capped at the remaining samples so the clip ends on its exact last sample.
            var request = (int)Math.Min(count, _remainingSamples);
            int read;
            try { read = _source.Read(buffer, offset, request); }
            catch (Exception ex) when (AudioDecodeSafety.IsRecoverable(ex))
            {
                AudioDecodeSafety.Report("Remix-Overlay", _filePath, ex);
                Array.Clear(buffer, offset, count);
                StopCore(canceled: true);
                return count;
            }
            // The fade lasts an eighth of a second in interleaved samples, 12000 at 48000 Hz
            // stereo. Each sample gets _gain times the smaller ramp, so a 0.2 s clip (19200
            // samples) reaches only 0.8 of _gain at its midpoint.
            var envelopeSamples = Math.Max(_outputFormat.SampleRate * _outputFormat.Channels / 8, 1);
            for (var i = 0; i < read; i++)
            {
                var absolute = _playedSamples + i;
                var fadeIn = Math.Clamp(absolute / (double)envelopeSamples, 0, 1);
                var fadeOut = Math.Clamp((_totalSamples - absolute) / (double)envelopeSamples, 0, 1);
                buffer[offset + i] *= (float)(_gain * Math.Min(fadeIn, fadeOut));
            }
            _playedSamples += read;
            _remainingSamples -= read;
            if (read < count) Array.Clear(buffer, offset + read, count - read);
            // An exhausted budget or a zero read from the source completes the task successfully;
            // the silence fill above covers the rest of the buffer.
            if (read <= 0 || _remainingSamples <= 0) StopCore(canceled: false);
            return count;
        }
    }

    private void StopCore(bool canceled)
    {
        var completion = _completion;
        _completion = null; _source = null; _remainingSamples = 0; _totalSamples = 0; _playedSamples = 0; _paused = false;
        // Callers hold _gate. Disposing a default registration does nothing, and any exception
        // here is swallowed so the reader is still released and the task still settled.
        try { _cancellationRegistration.Dispose(); } catch { }
        _cancellationRegistration = default;
        _reader?.Dispose(); _reader = null; _filePath = null;
        if (completion is not null)
        {
            // TrySet leaves a task that is already settled untouched.
            if (canceled) completion.TrySetCanceled();
            else completion.TrySetResult(true);
        }
    }

    public void Dispose() { lock (_gate) StopCore(canceled: true); }

    /// <summary>
    /// Reports the output format and forwards each pull to the locked Read, which always returns
    /// the full count, so the mixer sees an endless input that is silent between clips.
    /// </summary>
    private sealed class OverlayTapProvider : ISampleProvider
    {
        private readonly RemixOverlayInputProvider _owner;
        public OverlayTapProvider(RemixOverlayInputProvider owner) { _owner = owner; }
        public WaveFormat WaveFormat => _owner._outputFormat;
        public int Read(float[] buffer, int offset, int count) => _owner.Read(buffer, offset, count);
    }
}
