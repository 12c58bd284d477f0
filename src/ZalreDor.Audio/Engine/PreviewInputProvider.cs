/*
 * Plays one audio file into an output that the mixer reads through Provider, converting mono to
 * stereo and resampling to the output rate when needed. Read runs under the same lock as Load,
 * Seek, Play, Pause and Dispose, so the reader cannot be swapped or disposed in the middle of a
 * read. When nothing is playing it fills the buffer with silence. Otherwise it scales the samples
 * by the combined gain, moves the position forward and stops at the end of the file. Decode and
 * seek errors that count as recoverable are reported and pause playback instead of reaching the
 * caller.
 */
using NAudio.Wave;
using ZalreDor.Core.Models;

namespace ZalreDor.Audio.Engine;

internal sealed class PreviewInputProvider : IDisposable
{
    private readonly WaveFormat _outputFormat;
    private AudioFileReader? _reader;
    private ISampleProvider? _source;
    private string? _filePath;
    private bool _isPlaying;
    private TimeSpan _position;
    private TimeSpan _duration;
    private readonly object _gate = new();
    private double _normalizationGain = 1;

    public double HeadphonesGain { get; set; } = 1;

    public PreviewInputProvider(WaveFormat outputFormat)
    {
        _outputFormat = outputFormat;
        Provider = new PreviewTapProvider(this);
    }

    public ISampleProvider Provider { get; }
    public bool IsPlaying { get { lock (_gate) { return _isPlaying; } } }
    public TimeSpan Position { get { lock (_gate) { return _position; } } }
    public TimeSpan Duration { get { lock (_gate) { return _duration; } } }

    public void Load(string filePath, double normalizationGain)
    {
        // The file is opened outside the lock, so audio reads are not held up by a slow open.
        var reader = AudioReaderFactory.Open(filePath);

        try
        {
            ISampleProvider source = reader;

            if (source.WaveFormat.Channels == 1)
                source = new NAudio.Wave.SampleProviders.MonoToStereoSampleProvider(source);
            else if (source.WaveFormat.Channels != 2)
                throw new NotSupportedException($"{source.WaveFormat.Channels} Audiokanäle werden derzeit nicht unterstützt.");

            if (source.WaveFormat.SampleRate != _outputFormat.SampleRate)
                source = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(source, _outputFormat.SampleRate);

            var total = reader.TotalTime;

            lock (_gate)
            {
                // The previous reader is disposed while the lock is held, so Read can never use it
                // after disposal.
                _reader?.Dispose();
                _reader = reader;
                _source = source;
                _filePath = filePath;
                _normalizationGain = normalizationGain;
                _position = TimeSpan.Zero;
                _duration = total;
                _isPlaying = false;
            }
        }
        catch
        {
            // On an unsupported channel count or any other failure, only the new reader is
            // disposed and the previously loaded file stays in place.
            reader.Dispose();
            throw;
        }
    }

    public void Play()
    {
        lock (_gate)
        {
            // Play is ignored while nothing is loaded.
            if (_source is not null) _isPlaying = true;
        }
    }

    public void Pause()
    {
        lock (_gate) { _isPlaying = false; }
    }

    public void CueToStart()
    {
        lock (_gate)
        {
            _isPlaying = false;
            // SeekCore expects the caller to already hold _gate.
            SeekCore(TimeSpan.Zero, "Vorschau-Cue");
        }
    }

    public void Seek(TimeSpan position)
    {
        lock (_gate)
        {
            SeekCore(position, "Vorschau-Seek");
        }
    }

    private void SeekCore(TimeSpan position, string context)
    {
        if (_reader is null) return;

        if (position < TimeSpan.Zero) position = TimeSpan.Zero;
        if (position > _duration) position = _duration;

        var delta = _position - position;
        // Targets within 2 ms of the current position are skipped; for example, a position of
        // 1.000 s and a target of 1.001 s leave the reader untouched.
        if (delta.Duration() <= TimeSpan.FromMilliseconds(2)) return;

        try
        {
            _reader.CurrentTime = position;
            _position = position;
        }
        catch (Exception ex) when (AudioDecodeSafety.IsRecoverable(ex))
        {
            AudioDecodeSafety.Report(context, _filePath, ex);
            // A failed seek stops playback and leaves _position unchanged.
            _isPlaying = false;
        }
    }

    private int Read(float[] buffer, int offset, int count)
    {
        lock (_gate)
        {
            if (!_isPlaying || _source is null)
            {
                Array.Clear(buffer, offset, count);
                // The full count of silence is returned, so the mixer always receives a complete
                // buffer.
                return count;
            }

            int read;
            try
            {
                read = _source.Read(buffer, offset, count);
            }
            catch (Exception ex) when (AudioDecodeSafety.IsRecoverable(ex))
            {
                AudioDecodeSafety.Report("Vorschau", _filePath, ex);
                Array.Clear(buffer, offset, count);
                _isPlaying = false;
                return count;
            }

            // Example: a headphones gain of 2 times a normalization gain of 3 gives 6, which is
            // clamped to 4.
            var gain = (float)Math.Clamp(HeadphonesGain * _normalizationGain, 0, 4);

            for (var n = offset; n < offset + read; n++)
                buffer[n] *= gain;

            // Example: 960 samples of stereo are 480 frames, which at 48000 Hz moves the position
            // forward by 10 ms.
            var frames = read / Math.Max(1, _outputFormat.Channels);
            var next = _position + TimeSpan.FromSeconds(frames / (double)_outputFormat.SampleRate);
            _position = _duration > TimeSpan.Zero && next > _duration ? _duration : next;

            // A short read means the end of the file, so the rest of the buffer is silenced and
            // playback stops.
            if (read < count)
            {
                Array.Clear(buffer, offset + read, count - read);
                _isPlaying = false;
            }

            return count;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _isPlaying = false;
            // With the source cleared, later reads through Provider return silence.
            _source = null;
            _reader?.Dispose();
            _reader = null;
            _filePath = null;
            _position = TimeSpan.Zero;
            _duration = TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Routing reads through this nested provider keeps Read private while letting the mixer
    /// consume the preview as an ISampleProvider.
    /// </summary>
    private sealed class PreviewTapProvider(PreviewInputProvider owner) : ISampleProvider
    {
        public WaveFormat WaveFormat => owner._outputFormat;
        public int Read(float[] buffer, int offset, int count) => owner.Read(buffer, offset, count);
    }
}
