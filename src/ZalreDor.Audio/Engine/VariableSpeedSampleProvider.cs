/*
 * Changes the playback speed of stereo audio by linear interpolation, with a ratio between 0.84
 * and 1.16 that shifts pitch along with rate. Read first pulls enough source frames into a growing
 * list buffer. It then steps a fractional frame position through that buffer in increments of the
 * ratio, blending each frame with its right neighbour. Finally it drops the frames already passed,
 * keeping the buffer short. Reset clears the buffer and the position together.
 */
using NAudio.Wave;

namespace ZalreDor.Audio.Engine;

/// <summary>
/// Einfache lineare Interpolation für variable Wiedergabegeschwindigkeit.
/// </summary>
internal sealed class VariableSpeedSampleProvider : ITempoSampleProvider, ISampleProvider
{
    private readonly ISampleProvider _source;
    /// <summary>
    /// Interleaved stereo samples taken from the source but not yet passed by the read position.
    /// </summary>
    private readonly List<float> _buffer = [];
    private double _speedRatio = 1.0d;
    /// <summary>
    /// Fractional frame index into _buffer at which the next output frame is interpolated.
    /// </summary>
    private double _framePosition;

    public VariableSpeedSampleProvider(ISampleProvider source)
    {
        if (source.WaveFormat.Channels != 2)
            throw new ArgumentException("VariableSpeedSampleProvider erwartet Stereo-Audio.", nameof(source));
        _source = source;
        WaveFormat = source.WaveFormat;
    }

    public WaveFormat WaveFormat { get; }

    public double SpeedRatio
    {
        get => _speedRatio;
        // Same range as a ±16 % tempo.
        set => _speedRatio = Math.Clamp(value, 0.84d, 1.16d);
    }

    public void Reset()
    {
        _buffer.Clear();
        _framePosition = 0d;
    }

    public int Read(float[] output, int offset, int count)
    {
        var channels = WaveFormat.Channels;
        var requestedFrames = count / channels;
        // A count smaller than one frame yields 0.
        if (requestedFrames <= 0)
            return 0;

        // Frames needed to interpolate this block, e.g. position 0.3, 512 frames at 1.08 gives
        // ceil(553.26)+2 = 556; the extra frames cover the right neighbour.
        var requiredBufferFrames = (int)Math.Ceiling(_framePosition + requestedFrames * _speedRatio) + 2;
        EnsureFrames(requiredBufferFrames);
        var bufferedFrames = _buffer.Count / channels;

        var producedFrames = 0;
        while (producedFrames < requestedFrames)
        {
            var basePosition = (int)_framePosition;
            var nextPosition = basePosition + 1;
            // Stops once the right neighbour is not buffered, which happens after the source has
            // run dry.
            if (nextPosition >= bufferedFrames)
                break;

            // For example, position 2.25 mixes 75 % of frame 2 with 25 % of frame 3.
            var fraction = (float)(_framePosition - basePosition);
            for (var channel = 0; channel < channels; channel++)
            {
                var a = _buffer[(basePosition * channels) + channel];
                var b = _buffer[(nextPosition * channels) + channel];
                output[offset + (producedFrames * channels) + channel] = a + ((b - a) * fraction);
            }

            producedFrames++;
            _framePosition += _speedRatio;
        }

        // Keeps the frame before the current base. For example, a position of 553.26 removes 552
        // frames and leaves 1.26.
        var consumedFrames = Math.Max(0, (int)_framePosition - 1);
        if (consumedFrames > 0)
        {
            _buffer.RemoveRange(0, consumedFrames * channels);
            _framePosition -= consumedFrames;
        }

        var readSamples = producedFrames * channels;
        if (readSamples < count)
            Array.Clear(output, offset + readSamples, count - readSamples);
        // May return fewer samples than count at the end of the source; the rest of the output is
        // zeroed.
        return readSamples;
    }

    private void EnsureFrames(int requiredFrames)
    {
        var channels = WaveFormat.Channels;
        while (_buffer.Count / channels < requiredFrames)
        {
            var missingFrames = requiredFrames - (_buffer.Count / channels);
            // Reads in chunks of at least 2048 samples to limit calls to the source.
            var temp = new float[Math.Max(2048, missingFrames * channels)];
            var read = _source.Read(temp, 0, temp.Length);
            // An empty read means the source has ended, and Read then produces whatever the buffer
            // allows.
            if (read <= 0)
                break;
            for (var index = 0; index < read; index++)
                _buffer.Add(temp[index]);
        }
    }
}
