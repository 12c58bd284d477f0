/*
 * Filters a stereo source in place through a fixed low-shelf, mid-peaking and high-shelf chain,
 * with separate filter state for each channel. SetGains clamps the three gains and rebuilds the
 * coefficients at once under the lock shared with Read and Reset. Read fetches the source block
 * first and then runs every left/right pair through the three filters in series.
 */
using NAudio.Wave;

namespace ZalreDor.Audio.Engine;

/// <summary>
/// Vollständige Stereo-3-Band-EQ-Stufe (Low / Mid / High) mit RBJ-Biquad-Filtern.
/// </summary>
/// <remarks>
/// Low-Shelf bei 150 Hz, Mid-Peaking bei 1 kHz (Q=0.9), High-Shelf bei 8 kHz.
/// Latenzfrei: keine Pufferung, reines Biquad pro Sample sowie Channel.
/// </remarks>
internal sealed class ThreeBandEqSampleProvider : ISampleProvider
{
    private const double LowFrequency = 150;
    private const double MidFrequency = 1000;
    private const double HighFrequency = 8000;
    private const double MidQ = 0.9;

    private readonly ISampleProvider _source;
    private readonly object _gate = new();
    private readonly Biquad _lowLeft = new();
    private readonly Biquad _lowRight = new();
    private readonly Biquad _midLeft = new();
    private readonly Biquad _midRight = new();
    private readonly Biquad _highLeft = new();
    private readonly Biquad _highRight = new();
    private double _lowDb;
    private double _midDb;
    private double _highDb;

    public ThreeBandEqSampleProvider(ISampleProvider source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.WaveFormat.Channels != 2)
        {
            throw new ArgumentException("ThreeBandEqSampleProvider erwartet Stereo-Audio.", nameof(source));
        }

        _source = source;
        WaveFormat = source.WaveFormat;
        UpdateFilters();
    }

    public WaveFormat WaveFormat { get; }

    public void SetGains(double lowDb, double midDb, double highDb)
    {
        lock (_gate)
        {
            // Cuts of up to 24 dB are allowed, but boosts are limited to 6 dB. The new
            // coefficients take effect from the next processed block, without any smoothing.
            _lowDb = Math.Clamp(lowDb, -24, 6);
            _midDb = Math.Clamp(midDb, -24, 6);
            _highDb = Math.Clamp(highDb, -24, 6);
            UpdateFilters();
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _lowLeft.Reset();
            _lowRight.Reset();
            _midLeft.Reset();
            _midRight.Reset();
            _highLeft.Reset();
            _highRight.Reset();
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // The source is read outside the lock. The lock is held only while filtering, so SetGains
        // cannot replace coefficients halfway through a block.
        var read = _source.Read(buffer, offset, count);
        lock (_gate)
        {
            // Processes interleaved pairs. A zero or negative read count skips the loop, and an
            // odd trailing sample stays unfiltered.
            var end = offset + read - 1;
            for (var index = offset; index < end; index += 2)
            {
                // Each channel passes through low, then mid, then high, and every filter keeps its
                // own state.
                var left = _lowLeft.Process(buffer[index]);
                left = _midLeft.Process(left);
                buffer[index] = _highLeft.Process(left);

                var right = _lowRight.Process(buffer[index + 1]);
                right = _midRight.Process(right);
                buffer[index + 1] = _highRight.Process(right);
            }
        }

        return read;
    }

    /// <summary>
    /// Both channels of a band share one coefficient set. Only their delay states differ.
    /// </summary>
    private void UpdateFilters()
    {
        var sampleRate = WaveFormat.SampleRate;
        var low = Coefficients.LowShelf(sampleRate, LowFrequency, _lowDb);
        var mid = Coefficients.Peaking(sampleRate, MidFrequency, MidQ, _midDb);
        var high = Coefficients.HighShelf(sampleRate, HighFrequency, _highDb);
        _lowLeft.SetCoefficients(low);
        _lowRight.SetCoefficients(low);
        _midLeft.SetCoefficients(mid);
        _midRight.SetCoefficients(mid);
        _highLeft.SetCoefficients(high);
        _highRight.SetCoefficients(high);
    }

    private readonly record struct Coefficients(
        double B0,
        double B1,
        double B2,
        double A1,
        double A2)
    {
        public static Coefficients Peaking(double sampleRate, double frequency, double q, double gainDb)
        {
            // The amplitude is the square root of the linear gain. At 0 dB it is 1, the numerator
            // and denominator match, and the band is flat.
            var amplitude = Math.Pow(10.0, gainDb / 40.0);
            var omega = (2.0 * Math.PI * frequency) / sampleRate;
            var cos = Math.Cos(omega);
            var alpha = Math.Sin(omega) / (2.0 * q);
            var b0 = 1.0 + (alpha * amplitude);
            var b1 = -2.0 * cos;
            var b2 = 1.0 - (alpha * amplitude);
            var a0 = 1.0 + (alpha / amplitude);
            var a1 = -2.0 * cos;
            var a2 = 1.0 - (alpha / amplitude);
            return Normalize(b0, b1, b2, a0, a1, a2);
        }

        public static Coefficients LowShelf(double sampleRate, double frequency, double gainDb)
        {
            var amplitude = Math.Pow(10.0, gainDb / 40.0);
            var omega = (2.0 * Math.PI * frequency) / sampleRate;
            var cos = Math.Cos(omega);
            // A fixed sqrt(2) scaling sets the shelf slope. Example: at 150 Hz and 44.1 kHz, omega
            // is about 0.0214 rad.
            var alpha = (Math.Sin(omega) / 2.0) * Math.Sqrt(2.0);
            var beta = 2.0 * Math.Sqrt(amplitude) * alpha;
            var b0 = amplitude * ((amplitude + 1.0) - ((amplitude - 1.0) * cos) + beta);
            var b1 = 2.0 * amplitude * ((amplitude - 1.0) - ((amplitude + 1.0) * cos));
            var b2 = amplitude * ((amplitude + 1.0) - ((amplitude - 1.0) * cos) - beta);
            var a0 = (amplitude + 1.0) + ((amplitude - 1.0) * cos) + beta;
            var a1 = -2.0 * ((amplitude - 1.0) + ((amplitude + 1.0) * cos));
            var a2 = (amplitude + 1.0) + ((amplitude - 1.0) * cos) - beta;
            return Normalize(b0, b1, b2, a0, a1, a2);
        }

        public static Coefficients HighShelf(double sampleRate, double frequency, double gainDb)
        {
            var amplitude = Math.Pow(10.0, gainDb / 40.0);
            var omega = (2.0 * Math.PI * frequency) / sampleRate;
            var cos = Math.Cos(omega);
            var alpha = (Math.Sin(omega) / 2.0) * Math.Sqrt(2.0);
            var beta = 2.0 * Math.Sqrt(amplitude) * alpha;
            var b0 = amplitude * ((amplitude + 1.0) + ((amplitude - 1.0) * cos) + beta);
            var b1 = -2.0 * amplitude * ((amplitude - 1.0) + ((amplitude + 1.0) * cos));
            var b2 = amplitude * ((amplitude + 1.0) + ((amplitude - 1.0) * cos) - beta);
            var a0 = (amplitude + 1.0) - ((amplitude - 1.0) * cos) + beta;
            var a1 = 2.0 * ((amplitude - 1.0) - ((amplitude + 1.0) * cos));
            var a2 = (amplitude + 1.0) - ((amplitude - 1.0) * cos) - beta;
            return Normalize(b0, b1, b2, a0, a1, a2);
        }

        /// <summary>
        /// Dividing by a0 normalises the leading feedback coefficient to 1, so the filter stores
        /// only five values.
        /// </summary>
        private static Coefficients Normalize(
            double b0,
            double b1,
            double b2,
            double a0,
            double a1,
            double a2) => new(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
    }

    /// <summary>
    /// Second-order IIR section in transposed direct form II. Its state survives between Read calls
    /// so the blocks join seamlessly.
    /// </summary>
    private sealed class Biquad
    {
        /// <summary>
        /// Until coefficients are set, a filter passes samples through unchanged.
        /// </summary>
        private double _b0 = 1;
        private double _b1;
        private double _b2;
        private double _a1;
        private double _a2;
        private double _z1;
        private double _z2;

        public void SetCoefficients(Coefficients c)
        {
            _b0 = c.B0;
            _b1 = c.B1;
            _b2 = c.B2;
            _a1 = c.A1;
            _a2 = c.A2;
        }

        public float Process(float input)
        {
            // The output uses the current input plus stored state. The state is then updated from
            // both input and output for the next two samples.
            var output = (_b0 * input) + _z1;
            _z1 = (_b1 * input) - (_a1 * output) + _z2;
            _z2 = (_b2 * input) - (_a2 * output);
            return (float)output;
        }

        /// <summary>
        /// Only the delay state is cleared. The coefficients and gains stay as they are.
        /// </summary>
        public void Reset()
        {
            _z1 = 0;
            _z2 = 0;
        }
    }
}
