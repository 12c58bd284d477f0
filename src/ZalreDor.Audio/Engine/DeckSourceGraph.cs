/*
 * Builds and owns the sample-provider chain for one deck, either from a single file or from one
 * reader per stem kind mixed together. Each input is brought to stereo at the output sample rate,
 * and the whole chain ends in one tempo provider exposed as Source. SetSpeedRatio, SetStemGain and
 * Seek adjust the chain in place, and Dispose releases the readers and clears Source.
 */
using ZalreDor.Core.Models;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ZalreDor.Audio.Engine;

internal sealed class DeckSourceGraph : IDisposable
{
    /// <summary>
    /// Readers and durations are index-aligned lists; index 0, the single file or the first stem
    /// kind, defines Duration.
    /// </summary>
    private readonly List<AudioFileReader> _readers = [];
    private readonly List<TimeSpan> _readerDurations = [];
    private readonly List<ITempoSampleProvider> _tempoProviders = [];
    private readonly Dictionary<StemKind, VolumeSampleProvider> _stemVolumes = [];
    private MixingSampleProvider? _stemMixer;
    /// <summary>
    /// Changed only by Seek and Dispose; reading from Source does not advance it.
    /// </summary>
    private TimeSpan _position;

    private DeckSourceGraph(WaveFormat outputFormat)
    {
        WaveFormat = outputFormat;
    }

    public WaveFormat WaveFormat { get; }
    public ISampleProvider? Source { get; private set; }
    public TimeSpan Position => _position;
    public TimeSpan Duration => _readerDurations.Count == 0 ? TimeSpan.Zero : _readerDurations[0];
    public bool HasStems => _stemVolumes.Count > 0;

    public static DeckSourceGraph CreateSingle(
        string filePath,
        WaveFormat outputFormat,
        bool keyLock,
        double speedRatio)
    {
        var graph = new DeckSourceGraph(outputFormat);
        // If any step fails, readers opened so far are disposed before the exception is rethrown.
        try
        {
            var reader = AudioReaderFactory.Open(filePath);
            graph._readers.Add(reader);
            graph._readerDurations.Add(reader.TotalTime);

            var prepared = PrepareSource(reader, outputFormat);
            var tempo = CreateTempoProvider(prepared, keyLock, speedRatio);
            graph._tempoProviders.Add(tempo);
            graph.Source = tempo;
            return graph;
        }
        catch
        {
            graph.Dispose();
            throw;
        }
    }

    public static DeckSourceGraph CreateStems(
        StemPlaybackSet stemSet,
        WaveFormat outputFormat,
        bool keyLock,
        double speedRatio,
        IReadOnlyDictionary<StemKind, double> stemGains)
    {
        ArgumentNullException.ThrowIfNull(stemSet);
        var graph = new DeckSourceGraph(outputFormat);
        try
        {
            // ReadFully = false lets the mix end once every stem has run out instead of padding
            // with silence forever. The mixer drops a stem that ends; Seek puts it back.
            var mixer = new MixingSampleProvider(outputFormat)
            {
                ReadFully = false
            };
            graph._stemMixer = mixer;

            // Every StemKind value must have an existing file; the first missing one throws and
            // the catch below disposes the readers already opened.
            foreach (var kind in Enum.GetValues<StemKind>())
            {
                var path = stemSet.GetPath(kind);
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    throw new FileNotFoundException($"Stem {kind} wurde nicht gefunden.", path);
                }

                var reader = AudioReaderFactory.Open(path);
                graph._readers.Add(reader);
                graph._readerDurations.Add(reader.TotalTime);

                var prepared = PrepareSource(reader, outputFormat);
                // A kind absent from stemGains plays at unity gain; gains are linear and clamped
                // to 0–4.
                var gain = stemGains.TryGetValue(kind, out var value) ? value : 1.0;
                var volume = new VolumeSampleProvider(prepared)
                {
                    Volume = (float)Math.Clamp(gain, 0.0, 4.0)
                };
                graph._stemVolumes[kind] = volume;
                mixer.AddMixerInput(volume);
            }

            // A single tempo provider after the mixer stretches all stems together.
            var tempo = CreateTempoProvider(mixer, keyLock, speedRatio);
            graph._tempoProviders.Add(tempo);
            graph.Source = tempo;
            return graph;
        }
        catch
        {
            graph.Dispose();
            throw;
        }
    }

    public void SetSpeedRatio(double ratio)
    {
        // Limited to ±16%, the same range the tempo providers apply to the ratio passed when the chain is built.
        ratio = Math.Clamp(ratio, 0.84, 1.16);
        foreach (var provider in _tempoProviders)
        {
            provider.SpeedRatio = ratio;
        }
    }

    public void SetStemGain(StemKind kind, double gain)
    {
        // Kinds without a stem volume, including every kind on a single-file graph, are ignored.
        if (_stemVolumes.TryGetValue(kind, out var provider))
        {
            provider.Volume = (float)Math.Clamp(gain, 0.0, 4.0);
        }
    }

    public void Seek(TimeSpan position)
    {
        for (var index = 0; index < _readers.Count; index++)
        {
            var reader = _readers[index];
            // Each reader is clamped to its own length, so a stem of 3:05 stays at 3:05 when the
            // deck seeks to 3:10.
            var duration = index < _readerDurations.Count ? _readerDurations[index] : Duration;
            var clamped = position < TimeSpan.Zero
                ? TimeSpan.Zero
                : position > duration
                    ? duration
                    : position;
            // Readers already within 2 ms of the target are not repositioned.
            if ((reader.CurrentTime - clamped).Duration() > TimeSpan.FromMilliseconds(2))
            {
                reader.CurrentTime = clamped;
            }
        }

        // Stems the mixer dropped after running out are added back so they play again from the new
        // position.
        foreach (var volume in _stemVolumes.Values)
        {
            if (_stemMixer is not null && !_stemMixer.MixerInputs.Contains(volume))
                _stemMixer.AddMixerInput(volume);
        }

        // The deck position is clamped to the first reader's duration, not to the longest stem.
        _position = position < TimeSpan.Zero
            ? TimeSpan.Zero
            : position > Duration
                ? Duration
                : position;
        // Clears tempo-provider state after the jump.
        ResetProcessing();
    }

    public void ResetProcessing()
    {
        foreach (var provider in _tempoProviders)
        {
            provider.Reset();
        }
    }

    private static ITempoSampleProvider CreateTempoProvider(
        ISampleProvider source,
        bool keyLock,
        double speedRatio)
    {
        // Key lock selects the provider that keeps pitch while changing tempo; otherwise speed
        // changes pitch too.
        ITempoSampleProvider provider = keyLock
            ? new TempoPreservingSampleProvider(source)
            : new VariableSpeedSampleProvider(source);
        provider.SpeedRatio = speedRatio;
        return provider;
    }

    private static ISampleProvider PrepareSource(AudioFileReader reader, WaveFormat outputFormat)
    {
        ISampleProvider provider = reader;
        // Mono is duplicated to stereo; anything other than one or two channels is rejected.
        if (provider.WaveFormat.Channels == 1)
        {
            provider = new MonoToStereoSampleProvider(provider);
        }
        else if (provider.WaveFormat.Channels != 2)
        {
            throw new NotSupportedException(
                $"{provider.WaveFormat.Channels} Audiokanäle werden derzeit nicht unterstützt.");
        }

        if (provider.WaveFormat.SampleRate != outputFormat.SampleRate)
        {
            provider = new WdlResamplingSampleProvider(provider, outputFormat.SampleRate);
        }

        return provider;
    }

    public void Dispose()
    {
        // Lists are emptied after disposal, so a second call disposes nothing again; Source is set
        // to null.
        _stemVolumes.Clear();
        _tempoProviders.Clear();
        foreach (var reader in _readers)
        {
            reader.Dispose();
        }

        _readers.Clear();
        _readerDurations.Clear();
        _position = TimeSpan.Zero;
        Source = null;
    }
}
