/*
 * Plays a bounded, tempo-adjusted stereo window of a drum stem into a mixer through Provider, and
 * offers two static scans that judge a stem section by windowed RMS and peak levels. Start opens
 * the file, turns mono into stereo, resamples to the output rate, seeks, wraps the chain in a
 * tempo provider and swaps it in under _gate. The mixer then pulls samples through the nested tap,
 * which calls the private Read. Read, the setters and Stop share the fields under _gate, and
 * StopCore releases the reader when the sample budget runs out, a recoverable decode error occurs
 * or a new Start replaces the window. The scans open their own reader and touch no instance state.
 */
using System;
using System.IO;
using System.Threading;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ZalreDor.Audio.Engine;

/// <summary>
/// Spielt ein kurzes temposynchrones Schlagzeug-Fenster vor einem TTS-Remix ab.
/// Der erste Zug ersetzt eine manuelle Mixer-Stemauswahl ohne zusätzliche UI: ZalreDor nutzt nur die bereits verfügbare Drum-Spur.
/// </summary>
internal sealed class DrumBridgeInputProvider : IDisposable
{
    /// <summary>
    /// Format the tap reports; its rate and channel count turn a duration into the sample budget
    /// and turn output frames back into source seconds.
    /// </summary>
    private readonly WaveFormat _outputFormat;
    /// <summary>
    /// Guards every mutable field, because Read runs on the audio thread while Start, the setters
    /// and Stop are called from elsewhere.
    /// </summary>
    private readonly object _gate = new();
    private AudioFileReader? _reader;
    private ITempoSampleProvider? _tempoSource;
    private string? _filePath;
    /// <summary>
    /// Interleaved output samples still to deliver; zero means idle. Example: 4 s at 44100 Hz
    /// stereo gives 352800.
    /// </summary>
    private long _remainingOutputSamples;
    private double _gain;
    /// <summary>
    /// Estimated source position, advanced by Read from output frames times _speedRatio rather than
    /// read back from the reader.
    /// </summary>
    private double _sourcePositionSeconds;
    private bool _paused;
    private double _speedRatio = 1.0;

    public DrumBridgeInputProvider(WaveFormat outputFormat)
    {
        _outputFormat = outputFormat;
        // The tap is created once and stays the mixer input across Start calls; only the chain
        // behind it is swapped.
        Provider = new DrumBridgeTapProvider(this);
    }

    public ISampleProvider Provider { get; }
    public bool IsPlaying { get { lock (_gate) return _tempoSource != null && _remainingOutputSamples > 0 && !_paused; } }
    public TimeSpan SourcePosition { get { lock (_gate) return TimeSpan.FromSeconds(Math.Max(0, _sourcePositionSeconds)); } }

    public void Start(string filePath, TimeSpan start, TimeSpan duration, double speedRatio, double gain)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        if (!File.Exists(filePath)) throw new FileNotFoundException("Der Drum-Stem wurde nicht gefunden.", filePath);
        if (duration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(duration));

        // Opened outside the lock so file work does not block the audio thread; the catch disposes
        // it if any later step throws before it reaches the fields.
        var reader = AudioReaderFactory.Open(filePath);
        try
        {
            ISampleProvider source = reader;
            // Only mono and stereo sources are accepted; mono is duplicated onto two channels.
            if (source.WaveFormat.Channels == 1) source = new MonoToStereoSampleProvider(source);
            else if (source.WaveFormat.Channels != 2) throw new NotSupportedException($"{source.WaveFormat.Channels} Audiokanäle werden für die Drum-Bridge nicht unterstützt.");
            if (source.WaveFormat.SampleRate != _outputFormat.SampleRate)
                source = new WdlResamplingSampleProvider(source, _outputFormat.SampleRate);
            // Start is clamped to [0, TotalTime] and the seek is done on the reader beneath the
            // converters, so the whole chain begins there.
            var safeStart = start < TimeSpan.Zero ? TimeSpan.Zero : (start > reader.TotalTime ? reader.TotalTime : start);
            reader.CurrentTime = safeStart;
            // The ratio is clamped to 0.84–1.16 both here and in _speedRatio, so position tracking
            // uses the same value as the provider.
            var tempo = new TempoPreservingSampleProvider(source) { SpeedRatio = Math.Clamp(speedRatio, 0.84, 1.16) };
            // The budget counts output samples, not source samples, so the window lasts the given
            // playback time whatever the speed ratio; it is at least one sample.
            var outputSamples = Math.Max(1L, (long)Math.Round(duration.TotalSeconds * _outputFormat.SampleRate * _outputFormat.Channels));
            lock (_gate)
            {
                // Any previous window is released, its reader disposed, before the new one is
                // installed.
                StopCore();
                _reader = reader; _tempoSource = tempo; _filePath = filePath;
                _remainingOutputSamples = outputSamples; _gain = Math.Clamp(gain, 0, 2);
                _sourcePositionSeconds = safeStart.TotalSeconds;
                _speedRatio = Math.Clamp(speedRatio, 0.84, 1.16);
                _paused = false;
            }
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    public void SetSpeedRatio(double speedRatio)
    {
        lock (_gate)
        {
            // Without an active window the call is ignored; Start always sets its own ratio.
            if (_tempoSource is not null)
            {
                _speedRatio = Math.Clamp(speedRatio, 0.84, 1.16);
                _tempoSource.SpeedRatio = _speedRatio;
            }
        }
    }

    public void SetGain(double gain) { lock (_gate) _gain = Math.Clamp(gain, 0, 2); }
    /// <summary>
    /// Pause and Resume only act while a window has samples left; StopCore clears _paused.
    /// </summary>
    public void Pause() { lock (_gate) if (_tempoSource is not null && _remainingOutputSamples > 0) _paused = true; }
    public void Resume() { lock (_gate) if (_tempoSource is not null && _remainingOutputSamples > 0) _paused = false; }
    public void Stop() { lock (_gate) StopCore(); }

    /// <summary>
    /// Prüft vor dem Mix, ob der Stem im geplanten Drop-Fenster tatsächlich Schlagzeug enthält.
    /// Bewusst semantisch-konservativ: nur ein realer Dateiausschnitt freischaltet die Drum-Bridge.
    /// </summary>
    public static bool HasUsableSection(string filePath, TimeSpan start, TimeSpan duration, CancellationToken cancellationToken)
    {
        // A missing file or a non-positive duration returns false instead of throwing as Start
        // does.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath) || duration <= TimeSpan.Zero) return false;
        using var reader = AudioReaderFactory.Open(filePath);
        var safeStart = start < TimeSpan.Zero ? TimeSpan.Zero : (start > reader.TotalTime ? reader.TotalTime : start);
        reader.CurrentTime = safeStart;
        var available = reader.TotalTime - safeStart;
        // Duration is trimmed to what remains after the clamped start; a section shorter than 1.2
        // s is rejected.
        var effectiveDuration = duration > available ? available : duration;
        if (effectiveDuration < TimeSpan.FromSeconds(1.2)) return false;

        var channels = Math.Max(1, reader.WaveFormat.Channels);
        // Each window is sampleRate/50 frames, at least 256; at 44100 Hz that is 882 frames (20
        // ms), or 1764 floats for stereo.
        var buffer = new float[Math.Max(256, reader.WaveFormat.SampleRate / 50) * channels];
        var remaining = (long)Math.Floor(effectiveDuration.TotalSeconds * reader.WaveFormat.SampleRate * channels);
        // The sample count is trimmed to whole frames, and each request below is trimmed the same
        // way, so every read ends on a frame boundary.
        remaining -= remaining % channels;
        int windows = 0, audible = 0, strongTransients = 0, firstAudibleWindow = -1;
        double energySum = 0, globalPeak = 0, previous = 0;
        while (remaining > 0)
        {
            if (cancellationToken.IsCancellationRequested) return false;
            var requested = (int)Math.Min(buffer.Length, remaining);
            requested -= requested % channels;
            if (requested <= 0) break;
            var read = reader.Read(buffer, 0, requested);
            if (read <= 0) break;
            double sum = 0, peak = 0;
            for (var i = 0; i < read; i++)
            {
                var value = Math.Abs(buffer[i]);
                sum += value * value;
                if (value > peak) peak = value;
            }
            var rms = Math.Sqrt(sum / Math.Max(1, read));
            // Ein Percussion-Stem ist oft leise, aber hat sehr schnelle Anschläge. Der RMS wehrt Störklick ab;
            // der Peak stellt sicher, dass das Bridge nicht zu einem unhörbaren Effekt wird.
            var isTransientLike = rms >= 0.010 && peak >= 0.045;
            if (isTransientLike)
            {
                audible++;
                if (firstAudibleWindow < 0) firstAudibleWindow = windows;
            }
            // A strong transient needs a peak of at least 0.075 and an RMS of at least 1.3 times
            // the previous window's, with 0.014 as the floor; after a window at 0.02 RMS, the next
            // needs 0.026.
            if (peak >= 0.075 && rms >= Math.Max(0.014, previous * 1.3)) strongTransients++;
            energySum += rms;
            globalPeak = Math.Max(globalPeak, peak);
            previous = rms;
            windows++;
            remaining -= read;
        }
        // Fewer than 10 windows, or no audible window at all, rejects the section.
        if (windows < 10 || firstAudibleWindow < 0) return false;
        var ratio = (double)audible / windows;
        var averageRms = energySum / windows;
        // Accepts only if the first audible window starts within 2 s (index times 0.02 s), at
        // least 30% of windows are audible, mean window RMS reaches 0.0075, some peak reaches
        // 0.070, and there were two strong transients or at least 62% audible windows; 100 windows
        // with 40 audible and one strong transient fail the last test.
        return firstAudibleWindow * 0.02 <= 2.0 && ratio >= 0.30 && averageRms >= 0.0075 && globalPeak >= 0.070 && (strongTransients >= 2 || ratio >= 0.62);
    }

    /// <summary>
    /// Findet einen tatsächlichen Transienteneinsatz im aktuell geöffneten Stem-Ausschnitt.
    /// Dies ist die semantisch belastbare Vorstufe einer Beat-Onset-Analyse: ein wirklich hörbarer,
    /// schneller Anschlag, nicht nur eine kurz angeschnittene Tonhöhenstruktur. Der Rückgabewert ist
    /// relativ zur angegebenen Startposition.
    /// </summary>
    public static TimeSpan? FindFirstTransient(string filePath, TimeSpan start, TimeSpan duration, bool requireEnergyRise, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath) || duration <= TimeSpan.Zero) return null;
        using var reader = AudioReaderFactory.Open(filePath);
        var safeStart = start < TimeSpan.Zero ? TimeSpan.Zero : (start > reader.TotalTime ? reader.TotalTime : start);
        reader.CurrentTime = safeStart;
        var available = reader.TotalTime - safeStart;
        var effectiveDuration = duration > available ? available : duration;
        // A start at or past the end leaves nothing to scan.
        if (effectiveDuration <= TimeSpan.Zero) return null;

        var channels = Math.Max(1, reader.WaveFormat.Channels);
        var windowFrames = Math.Max(128, reader.WaveFormat.SampleRate / 100); // ~10 ms: schnell genug für Drums, robust gegen einzelne Samples.
        // Turns a window index into time; at 48000 Hz, 480 frames give 0.01 s.
        var windowSeconds = windowFrames / (double)reader.WaveFormat.SampleRate;
        var buffer = new float[windowFrames * channels];
        var remaining = (long)Math.Floor(effectiveDuration.TotalSeconds * reader.WaveFormat.SampleRate * channels);
        remaining -= remaining % channels;
        double previous = 0;
        // The floor starts at 0.0035 and adapts by 3.5% per window toward that window's RMS capped
        // at 0.030, so one loud hit raises it by at most about 0.001; a window is transient only
        // with a peak of at least 0.050 and an RMS above both 0.008 and 1.55 times the floor.
        double noiseFloor = 0.0035;
        int windows = 0;

        while (remaining > 0)
        {
            if (cancellationToken.IsCancellationRequested) return null;
            var requested = (int)Math.Min(buffer.Length, remaining);
            requested -= requested % channels;
            if (requested <= 0) break;
            var read = reader.Read(buffer, 0, requested);
            if (read <= 0) break;

            double sum = 0, peak = 0;
            for (var i = 0; i < read; i++)
            {
                var value = Math.Abs(buffer[i]);
                sum += value * value;
                if (value > peak) peak = value;
            }
            var rms = Math.Sqrt(sum / Math.Max(1, read));
            var delta = rms - previous;
            var isTransient = peak >= 0.050 && rms >= Math.Max(0.008, noiseFloor * 1.55);
            // With requireEnergyRise the first window never matches, and a hit must also exceed
            // the previous window's RMS by a factor of 1.28 (at least 0.010) or by 0.0045
            // absolute; otherwise the first transient window wins. The result is safeStart plus
            // the matching window's offset: start 30 s and a match in window 25 at 10 ms give
            // 30.25 s.
            if (requireEnergyRise
                    ? windows > 0 && isTransient && (rms >= Math.Max(0.010, previous * 1.28) || delta >= 0.0045)
                    : isTransient)
                return safeStart + TimeSpan.FromSeconds(windows * windowSeconds);

            // Der Noise-Floor adaptiert langsam auf den restlichen Stem und ignoriert kurze Einzelspitzen.
            noiseFloor = noiseFloor * 0.965 + Math.Min(rms, 0.030) * 0.035;
            previous = rms;
            windows++;
            remaining -= read;
        }
        return null;
    }

    private int Read(float[] buffer, int offset, int count)
    {
        lock (_gate)
        {
            // Idle, paused or stopped, the buffer is filled with silence and the full count
            // returned, so the mixer keeps this input open.
            if (_tempoSource is null || _remainingOutputSamples <= 0 || _paused)
            {
                Array.Clear(buffer, offset, count);
                return count;
            }

            // Capped at the remaining budget so the window ends on its exact last sample.
            var request = (int)Math.Min(count, _remainingOutputSamples);
            int read;
            // Only exceptions that AudioDecodeSafety.IsRecoverable accepts are reported and turned
            // into silence plus a stop; any other exception reaches the caller of Read.
            try { read = _tempoSource.Read(buffer, offset, request); }
            catch (Exception ex) when (AudioDecodeSafety.IsRecoverable(ex))
            {
                AudioDecodeSafety.Report("Drum-Bridge", _filePath, ex);
                Array.Clear(buffer, offset, count);
                StopCore();
                return count;
            }
            // Gain is applied after reading; the setters keep it between 0 and 2.
            for (var i = 0; i < read; i++) buffer[offset + i] *= (float)_gain;
            var frames = read / Math.Max(1, _outputFormat.Channels);
            // Source time advances by output time times the speed ratio: one second of output
            // frames at ratio 1.1 moves it by 1.1 s.
            _sourcePositionSeconds += frames / (double)_outputFormat.SampleRate * _speedRatio;
            _remainingOutputSamples -= read;
            // A short read is padded with silence; a zero read or an exhausted budget ends the
            // window.
            if (read < count) Array.Clear(buffer, offset + read, count - read);
            if (read <= 0 || _remainingOutputSamples <= 0) StopCore();
            return count;
        }
    }

    private void StopCore()
    {
        // Callers hold _gate. Gain and speed are reset, while _sourcePositionSeconds is left as it
        // is, so SourcePosition still reports where the last window stopped.
        _tempoSource = null; _remainingOutputSamples = 0; _gain = 0; _speedRatio = 1; _paused = false;
        _reader?.Dispose(); _reader = null; _filePath = null;
    }

    public void Dispose() { lock (_gate) StopCore(); }

    /// <summary>
    /// Reports the output format and forwards each pull to the owner's locked Read.
    /// </summary>
    private sealed class DrumBridgeTapProvider : ISampleProvider
    {
        private readonly DrumBridgeInputProvider _owner;
        public DrumBridgeTapProvider(DrumBridgeInputProvider owner) { _owner = owner; }
        public WaveFormat WaveFormat => _owner._outputFormat;
        public int Read(float[] buffer, int offset, int count) => _owner.Read(buffer, offset, count);
    }
}
