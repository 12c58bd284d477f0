/*
 * Applies a smoothed stereo equalizer curve to another sample provider, filtering each block in
 * place as it is read. SetProfile only stores target band gains and a target preamp; each Read
 * call moves the current values a step toward those targets and rebuilds the biquad coefficients
 * when a band moved noticeably. The source's samples pass in series through every band filter of
 * their channel and are then scaled by the preamp. One lock is shared by SetProfile, Reset and the
 * processing part of Read, so targets and filter state never change in the middle of a block.
 */
using NAudio.Wave;

namespace ZalreDor.Audio.Engine;

/// <summary>
/// Stereo-Equalizer direkt in der Deckgeschwindigkeit. Er arbeitet ohne Puffervorlauf, um Vorhören und Main nicht zu verschieben.
/// </summary>
internal sealed class AutoEqSampleProvider : ISampleProvider
{
    /// <summary>
    /// Bandwidth factor used by every band that is built as a peaking filter.
    /// </summary>
    private const double PeakQ = 0.82;

    private readonly ISampleProvider _source;
    /// <summary>
    /// Indexed as [channel, band]. Both channels get the same coefficients but keep separate delay
    /// state, so left and right never mix.
    /// </summary>
    private readonly Biquad[,] _filters = new Biquad[2, AutoEqProfileService.BandCount];
    /// <summary>
    /// Gains the filters are built from. Read moves them toward _targetGains, the values SetProfile
    /// asks for.
    /// </summary>
    private readonly double[] _currentGains = new double[AutoEqProfileService.BandCount];
    private readonly double[] _targetGains = new double[AutoEqProfileService.BandCount];
    private double _currentPreampDb;
    private double _targetPreampDb;
    /// <summary>
    /// Time constant of the glide toward the targets, in seconds. It applies until SetProfile
    /// supplies its own clamped value.
    /// </summary>
    private double _transitionSeconds = 1.5;
    private readonly object _gate = new();

    public AutoEqSampleProvider(ISampleProvider source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.WaveFormat.Channels != 2)
        {
            throw new ArgumentException("AutoEqSampleProvider erwartet Stereo-Audio.", nameof(source));
        }

        _source = source;
        WaveFormat = source.WaveFormat;
        for (var channel = 0; channel < 2; channel++)
        {
            for (var band = 0; band < AutoEqProfileService.BandCount; band++)
            {
                _filters[channel, band] = new Biquad();
            }
        }

        // All gains start at 0 dB, where every filter formula gives unity gain, so the stage is
        // flat until a profile is set.
        UpdateFilters();
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>Setzt Preamp und Bandkurve neu; die Änderung läuft im Audio-Thread weich aus.</summary>
    public void SetProfile(AutoEqProfile? profile, bool enabled, double transitionSeconds)
    {
        lock (_gate)
        {
            _transitionSeconds = Math.Clamp(transitionSeconds, 0.2, 5);
            for (var index = 0; index < AutoEqProfileService.BandCount; index++)
            {
                // A disabled stage, a null profile or a profile with fewer entries than bands
                // yields 0 dB for the affected bands, so the curve glides back to flat rather than
                // jumping.
                var gain = enabled && profile is not null && index < profile.BandGainsDb.Count
                    ? profile.BandGainsDb[index]
                    : 0;
                _targetGains[index] = Math.Clamp(gain, -6, 6);
            }

            // The preamp can only attenuate, from 0 to -6 dB. Band boosts are limited to +6 dB by
            // the clamp above.
            _targetPreampDb = enabled && profile is not null ? Math.Clamp(profile.PreampDb, -6, 0) : 0;
        }
    }

    /// <summary>Setzt die internen Filterzustände nach Backend-Neustart oder Synchronisation zurück.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            for (var channel = 0; channel < 2; channel++)
            {
                for (var band = 0; band < AutoEqProfileService.BandCount; band++)
                {
                    _filters[channel, band].Reset();
                }
            }
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // The source is read outside the lock. A result of zero or less is returned untouched, and
        // the gains do not move while no audio flows.
        var read = _source.Read(buffer, offset, count);
        if (read <= 0)
        {
            return read;
        }

        lock (_gate)
        {
            var frames = Math.Max(1, read / 2);
            var secondsPerBlock = frames / (double)WaveFormat.SampleRate;
            // The step size follows the block length, so the glide time does not depend on buffer
            // size. Example: 1024 samples at 48 kHz are 512 frames, or 0.01067 s; with 1.5 s,
            // blend = 1 - e^-0.00711, about 0.0071 of the remaining distance.
            var blend = 1 - Math.Exp(-(secondsPerBlock / _transitionSeconds));
            var coefficientsChanged = false;
            for (var index = 0; index < AutoEqProfileService.BandCount; index++)
            {
                var nextGain = _currentGains[index] + ((_targetGains[index] - _currentGains[index]) * blend);
                // Coefficients are only recomputed when a band moves by more than 0.0005 dB. Near
                // the target the steps fall below that, and the recalculation stops even though
                // the gains keep creeping closer.
                coefficientsChanged |= Math.Abs(nextGain - _currentGains[index]) > 0.0005;
                _currentGains[index] = nextGain;
            }

            _currentPreampDb += (_targetPreampDb - _currentPreampDb) * blend;

            if (coefficientsChanged)
            {
                UpdateFilters();
            }

            // Converts the preamp from dB to a linear factor that is applied after all bands.
            // Example: -6 dB gives 10^-0.3, about 0.501.
            var preampScale = (float)Math.Pow(10.0, _currentPreampDb / 20.0);
            // The loop walks interleaved left/right pairs. If an odd number of samples was read,
            // the last one stays unfiltered.
            var end = offset + read - 1;
            for (var index = offset; index < end; index += 2)
            {
                var left = buffer[index];
                var right = buffer[index + 1];
                for (var band = 0; band < AutoEqProfileService.BandCount; band++)
                {
                    left = _filters[0, band].Process(left);
                    right = _filters[1, band].Process(right);
                }

                buffer[index] = left * preampScale;
                buffer[index + 1] = right * preampScale;
            }
        }

        return read;
    }

    private void UpdateFilters()
    {
        var sampleRate = WaveFormat.SampleRate;
        for (var band = 0; band < AutoEqProfileService.BandCount; band++)
        {
            // Keeps each centre frequency below 0.44 of the sample rate, which is under Nyquist.
            // Example: at 44.1 kHz the cap is 19,404 Hz.
            var frequency = Math.Min(AutoEqProfileService.BandCentersHz[band], sampleRate * 0.44);
            // The first band is a low shelf, band 7 is a high shelf, and every other index is a
            // peaking filter.
            var coefficients = band switch
            {
                0 => Coefficients.LowShelf(sampleRate, frequency, _currentGains[band]),
                7 => Coefficients.HighShelf(sampleRate, frequency, _currentGains[band]),
                _ => Coefficients.Peaking(sampleRate, frequency, PeakQ, _currentGains[band])
            };
            _filters[0, band].SetCoefficients(coefficients);
            _filters[1, band].SetCoefficients(coefficients);
        }
    }

    private readonly record struct Coefficients(double B0, double B1, double B2, double A1, double A2)
    {
        public static Coefficients Peaking(double sampleRate, double frequency, double q, double gainDb)
        {
            // The amplitude is the square root of the linear gain. Example: +6 dB gives 10^0.15,
            // about 1.41.
            var amplitude = Math.Pow(10.0, gainDb / 40.0);
            var omega = 2.0 * Math.PI * frequency / sampleRate;
            var cos = Math.Cos(omega);
            var alpha = Math.Sin(omega) / (2.0 * q);
            return Normalize(
                1.0 + alpha * amplitude,
                -2.0 * cos,
                1.0 - alpha * amplitude,
                1.0 + alpha / amplitude,
                -2.0 * cos,
                1.0 - alpha / amplitude);
        }

        public static Coefficients LowShelf(double sampleRate, double frequency, double gainDb)
        {
            var amplitude = Math.Pow(10.0, gainDb / 40.0);
            var omega = 2.0 * Math.PI * frequency / sampleRate;
            var cos = Math.Cos(omega);
            // A fixed sqrt(2) scaling sets the slope of the shelf. No Q parameter is taken here.
            var alpha = (Math.Sin(omega) / 2.0) * Math.Sqrt(2.0);
            var beta = 2.0 * Math.Sqrt(amplitude) * alpha;
            return Normalize(
                amplitude * ((amplitude + 1.0) - ((amplitude - 1.0) * cos) + beta),
                2.0 * amplitude * ((amplitude - 1.0) - ((amplitude + 1.0) * cos)),
                amplitude * ((amplitude + 1.0) - ((amplitude - 1.0) * cos) - beta),
                (amplitude + 1.0) + ((amplitude - 1.0) * cos) + beta,
                -2.0 * ((amplitude - 1.0) + ((amplitude + 1.0) * cos)),
                (amplitude + 1.0) + ((amplitude - 1.0) * cos) - beta);
        }

        public static Coefficients HighShelf(double sampleRate, double frequency, double gainDb)
        {
            var amplitude = Math.Pow(10.0, gainDb / 40.0);
            var omega = 2.0 * Math.PI * frequency / sampleRate;
            var cos = Math.Cos(omega);
            var alpha = (Math.Sin(omega) / 2.0) * Math.Sqrt(2.0);
            var beta = 2.0 * Math.Sqrt(amplitude) * alpha;
            return Normalize(
                amplitude * ((amplitude + 1.0) + ((amplitude - 1.0) * cos) + beta),
                -2.0 * amplitude * ((amplitude - 1.0) + ((amplitude + 1.0) * cos)),
                amplitude * ((amplitude + 1.0) + ((amplitude - 1.0) * cos) - beta),
                (amplitude + 1.0) - ((amplitude - 1.0) * cos) + beta,
                2.0 * ((amplitude - 1.0) - ((amplitude + 1.0) * cos)),
                (amplitude + 1.0) - ((amplitude - 1.0) * cos) - beta);
        }

        /// <summary>
        /// Dividing by a0 makes the leading feedback coefficient 1, so it needs no storage.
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
    /// Second-order IIR section in transposed direct form II. Its two state values carry the
    /// filter's memory from one sample to the next and from one block to the next.
    /// </summary>
    private sealed class Biquad
    {
        /// <summary>
        /// With b0 = 1 and every other coefficient 0, a new filter passes samples through
        /// unchanged.
        /// </summary>
        private double _b0 = 1;
        private double _b1;
        private double _b2;
        private double _a1;
        private double _a2;
        private double _z1;
        private double _z2;

        public void SetCoefficients(Coefficients coefficients)
        {
            _b0 = coefficients.B0;
            _b1 = coefficients.B1;
            _b2 = coefficients.B2;
            _a1 = coefficients.A1;
            _a2 = coefficients.A2;
        }

        public float Process(float input)
        {
            var output = (_b0 * input) + _z1;
            _z1 = (_b1 * input) - (_a1 * output) + _z2;
            _z2 = (_b2 * input) - (_a2 * output);
            return (float)output;
        }

        /// <summary>
        /// Clears only the delay state. The coefficients stay as they are.
        /// </summary>
        public void Reset()
        {
            _z1 = 0;
            _z2 = 0;
        }
    }
}
