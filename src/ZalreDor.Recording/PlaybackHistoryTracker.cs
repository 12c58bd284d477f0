/*
 * Turns repeated per-deck samples into play-history entries. Callers report each deck's track,
 * audibility and gain through UpdateAsync; an ActivePlayback per deck adds up audible time and
 * gain-seconds between samples. Interim entries are written at checkpoint intervals, and a final
 * entry is written when the track or use override changes, when the deck falls silent or has no
 * track, or when a flush is requested. Interim and final writes share one EntryId, so a reader
 * that keeps the latest version per id, as PlayHistoryLogger does, sees one row per play. One
 * semaphore serializes every update and flush, including the awaited journal writes, while
 * AppendExternalAsync bypasses the deck state.
 */
using ZalreDor.Core.Contracts;
using ZalreDor.Core.Models;

namespace ZalreDor.Recording;

public sealed class PlaybackHistoryTracker
{
    /// <summary>
    /// Plays with less audible time than this are never written.
    /// </summary>
    private static readonly TimeSpan MinimumEntryDuration = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// At least this much audible time classifies a play as MainTrack, otherwise Teaser, unless a
    /// use override is set.
    /// </summary>
    private static readonly TimeSpan MainTrackThreshold = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Minimum time between interim writes of the same playback.
    /// </summary>
    private static readonly TimeSpan CheckpointInterval = TimeSpan.FromSeconds(5);
    private readonly IPlayHistoryLogger _logger;
    /// <summary>
    /// Held across awaited logger calls so that samples and flushes for all decks run one at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// At most one open playback per deck; a final flush removes it.
    /// </summary>
    private readonly Dictionary<DeckId, ActivePlayback> _active = [];

    public PlaybackHistoryTracker(IPlayHistoryLogger logger, Guid sessionId)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // An empty id is replaced by a fresh one, so callers should read SessionId rather than
        // reuse the id they passed.
        SessionId = sessionId == Guid.Empty ? Guid.NewGuid() : sessionId;
    }

    public Guid SessionId { get; }

    public async Task UpdateAsync(DeckId deck, TrackMetadata? track, bool isAudible, double masterGain, bool aiSelected, double tempoPercent = 0, double pitchPercent = 0, string? stemUsage = null, PlaybackUse? useOverride = null, DateTimeOffset? timestamp = null, CancellationToken cancellationToken = default)
    {
        // An explicit timestamp lets the caller drive time; out-of-order timestamps add no time,
        // because Accumulate ignores zero or negative gaps.
        var now = timestamp ?? DateTimeOffset.Now;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A different track id or a changed use override closes the open entry first;
            // Accumulate runs before the flush so the time up to now counts toward the old entry.
            if (_active.TryGetValue(deck, out var current) && (current.Track.Id != track?.Id || current.UseOverride != useOverride))
            {
                Accumulate(current, now);
                await FlushCoreAsync(deck, current, now, true, cancellationToken).ConfigureAwait(false);
                // Clearing current makes the code below start a new playback with a new EntryId.
                current = null;
            }

            // Silence or a missing track closes any open entry and starts nothing; if the block
            // above already closed it, current is null and nothing is written twice.
            if (track is null || !isAudible)
            {
                if (current is not null)
                {
                    Accumulate(current, now);
                    await FlushCoreAsync(deck, current, now, true, cancellationToken).ConfigureAwait(false);
                }
                return;
            }

            if (current is null)
            {
                // A new playback starts with zero audible time, which only grows from the next
                // sample: samples at 0 s, 1 s and 2 s count 2 s. Negative gain is clamped to 0.
                _active[deck] = new ActivePlayback(Guid.NewGuid(), track, now, now, now, Math.Max(0, masterGain), aiSelected, tempoPercent, pitchPercent, stemUsage, useOverride);
                return;
            }

            // Accumulate uses the previous LastGain for the elapsed interval, so the gain reported
            // now applies only from now until the next sample.
            Accumulate(current, now);
            current.LastSampleAt = now;
            current.LastGain = Math.Max(0, masterGain);
            current.MaxGain = Math.Max(current.MaxGain, current.LastGain);
            // Once any sample marks the play as AI-selected, it stays marked.
            current.AiSelected |= aiSelected;
            current.TempoPercent = tempoPercent;
            current.PitchPercent = pitchPercent;
            current.StemUsage = stemUsage;
            current.UseOverride = useOverride;

            // Both conditions are needed: with one-second samples starting at 0, the first interim
            // write comes at 5 s, provided at least 500 ms were audible.
            if (now - current.LastCheckpointAt >= CheckpointInterval && current.AudibleDuration >= MinimumEntryDuration)
            {
                // Passing false keeps the playback active under the same EntryId.
                await FlushCoreAsync(deck, current, now, false, cancellationToken).ConfigureAwait(false);
                current.LastCheckpointAt = now;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task AppendExternalAsync(TrackMetadata track, PlaybackUse use, DateTimeOffset startedAt, DateTimeOffset endedAt, TimeSpan audibleDuration, double averageMasterGain, double maxMasterGain, bool aiSelected, string source, string? stemUsage, double tempoPercent = 0, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(track);
        // Shorter external plays are dropped silently; the entries written here have no deck,
        // pitch 0, and are marked final.
        if (audibleDuration < MinimumEntryDuration) return;
        var entry = CreateEntry(Guid.NewGuid(), track, startedAt, endedAt, audibleDuration, use, null, averageMasterGain, maxMasterGain, aiSelected, tempoPercent, 0, stemUsage, source, isFinal: true);
        await _logger.AppendAsync(entry, cancellationToken).ConfigureAwait(false);
    }

    public async Task FlushDeckAsync(DeckId deck, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A deck with no open playback is a no-op.
            if (!_active.TryGetValue(deck, out var current)) return;
            var now = DateTimeOffset.Now;
            Accumulate(current, now);
            await FlushCoreAsync(deck, current, now, true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task FlushAllAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var now = DateTimeOffset.Now;
            // The dictionary is copied first because each final flush removes its deck while the
            // loop runs.
            foreach (var pair in _active.ToArray())
            {
                Accumulate(pair.Value, now);
                await FlushCoreAsync(pair.Key, pair.Value, now, true, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private static void Accumulate(ActivePlayback current, DateTimeOffset now)
    {
        var elapsed = now - current.LastSampleAt;
        if (elapsed <= TimeSpan.Zero) return;
        current.AudibleDuration += elapsed;
        // The gain is held over the whole interval: 0.8 for 2 s and then 0.4 for 3 s add 1.6 + 1.2
        // = 2.8 gain-seconds, which FlushCoreAsync averages over 5 s to 0.56.
        current.GainSeconds += current.LastGain * elapsed.TotalSeconds;
        current.MaxGain = Math.Max(current.MaxGain, current.LastGain);
        current.LastSampleAt = now;
    }

    private async Task FlushCoreAsync(DeckId deck, ActivePlayback current, DateTimeOffset endedAt, bool isFinal, CancellationToken cancellationToken)
    {
        // Below the minimum, a final flush drops the playback without writing anything, and an
        // interim flush just waits for more time.
        if (current.AudibleDuration < MinimumEntryDuration)
        {
            if (isFinal) _active.Remove(deck);
            return;
        }

        var average = current.AudibleDuration.TotalSeconds > 0 ? current.GainSeconds / current.AudibleDuration.TotalSeconds : current.LastGain;
        // The use is worked out from the total time at each flush, so an interim write at 5 s says
        // Teaser and a final one at 20 s says MainTrack; the later version replaces the earlier
        // one on reading.
        var use = current.UseOverride ?? (current.AudibleDuration >= MainTrackThreshold ? PlaybackUse.MainTrack : PlaybackUse.Teaser);
        var entry = CreateEntry(current.EntryId, current.Track, current.StartedAt, endedAt, current.AudibleDuration, use, deck, average, current.MaxGain, current.AiSelected, current.TempoPercent, current.PitchPercent, current.StemUsage, "Deck", isFinal);
        await _logger.AppendAsync(entry, cancellationToken).ConfigureAwait(false);
        // The playback is removed only after the append succeeds; if the write throws, it stays
        // active and can be flushed again.
        if (isFinal) _active.Remove(deck);
    }

    /// <summary>
    /// Copies the track metadata into a new entry. Every entry starts public with no note;
    /// visibility changes only through logger corrections.
    /// </summary>
    private PlayHistoryEntry CreateEntry(
        Guid entryId,
        TrackMetadata track,
        DateTimeOffset startedAt,
        DateTimeOffset endedAt,
        TimeSpan audibleDuration,
        PlaybackUse use,
        DeckId? deck,
        double averageGain,
        double maxGain,
        bool aiSelected,
        double tempoPercent,
        double pitchPercent,
        string? stemUsage,
        string source,
        bool isFinal) =>
        new(
            EntryId: entryId,
            SessionId: SessionId,
            TrackId: track.Id,
            Title: track.Title,
            Artist: track.Artist,
            StartedAt: startedAt,
            EndedAt: endedAt,
            AudibleDuration: audibleDuration,
            Use: use,
            Deck: deck,
            Isrc: track.Isrc,
            AverageMasterGain: averageGain,
            MaxMasterGain: maxGain,
            AiSelected: aiSelected,
            Album: track.Album,
            Version: track.Version,
            Composer: track.Composer,
            Lyricist: track.Lyricist,
            Arranger: track.Arranger,
            Publisher: track.Publisher,
            WorkNumber: track.WorkNumber,
            FilePath: track.FilePath,
            TempoPercent: tempoPercent,
            PitchPercent: pitchPercent,
            StemUsage: stemUsage,
            Source: source,
            IsPublic: true,
            CorrectionNote: null,
            IsFinal: isFinal);

    /// <summary>
    /// Mutable state of one deck's current play, read and written only while the gate is held.
    /// </summary>
    private sealed class ActivePlayback
    {
        public ActivePlayback(Guid entryId, TrackMetadata track, DateTimeOffset startedAt, DateTimeOffset lastSampleAt, DateTimeOffset lastCheckpointAt, double lastGain, bool aiSelected, double tempoPercent, double pitchPercent, string? stemUsage, PlaybackUse? useOverride)
        {
            EntryId = entryId;
            Track = track;
            StartedAt = startedAt;
            LastSampleAt = lastSampleAt;
            LastCheckpointAt = lastCheckpointAt;
            LastGain = lastGain;
            // The maximum starts at the first gain reported; AudibleDuration and GainSeconds start
            // at zero.
            MaxGain = lastGain;
            AiSelected = aiSelected;
            TempoPercent = tempoPercent;
            PitchPercent = pitchPercent;
            StemUsage = stemUsage;
            UseOverride = useOverride;
        }

        public Guid EntryId { get; }
        public TrackMetadata Track { get; }
        public DateTimeOffset StartedAt { get; }
        public DateTimeOffset LastSampleAt { get; set; }
        public DateTimeOffset LastCheckpointAt { get; set; }
        public double LastGain { get; set; }
        public double MaxGain { get; set; }
        public bool AiSelected { get; set; }
        public double TempoPercent { get; set; }
        public double PitchPercent { get; set; }
        public string? StemUsage { get; set; }
        public PlaybackUse? UseOverride { get; set; }
        public TimeSpan AudibleDuration { get; set; }
        public double GainSeconds { get; set; }
    }
}
