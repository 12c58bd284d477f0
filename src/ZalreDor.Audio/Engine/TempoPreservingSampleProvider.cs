/*
 * Changes playback tempo without changing pitch by cutting the source into overlapping segments
 * and splicing them back together. Input is buffered in _input. Each BuildNextBlock call picks the
 * segment start near the nominal analysis position whose beginning best matches the stored tail of
 * the previous segment. It crossfades across the overlap and appends one hop of frames to _output.
 * Read pulls blocks until enough output is buffered. The analysis position advances by the hop
 * times SpeedRatio, so the input is consumed faster or slower than the output is produced. Both
 * buffers are trimmed as they are consumed.
 */
using NAudio.Wave;

namespace ZalreDor.Audio.Engine;

/// <summary>
/// Einfaches WSOLA-Time-Stretching ohne Tonhöhenverschiebung.
/// </summary>
/// <remarks>
/// Das Qualitäts-/Latenz-Kompromiss:
/// - Fenster 2048 Frames (~46 ms@44.1 kHz)
/// - Überlappung 512 Frames  (~12 ms)
/// - Suche nach passender Überlappung im ±256-Frame-Bereich
/// </remarks>
internal sealed class TempoPreservingSampleProvider : ITempoSampleProvider
{
    private const int WindowFrames = 2048;
    private const int OverlapFrames = 512;
    /// <summary>
    /// Number of output frames produced by each block: 2048 - 512 = 1536.
    /// </summary>
    private const int SynthesisHopFrames = WindowFrames - OverlapFrames;
    private const int SearchFrames = 256;

    private readonly ISampleProvider _source;
    /// <summary>
    /// Interleaved samples. Frame indexes used elsewhere are relative to the start of this list,
    /// and TrimInputBuffer shifts _analysisPosition whenever it removes frames from the front.
    /// </summary>
    private readonly List<float> _input = [];
    private readonly List<float> _output = [];
    private readonly int _channels;
    private readonly float[] _previousTail;
    private int _outputReadIndex;
    private double _speedRatio = 1;
    /// <summary>
    /// Fractional frame position in _input where the next segment should nominally start.
    /// </summary>
    private double _analysisPosition;
    private bool _hasPreviousTail;
    private bool _sourceEnded;
    private bool _finished;

    public TempoPreservingSampleProvider(ISampleProvider source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat)
        {
            throw new ArgumentException("Time-Stretching erwartet 32-Bit-Float-Audio.", nameof(source));
        }

        if (source.WaveFormat.Channels != 2)
        {
            throw new ArgumentException("Time-Stretching erwartet Stereo-Audio.", nameof(source));
        }

        _source = source;
        _channels = source.WaveFormat.Channels;
        _previousTail = new float[OverlapFrames * _channels];
        WaveFormat = source.WaveFormat;
    }

    public WaveFormat WaveFormat { get; }

    public double SpeedRatio
    {
        get => _speedRatio;
        // Limits the tempo change to between 84% and 116% of the source speed.
        set => _speedRatio = Math.Clamp(value, 0.84, 1.16);
    }

    /// <summary>
    /// Clears every buffered sample and the search state, but keeps SpeedRatio. The next block then
    /// starts over from the beginning of freshly read input.
    /// </summary>
    public void Reset()
    {
        _input.Clear();
        _output.Clear();
        _outputReadIndex = 0;
        _analysisPosition = 0;
        _hasPreviousTail = false;
        _sourceEnded = false;
        _finished = false;
        Array.Clear(_previousTail);
    }

    public int Read(float[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (offset < 0 || count < 0 || offset + count > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        // Only whole stereo frames are delivered. Example: a request for 1001 samples is served
        // with at most 1000.
        var sampleCount = count - (count % _channels);
        while (AvailableOutputSamples < sampleCount && !_finished)
        {
            if (!BuildNextBlock())
            {
                _finished = true;
                break;
            }
        }

        var toCopy = Math.Min(sampleCount, AvailableOutputSamples);
        if (toCopy > 0)
        {
            _output.CopyTo(_outputReadIndex, buffer, offset, toCopy);
            _outputReadIndex += toCopy;
        }

        // Zero-fills whatever part of the requested range was not delivered. The return value
        // still counts only real samples, and it reaches 0 once the stream has finished and the
        // output buffer is empty.
        if (toCopy < count)
        {
            Array.Clear(buffer, offset + toCopy, count - toCopy);
        }

        CompactOutputBuffer();
        return toCopy;
    }

    private int AvailableOutputSamples => _output.Count - _outputReadIndex;

    private bool BuildNextBlock()
    {
        var nominalFrame = Math.Max(0, (int)Math.Round(_analysisPosition));
        // Prefetches enough input to cover the whole search range plus a full window beyond it,
        // with two frames of slack.
        EnsureInputFrames(nominalFrame + SearchFrames + WindowFrames + 2);
        var availableFrames = _input.Count / _channels;
        if (availableFrames <= 0 || nominalFrame >= availableFrames)
        {
            return false;
        }

        // Taken when no tail is held, as after construction or Reset. The first hop is copied
        // unblended from frame 0, and the analysis position is set to one scaled hop.
        if (!_hasPreviousTail)
        {
            var framesToAppend = Math.Min(SynthesisHopFrames, availableFrames);
            AppendRawFrames(startFrame: 0, framesToAppend);
            PrepareTail(candidateFrame: 0, availableFrames);
            _analysisPosition = SynthesisHopFrames * _speedRatio;
            if (_sourceEnded && framesToAppend >= availableFrames)
            {
                _finished = true;
            }

            TrimInputBuffer();
            return framesToAppend > 0;
        }

        // Searches ±256 frames around the nominal position, clipped to the frames that are
        // available.
        var searchStart = Math.Max(0, nominalFrame - SearchFrames);
        var searchEnd = Math.Min(nominalFrame + SearchFrames, Math.Max(0, availableFrames - 1));
        var candidate = FindBestCandidate(searchStart, searchEnd, availableFrames);
        var remainingFrames = availableFrames - candidate;
        if (remainingFrames <= 0)
        {
            return false;
        }

        // Near the end of the input, fewer than a full hop of frames may remain, so the block is
        // shorter.
        var frames = Math.Min(SynthesisHopFrames, remainingFrames);
        AppendCrossfadedFrames(candidate, frames);
        PrepareTail(candidate, availableFrames);
        // The nominal position advances by the scaled hop on its own, so the input is read at the
        // speed ratio; the candidate only aligns this block.
        _analysisPosition += SynthesisHopFrames * _speedRatio;
        if (_sourceEnded && candidate + frames >= availableFrames)
        {
            _finished = true;
        }

        TrimInputBuffer();
        return frames > 0;
    }

    private void EnsureInputFrames(int requiredFrames)
    {
        while (!_sourceEnded && (_input.Count / _channels) < requiredFrames)
        {
            // Reads at least 1024 frames at a time. The source's return value counts samples, not
            // frames.
            var temp = new float[Math.Max(1024, requiredFrames - (_input.Count / _channels)) * _channels];
            var samplesRead = _source.Read(temp, 0, temp.Length);
            if (samplesRead <= 0)
            {
                _sourceEnded = true;
                return;
            }

            for (var i = 0; i < samplesRead; i++)
            {
                _input.Add(temp[i]);
            }
        }
    }

    private int FindBestCandidate(int startFrame, int endFrame, int availableFrames)
    {
        // Keeps a full 512-frame overlap after each candidate when enough input exists. The start
        // is pulled down if it would lie past the end.
        var maxCandidate = Math.Max(0, availableFrames - Math.Min(OverlapFrames, availableFrames));
        endFrame = Math.Min(endFrame, maxCandidate);
        startFrame = Math.Min(startFrame, endFrame);

        var best = startFrame;
        var bestScore = double.NegativeInfinity;
        // Only every second frame offset is tested, which halves the search cost. On equal scores
        // the earliest candidate is kept, and if no candidate scores above negative infinity the
        // search start is returned.
        for (var candidate = startFrame; candidate <= endFrame; candidate += 2)
        {
            var score = Correlation(candidate, availableFrames);
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        return best;
    }

    private double Correlation(int candidateFrame, int availableFrames)
    {
        // Returns negative infinity when 8 frames or fewer could be compared, so such candidates
        // lose to any real score.
        var frames = Math.Min(OverlapFrames, availableFrames - candidateFrame);
        if (frames <= 8)
        {
            return double.NegativeInfinity;
        }

        double dot = 0;
        double tailEnergy = 0;
        double inputEnergy = 0;
        for (var frame = 0; frame < frames; frame += 2)
        {
            var inputBase = (candidateFrame + frame) * _channels;
            var tailBase = frame * _channels;
            for (var channel = 0; channel < _channels; channel++)
            {
                var tail = _previousTail[tailBase + channel];
                var input = _input[inputBase + channel];
                dot += tail * input;
                tailEnergy += tail * tail;
                inputEnergy += input * input;
            }
        }

        // The normalised correlation ranges from -1 to 1. The tiny constant keeps the division
        // finite when either side is silent, which then scores 0.
        var denominator = Math.Sqrt(tailEnergy * inputEnergy) + 1e-12;
        return dot / denominator;
    }

    private void AppendRawFrames(int startFrame, int frameCount)
    {
        var start = startFrame * _channels;
        var count = frameCount * _channels;
        for (var i = 0; i < count; i++)
        {
            _output.Add(_input[start + i]);
        }
    }

    private void AppendCrossfadedFrames(int candidateFrame, int frameCount)
    {
        var crossfadeFrames = Math.Min(OverlapFrames, frameCount);
        for (var frame = 0; frame < crossfadeFrames; frame++)
        {
            // The fade weight never reaches 0 or 1. Example: with 512 frames, t runs from 1/513 to
            // 512/513.
            var t = (frame + 1) / (float)(crossfadeFrames + 1);
            var inputBase = (candidateFrame + frame) * _channels;
            var tailBase = frame * _channels;
            for (var channel = 0; channel < _channels; channel++)
            {
                var tail = _previousTail[tailBase + channel];
                var input = _input[inputBase + channel];
                _output.Add((tail * (1 - t)) + (input * t));
            }
        }

        for (var frame = crossfadeFrames; frame < frameCount; frame++)
        {
            var inputBase = (candidateFrame + frame) * _channels;
            for (var channel = 0; channel < _channels; channel++)
            {
                _output.Add(_input[inputBase + channel]);
            }
        }
    }

    private void PrepareTail(int candidateFrame, int availableFrames)
    {
        Array.Clear(_previousTail);
        // The tail is the input that naturally follows the hop just written. The next block
        // crossfades from it into the chosen candidate, so the splice continues the previous
        // segment.
        var tailStart = candidateFrame + SynthesisHopFrames;
        var tailFrames = Math.Min(OverlapFrames, Math.Max(0, availableFrames - tailStart));
        for (var frame = 0; frame < tailFrames; frame++)
        {
            var inputBase = (tailStart + frame) * _channels;
            var tailBase = frame * _channels;
            for (var channel = 0; channel < _channels; channel++)
            {
                _previousTail[tailBase + channel] = _input[inputBase + channel];
            }
        }

        // With no frames left to copy, no tail is kept, and the next block takes the unblended
        // branch.
        _hasPreviousTail = tailFrames > 0;
    }

    private void TrimInputBuffer()
    {
        var keepFrames = OverlapFrames + SearchFrames + 8;
        // Keeps 776 frames (512 + 256 + 8) before the analysis position so the next search still
        // has input to look at. Example: a position of 3000.4 removes 2224 frames and leaves
        // 776.4.
        var trimFrames = Math.Max(0, (int)Math.Floor(_analysisPosition) - keepFrames);
        if (trimFrames <= 0)
        {
            return;
        }

        var trimSamples = Math.Min(_input.Count, trimFrames * _channels);
        _input.RemoveRange(0, trimSamples);
        _analysisPosition -= trimSamples / _channels;
    }

    private void CompactOutputBuffer()
    {
        // Consumed output is removed only once 16,384 samples have been read, not on every Read
        // call.
        if (_outputReadIndex < 16_384)
        {
            return;
        }

        _output.RemoveRange(0, _outputReadIndex);
        _outputReadIndex = 0;
    }
}
