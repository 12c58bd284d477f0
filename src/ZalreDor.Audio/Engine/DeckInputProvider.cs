/*
 * Drives one deck from either a single file or a six-stem set. It builds a master source graph
 * and, while cue is on, a second independent graph for the headphones; each graph feeds an auto-EQ
 * stage and then a three-band EQ. Two tap providers expose these paths and forward every read into
 * a shared Read, which applies gain, records the master peak and advances the playback position.
 * One lock serializes control calls and buffer fills. Tempo, key lock, EQ, auto-EQ and stem gains
 * are kept in fields and reapplied whenever graphs are rebuilt on load, on a key-lock change or
 * when cue is enabled.
 */
using ZalreDor.Core.Models;
using NAudio.Wave;

namespace ZalreDor.Audio.Engine;

/// <summary>
/// Natives Master-Deck mit optionalem 6-Stem-Pfad und getrenntem Kopfhörer-Tap.
/// Stem-Lautstärken werden in jedem neuen Audiographen erneut angelegt.
/// </summary>
internal sealed class DeckInputProvider : IDisposable
{
    /// <summary>
    /// Guards all deck state, so a rebuild that swaps graphs cannot overlap a read from either tap.
    /// </summary>
    private readonly object _gate = new();
    private readonly WaveFormat _outputFormat;
    /// <summary>
    /// Holds one entry per StemKind, starting at 1.0, so graphs created later by CreateStems
    /// receive the current values.
    /// </summary>
    private readonly Dictionary<StemKind, double> _stemGains =
        Enum.GetValues<StemKind>().ToDictionary(kind => kind, _ => 1.0d);

    private DeckSourceGraph? _masterGraph;
    private DeckSourceGraph? _headphonesGraph;
    private ISampleProvider? _masterSource;
    private ISampleProvider? _headphonesSource;
    private AutoEqSampleProvider? _masterAutoEq;
    private AutoEqSampleProvider? _headphonesAutoEq;
    private ThreeBandEqSampleProvider? _masterEq;
    private ThreeBandEqSampleProvider? _headphonesEq;
    private string? _filePath;
    private StemPlaybackSet? _stemSet;
    private bool _isPlaying;
    private bool _headphonesCueEnabled;
    private bool _keyLockEnabled;
    private double _tempoPercent;
    private double _lowEqDb;
    private double _midEqDb;
    private double _highEqDb;
    private bool _autoEqEnabled;
    /// <summary>
    /// Loudness factor passed to Load; it multiplies into both the master gain and the headphones
    /// gain.
    /// </summary>
    private double _normalizationGain = 1.0d;
    /// <summary>
    /// Absolute peak of the last master buffer after gain, or 0 while the deck outputs silence.
    /// </summary>
    private double _lastMasterPeak;
    private AutoEqProfile _autoEqProfile = AutoEqProfile.Flat("keine Korrektur erforderlich");
    private double _autoEqTransitionSeconds = 1.5d;
    /// <summary>
    /// Advanced only by master reads and set by seeks and rebuilds; new headphones paths start at
    /// this point.
    /// </summary>
    private TimeSpan _playbackPosition;

    public double UserGain { get; set; } = 1.0d;
    public double CrossfadeGain { get; set; } = 1.0d;
    public double HeadphonesGain { get; set; } = 1.0d;

    public DeckInputProvider(WaveFormat outputFormat)
    {
        _outputFormat = outputFormat;
        // The taps are created once and stay valid across loads; each forwards to Read with a flag
        // that selects its path.
        MasterProvider = new DeckTapProvider(this, headphones: false);
        HeadphonesProvider = new DeckTapProvider(this, headphones: true);
    }

    public ISampleProvider MasterProvider { get; }
    public ISampleProvider HeadphonesProvider { get; }

    public bool HeadphonesCueEnabled
    {
        get { lock (_gate) return _headphonesCueEnabled; }
        set
        {
            lock (_gate)
            {
                if (_headphonesCueEnabled == value)
                    return;

                // Turning cue off tears down the second graph at once, so it stops decoding.
                if (!value)
                {
                    _headphonesCueEnabled = false;
                    DisposeHeadphonesPath();
                    return;
                }

                try
                {
                    // Builds the second graph at the current master position. With nothing loaded,
                    // no source is built and the flag stays false.
                    BuildHeadphonesPath(_playbackPosition);
                    _headphonesCueEnabled = _headphonesSource is not null;
                }
                catch (Exception ex) when (AudioDecodeSafety.IsRecoverable(ex))
                {
                    _headphonesCueEnabled = false;
                    DisposeHeadphonesPath();
                    AudioDecodeSafety.Report(
                        "Deck-Kopfhörerpfad konnte nicht geöffnet werden",
                        _filePath ?? (_stemSet is null ? "unbekannte Deckquelle" : "6-Stem-Wiedergabe"),
                        ex);
                }
            }
        }
    }

    public bool HasStems { get { lock (_gate) return _stemSet is not null; } }
    public double LastMasterPeak { get { lock (_gate) return _lastMasterPeak; } }
    /// <summary>
    /// Same factor Read applies to master samples. For example, user 1.5 × crossfade 1 ×
    /// normalization 3 gives 4.5, which is clamped to 4.
    /// </summary>
    public double EffectiveMasterGain { get { lock (_gate) return Math.Clamp(UserGain * CrossfadeGain * _normalizationGain, 0d, 4d); } }

    public bool KeyLockEnabled
    {
        get { lock (_gate) return _keyLockEnabled; }
        set
        {
            lock (_gate)
            {
                if (_keyLockEnabled == value)
                    return;
                // Key lock is fixed when a graph is created, so a change rebuilds both paths at
                // the current position.
                _keyLockEnabled = value;
                if (_filePath is not null || _stemSet is not null)
                    RebuildSources(_playbackPosition);
            }
        }
    }

    public double TempoPercent
    {
        get { lock (_gate) return _tempoPercent; }
        set
        {
            lock (_gate)
            {
                // ±16 % gives a speed ratio of 0.84 to 1.16; existing graphs take the new ratio
                // directly, without a rebuild.
                _tempoPercent = Math.Clamp(value, -16d, 16d);
                ApplyTempoRatio();
            }
        }
    }

    public void SetEq(double lowDb, double midDb, double highDb)
    {
        lock (_gate)
        {
            // Values are clamped to −24..+6 dB and stored, so chains built later start with the
            // same settings.
            _lowEqDb = Math.Clamp(lowDb, -24d, 6d);
            _midEqDb = Math.Clamp(midDb, -24d, 6d);
            _highEqDb = Math.Clamp(highDb, -24d, 6d);
            _masterEq?.SetGains(_lowEqDb, _midEqDb, _highEqDb);
            _headphonesEq?.SetGains(_lowEqDb, _midEqDb, _highEqDb);
        }
    }

    public void SetAutoEq(AutoEqProfile profile, bool enabled, double transitionSeconds)
    {
        lock (_gate)
        {
            // A null profile falls back to flat, and the transition time is clamped to 0.2–5 s.
            _autoEqProfile = profile ?? AutoEqProfile.Flat("keine Korrektur erforderlich");
            _autoEqEnabled = enabled;
            _autoEqTransitionSeconds = Math.Clamp(transitionSeconds, 0.2d, 5d);
            _masterAutoEq?.SetProfile(_autoEqProfile, _autoEqEnabled, _autoEqTransitionSeconds);
            _headphonesAutoEq?.SetProfile(_autoEqProfile, _autoEqEnabled, _autoEqTransitionSeconds);
        }
    }

    public void SetStemGain(StemKind kind, double gain)
    {
        lock (_gate)
        {
            // The gain is clamped to 0..4 and stored even when no graph is loaded; live graphs are
            // updated in place.
            gain = Math.Clamp(gain, 0d, 4d);
            _stemGains[kind] = gain;
            _masterGraph?.SetStemGain(kind, gain);
            _headphonesGraph?.SetStemGain(kind, gain);
        }
    }

    public double GetStemGain(StemKind kind)
    {
        lock (_gate)
            return _stemGains.TryGetValue(kind, out var gain) ? gain : 1d;
    }

    public bool IsPlaying { get { lock (_gate) return _isPlaying; } }
    public TimeSpan Position { get { lock (_gate) return _playbackPosition; } }
    /// <summary>
    /// Zero when nothing is loaded.
    /// </summary>
    public TimeSpan Duration { get { lock (_gate) return _masterGraph?.Duration ?? TimeSpan.Zero; } }

    public void Load(string filePath, double normalizationGain)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        lock (_gate)
        {
            // Kept so that a track that cannot be opened leaves the loaded one as it was.
            var previous = (_filePath, _stemSet, _normalizationGain, _isPlaying, _playbackPosition, Gains: _stemGains.ToDictionary());
            // Fields are set before the rebuild because CreateGraph reads them.
            _filePath = filePath;
            _stemSet = null;
            _normalizationGain = normalizationGain;
            // Stem gains return to unity on every load.
            ResetStemGainsCore();
            _isPlaying = false;
            _playbackPosition = TimeSpan.Zero;
            try
            {
                // The old graphs are replaced only after the new ones open. On failure, the
                // rollback below therefore restores fields that still match the graphs in place.
                RebuildSources(TimeSpan.Zero);
            }
            catch
            {
                (_filePath, _stemSet, _normalizationGain, _isPlaying, _playbackPosition, _) = previous;
                // Gains are copied back into the existing dictionary.
                foreach (var (kind, gain) in previous.Gains) _stemGains[kind] = gain;
                throw;
            }
        }
    }

    public void Load(StemPlaybackSet stemSet, double normalizationGain)
    {
        ArgumentNullException.ThrowIfNull(stemSet);
        // Checked before taking the lock, so a partial set leaves the deck unchanged.
        if (!stemSet.HasAllSixStems)
            throw new InvalidOperationException("Für die Stem-Wiedergabe werden alle sechs Spuren benötigt.");

        lock (_gate)
        {
            // Kept so that a track that cannot be opened leaves the loaded one as it was.
            var previous = (_filePath, _stemSet, _normalizationGain, _isPlaying, _playbackPosition, Gains: _stemGains.ToDictionary());
            // A null file path makes CreateGraph take the stem branch.
            _filePath = null;
            _stemSet = stemSet;
            _normalizationGain = normalizationGain;
            ResetStemGainsCore();
            _isPlaying = false;
            _playbackPosition = TimeSpan.Zero;
            try
            {
                RebuildSources(TimeSpan.Zero);
            }
            catch
            {
                (_filePath, _stemSet, _normalizationGain, _isPlaying, _playbackPosition, _) = previous;
                foreach (var (kind, gain) in previous.Gains) _stemGains[kind] = gain;
                throw;
            }
        }
    }

    private void ResetStemGainsCore()
    {
        foreach (var kind in Enum.GetValues<StemKind>())
            _stemGains[kind] = 1d;
    }

    private DeckSourceGraph CreateGraph(double ratio)
    {
        return _stemSet is null
            ? DeckSourceGraph.CreateSingle(_filePath!, _outputFormat, _keyLockEnabled, ratio)
            : DeckSourceGraph.CreateStems(_stemSet, _outputFormat, _keyLockEnabled, ratio, _stemGains);
    }

    /// <summary>
    /// The processing order is graph source, then auto-EQ, then three-band EQ; the EQ output is
    /// what the tap reads. Both stages start with the stored settings.
    /// </summary>
    private (AutoEqSampleProvider AutoEq, ThreeBandEqSampleProvider Eq, ISampleProvider Source) BuildProcessingChain(DeckSourceGraph graph)
    {
        var autoEq = new AutoEqSampleProvider(graph.Source);
        autoEq.SetProfile(_autoEqProfile, _autoEqEnabled, _autoEqTransitionSeconds);
        var eq = new ThreeBandEqSampleProvider(autoEq);
        eq.SetGains(_lowEqDb, _midEqDb, _highEqDb);
        return (autoEq, eq, eq);
    }

    private void RebuildSources(TimeSpan position)
    {
        // With nothing loaded, whatever graphs exist are kept.
        if (_filePath is null && _stemSet is null)
            return;

        // Converts tempo percent to a speed ratio; for example, +8 gives 1.08.
        var ratio = 1.0d + (_tempoPercent / 100d);
        DeckSourceGraph? master = null;
        DeckSourceGraph? headphones = null;
        try
        {
            master = CreateGraph(ratio);
            // Positions up to 2 ms count as the start and skip the seek.
            if (position > TimeSpan.FromMilliseconds(2)) master.Seek(position);
            var masterChain = BuildProcessingChain(master);

            AutoEqSampleProvider? headphonesAutoEq = null;
            ThreeBandEqSampleProvider? headphonesEq = null;
            ISampleProvider? headphonesSource = null;
            // The headphones graph is built only while cue is on, from the same stored settings,
            // so both paths play the same material at the same point.
            if (_headphonesCueEnabled)
            {
                headphones = CreateGraph(ratio);
                if (position > TimeSpan.FromMilliseconds(2)) headphones.Seek(position);
                var headphonesChain = BuildProcessingChain(headphones);
                headphonesAutoEq = headphonesChain.AutoEq;
                headphonesEq = headphonesChain.Eq;
                headphonesSource = headphonesChain.Source;
            }

            // The swap happens only after every new part exists; the old graphs are disposed
            // afterwards.
            var oldMasterGraph = _masterGraph;
            var oldHeadphonesGraph = _headphonesGraph;

            _masterGraph = master;
            _masterAutoEq = masterChain.AutoEq;
            _masterEq = masterChain.Eq;
            _masterSource = masterChain.Source;
            _headphonesGraph = headphones;
            _headphonesAutoEq = headphonesAutoEq;
            _headphonesEq = headphonesEq;
            _headphonesSource = headphonesSource;
            _playbackPosition = position;
            // Nulling the locals hands ownership to the fields, so the finally block does not
            // dispose them.
            master = null;
            headphones = null;

            oldMasterGraph?.Dispose();
            oldHeadphonesGraph?.Dispose();
        }
        finally
        {
            // The locals are non-null here only if creation or seeking failed. The half-built
            // graphs are disposed and the exception propagates.
            master?.Dispose();
            headphones?.Dispose();
        }
    }

    private void BuildHeadphonesPath(TimeSpan position)
    {
        if (_filePath is null && _stemSet is null)
            return;

        var ratio = 1.0d + (_tempoPercent / 100d);
        DeckSourceGraph? graph = null;
        try
        {
            graph = CreateGraph(ratio);
            if (position > TimeSpan.FromMilliseconds(2)) graph.Seek(position);
            var chain = BuildProcessingChain(graph);
            // The old headphones path is dropped only once the new graph and chain are ready.
            DisposeHeadphonesPath();
            _headphonesGraph = graph;
            _headphonesAutoEq = chain.AutoEq;
            _headphonesEq = chain.Eq;
            _headphonesSource = chain.Source;
            graph = null;
        }
        finally
        {
            graph?.Dispose();
        }
    }

    private void DisposeHeadphonesPath()
    {
        // References are cleared before the graph is disposed, so Read sees a null source and
        // outputs silence.
        _headphonesSource = null;
        _headphonesAutoEq = null;
        _headphonesEq = null;
        _headphonesGraph?.Dispose();
        _headphonesGraph = null;
    }

    private void ApplyTempoRatio()
    {
        var ratio = 1.0d + (_tempoPercent / 100d);
        _masterGraph?.SetSpeedRatio(ratio);
        _headphonesGraph?.SetSpeedRatio(ratio);
    }

    /// <summary>
    /// Has no effect when nothing is loaded.
    /// </summary>
    public void Play() { lock (_gate) if (_masterSource is not null) _isPlaying = true; }
    public void Pause() { lock (_gate) _isPlaying = false; }

    public void CueToStart()
    {
        lock (_gate)
        {
            // Stops playback and moves both graphs to zero.
            _isPlaying = false;
            SetGraphTimes(TimeSpan.Zero);
        }
    }

    public void Seek(TimeSpan position)
    {
        lock (_gate)
        {
            if (_masterGraph is null)
                return;
            // The position is clamped to 0..Duration; for example, −3 s becomes 0.
            var clamped = position < TimeSpan.Zero ? TimeSpan.Zero : position > _masterGraph.Duration ? _masterGraph.Duration : position;
            SetGraphTimes(clamped);
        }
    }

    /// <summary>
    /// The caller holds the lock. Both graphs move together, and each EQ stage is reset along with
    /// the seek.
    /// </summary>
    private void SetGraphTimes(TimeSpan position)
    {
        _playbackPosition = position;
        _masterGraph?.Seek(position);
        _headphonesGraph?.Seek(position);
        _masterAutoEq?.Reset();
        _headphonesAutoEq?.Reset();
        _masterEq?.Reset();
        _headphonesEq?.Reset();
    }

    /// <summary>
    /// Called by both taps under the lock. It always returns count and fills any part not produced
    /// with silence.
    /// </summary>
    private int Read(float[] buffer, int offset, int count, bool headphones)
    {
        lock (_gate)
        {
            var source = headphones ? _headphonesSource : _masterSource;
            // Paused, unloaded or cue-off paths output silence; only the master path resets the
            // peak.
            if (!_isPlaying || source is null || (headphones && !_headphonesCueEnabled))
            {
                Array.Clear(buffer, offset, count);
                if (!headphones)
                    _lastMasterPeak = 0d;
                return count;
            }

            int read;
            try
            {
                read = source.Read(buffer, offset, count);
            }
            catch (Exception ex) when (AudioDecodeSafety.IsRecoverable(ex))
            {
                var sourceName = _filePath ?? (_stemSet is null ? "unbekannte Deckquelle" : "6-Stem-Wiedergabe");
                AudioDecodeSafety.Report(headphones ? "Deck-Kopfhörerpfad" : "Deck-Masterpfad", sourceName, ex);
                Array.Clear(buffer, offset, count);
                if (headphones)
                {
                    _headphonesCueEnabled = false;
                    DisposeHeadphonesPath();
                }
                else
                {
                    _isPlaying = false;
                    _lastMasterPeak = 0d;
                }
                return count;
            }
            // Headphones use HeadphonesGain in place of user × crossfade. Either factor is
            // multiplied by normalization and clamped to 0..4.
            var gain = (float)Math.Clamp((headphones ? HeadphonesGain : UserGain * CrossfadeGain) * _normalizationGain, 0d, 4d);
            var peak = 0d;

            for (var index = offset; index < offset + read; index++)
            {
                buffer[index] *= gain;
                if (!headphones)
                    peak = Math.Max(peak, Math.Abs(buffer[index]));
            }

            if (!headphones)
            {
                _lastMasterPeak = peak;
                // Converts samples read to output time scaled by tempo. For example, 1024 stereo
                // samples at 48000 Hz with +8 % give 512 frames and 512/48000 × 1.08 = 0.01152 s.
                var frames = read / Math.Max(1, _outputFormat.Channels);
                var seconds = frames / (double)_outputFormat.SampleRate * (1d + (_tempoPercent / 100d));
                var graphDuration = _masterGraph?.Duration ?? TimeSpan.Zero;
                var nextPosition = _playbackPosition + TimeSpan.FromSeconds(seconds);
                // When Duration is known, the position stops at Duration instead of passing it.
                _playbackPosition = graphDuration > TimeSpan.Zero && nextPosition > graphDuration
                    ? graphDuration
                    : nextPosition;
            }

            // A short read means the source ended; only the master path stops playback.
            if (read < count)
            {
                Array.Clear(buffer, offset + read, count - read);
                if (!headphones)
                    _isPlaying = false;
            }
            return count;
        }
    }

    /// <summary>
    /// Drops both paths and forgets the loaded source.
    /// </summary>
    private void DisposeGraphs()
    {
        _masterSource = null;
        _masterAutoEq = null;
        _masterEq = null;
        _masterGraph?.Dispose();
        _masterGraph = null;
        DisposeHeadphonesPath();
        _filePath = null;
        _stemSet = null;
        _playbackPosition = TimeSpan.Zero;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _isPlaying = false;
            DisposeGraphs();
        }
    }

    /// <summary>
    /// Both taps report the owner's output format.
    /// </summary>
    private sealed class DeckTapProvider(DeckInputProvider owner, bool headphones) : ISampleProvider
    {
        public WaveFormat WaveFormat => owner._outputFormat;
        public int Read(float[] buffer, int offset, int count) => owner.Read(buffer, offset, count, headphones);
    }
}
