/*
 * Manages what each deck shows for its loaded track and prepares background stem separation.
 * UpdateLoadedTrack fills the title, info and position range and the cover, then starts
 * LoadDeckWaveformAsync without awaiting it; that method fetches per-band peaks and structure
 * markers, and RefreshDeckWaveformMarkers then merges them with intro/outro guesses, vocal ranges,
 * planned AI-transition points and performance markers. Per-deck state is shared through the
 * waveform cancellation sources and structure-marker fields, and stem warmups are deduplicated
 * through a locked set of track ids. Cover art is tried first from a cover file, then from
 * supplied bytes, then from the audio file itself, and otherwise falls back to a default disc
 * image.
 */
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Buffers.Binary;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;
using ZalreDor.Analysis;
using ZalreDor.Audio;
using ZalreDor.Audio.Visualization;
using ZalreDor.Devices;
using ZalreDor.Core.Models;
using ZalreDor.Decks;
using ZalreDor.Library;
using ZalreDor.Mixer;
using ZalreDor.Recording;
using ZalreDor.Stems;
using ZalreDor.Intelligence;
using ZalreDor.Remix;
using ZalreDor.Visuals;

namespace ZalreDor.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// True when either deck holds this track id and the audio engine reports that same deck as
        /// playing. Because &amp;&amp; binds tighter than ||, a track loaded on A counts only if A
        /// is playing.
        /// </summary>
        private bool IsTrackCurrentlyPlaying(Guid trackId)
            => _deckA.Track?.Id == trackId && _audio.IsPlaying(DeckId.A)
               || _deckB.Track?.Id == trackId && _audio.IsPlaying(DeckId.B);

        /// <summary>
        /// The guards run cheapest-first and silently drop the request. A cache hit only refreshes
        /// the indicators. Otherwise the track id is reserved in _stemWarmupQueued and the
        /// indicators switch to Preparing before the background run starts.
        /// </summary>
        private void QueueStemWarmup(
            TrackMetadata track,
            DeckId? upgradeDeck,
            CancellationToken cancellationToken,
            bool requireAiPlay)
        {
            if (!_stemSeparationEnabled || _stemCache is null) return;
            if (requireAiPlay && (!_aiPlayEnabled || _aiStemCts is null)) return;
            if (_analysisCts is not null || _globalPauseActive) return; // Audioanalyse & manuelle Pause haben Vorrang (CPU)
            // No warmup for a track that is already audible on either deck.
            if (IsTrackCurrentlyPlaying(track.Id)) return;
            // upgradeDeck is optional; when it is given and that deck is playing, the request is
            // dropped even if the track itself is not playing.
            if (upgradeDeck.HasValue && _audio.IsPlaying(upgradeDeck.Value)) return;

            // A cached result needs no work, so the indicators go straight to Ready and nothing is
            // queued.
            var cached = _stemCache.TryGetCached(track);
            if (cached is not null)
            {
                UpdateStemIndicatorsForTrack(track.Id, StemIndicatorState.Ready, "Streams bereit");
                return;
            }

            // The lock makes the check and the insert one step, so two concurrent callers cannot
            // both queue the same track; HashSet.Add returns false for an id that is already
            // present. Nothing in this method removes the id again.
            lock (_stemWarmupSync)
            {
                if (!_stemWarmupQueued.Add(track.Id))
                    return;
            }

            UpdateStemIndicatorsForTrack(track.Id, StemIndicatorState.Preparing, "Streams in Bearbeitung");
            // Fire-and-forget: exceptions are handled inside RunStemWarmupAsync, so the returned
            // task is deliberately discarded.
            _ = RunStemWarmupAsync(track, requireAiPlay, cancellationToken);
        }

        /// <summary>
        /// Polls every 200 ms and cancels the warmup source the moment either deck starts playing
        /// the track. The loop also ends when something else cancels the source, because Task.Delay
        /// then throws OperationCanceledException, which is swallowed. ConfigureAwait(false) means
        /// later checks run on a thread-pool thread, not the UI thread.
        /// </summary>
        private async Task CancelWarmupWhenTrackStartsPlayingAsync(Guid trackId, CancellationTokenSource warmupCts)
        {
            try
            {
                while (!warmupCts.IsCancellationRequested)
                {
                    if (IsTrackCurrentlyPlaying(trackId))
                    {
                        warmupCts.Cancel();
                        return;
                    }

                    await Task.Delay(200, warmupCts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void UpdateLoadedTrack(DeckId deck, TrackMetadata track, byte[]? embeddedCoverBytes = null)
        {
            var title = $"{track.Artist} – {track.Title}";
            var stemSet = GetDeckStemSet(deck);
            // The suffix is empty without a stem set. With a first vocal at 65 s the mm\:ss
            // TimeSpan format gives " · 6 STEMS · Vocal 01:05"; without any vocal it reads
            // instrumental.
            var stemInfo = stemSet is null
                ? string.Empty
                : stemSet.FirstVocal is { } vocal
                    ? $" · 6 STEMS · Vocal {vocal:mm\\:ss}"
                    : " · 6 STEMS · instrumental";
            // BPM is shown with one decimal, so 128 becomes "128.0"; a missing BPM or key shows a
            // dash.
            var info = $"{track.Bpm?.ToString("0.0") ?? "—"} BPM   {track.MusicalKey ?? "—"}{stemInfo}";

            if (deck == DeckId.A)
            {
                DeckATitle.Text = title;
                DeckAInfo.Text  = info;
                // Uses the metadata duration when present, otherwise the engine's duration for the
                // deck; the floor of 1 keeps the slider range non-zero when neither is known.
                DeckAPosition.Maximum = Math.Max(1, track.Duration?.TotalSeconds ?? _audio.GetDuration(DeckId.A).TotalSeconds);
                SetDeckCover(DeckACover, DeckACoverPlaceholder, DeckADiscCoverBrush, DeckADiscPlaceholder, track.CoverPath, track.FilePath, embeddedCoverBytes);
            }
            else
            {
                DeckBTitle.Text = title;
                DeckBInfo.Text  = info;
                DeckBPosition.Maximum = Math.Max(1, track.Duration?.TotalSeconds ?? _audio.GetDuration(DeckId.B).TotalSeconds);
                SetDeckCover(DeckBCover, DeckBCoverPlaceholder, DeckBDiscCoverBrush, DeckBDiscPlaceholder, track.CoverPath, track.FilePath, embeddedCoverBytes);
            }

            // A loop from the previous track is cleared without a status message, and the hot cues
            // and stem indicator are redrawn for the new track. The waveform load is started last
            // and not awaited, so the text fields are updated immediately.
            ClearDeckLoop(deck, updateStatus: false);
            UpdateHotCueButtons(deck);
            UpdateDeckStemIndicator(deck);
            RefreshNextTrackRecommendations();
            _ = LoadDeckWaveformAsync(deck, track);
        }

        /// <summary>
        /// Only the newest load per deck is allowed to write to the header waveform. Two checks
        /// enforce this after the peak fetch: the token that a newer call cancels, and the id of
        /// the track currently on the deck.
        /// </summary>
        private async Task LoadDeckWaveformAsync(DeckId deck, TrackMetadata track)
        {
            // Linking to the window lifetime token means closing the window also cancels a pending
            // load.
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
            var duration = Math.Max(1.0, track.Duration?.TotalSeconds ?? _audio.GetDuration(deck).TotalSeconds);

            if (deck == DeckId.A)
            {
                // Cancelling and disposing the previous source for this deck makes an older load
                // that is still awaiting its peaks stop or return without touching the display.
                _deckAWaveformCts?.Cancel();
                _deckAWaveformCts?.Dispose();
                _deckAWaveformCts = cancellation;
                // Old peaks and markers are cleared before the await, so the previous track's
                // waveform never appears under the new title; the loading text is shown meanwhile.
                HeaderDeckWaveform.PeaksA = null;
                HeaderDeckWaveform.BassPeaksA = null;
                HeaderDeckWaveform.MidPeaksA = null;
                HeaderDeckWaveform.HighPeaksA = null;
                HeaderDeckWaveform.MarkersA = null;
                _deckAWaveformStructureMarkers = [];
                HeaderDeckWaveform.PositionSecondsA = 0;
                HeaderDeckWaveform.BpmA = track.Bpm ?? 0;
                HeaderDeckWaveform.DurationSecondsA = duration;
                HeaderDeckWaveform.EmptyTextA = "Deck A: Waveform wird geladen …";
            }
            else
            {
                _deckBWaveformCts?.Cancel();
                _deckBWaveformCts?.Dispose();
                _deckBWaveformCts = cancellation;
                HeaderDeckWaveform.PeaksB = null;
                HeaderDeckWaveform.BassPeaksB = null;
                HeaderDeckWaveform.MidPeaksB = null;
                HeaderDeckWaveform.HighPeaksB = null;
                HeaderDeckWaveform.MarkersB = null;
                _deckBWaveformStructureMarkers = [];
                HeaderDeckWaveform.PositionSecondsB = 0;
                HeaderDeckWaveform.BpmB = track.Bpm ?? 0;
                HeaderDeckWaveform.DurationSecondsB = duration;
                HeaderDeckWaveform.EmptyTextB = "Deck B: Waveform wird geladen …";
            }

            try
            {
                // About 72 peak samples per second, kept between 4096 and 65536. For example, 200
                // s gives 14400, 30 s gives 2160 and is raised to 4096, and 1000 s gives 72000 and
                // is capped at 65536.
                var sampleCount = Math.Clamp((int)Math.Ceiling(duration * 72.0), 4096, 65536);
                var peaks = await _waveformPeakService.GetFrequencyPeaksAsync(track.FilePath, sampleCount, cancellation.Token);

                // An empty result also returns here, so the loading text stays in place.
                if (cancellation.IsCancellationRequested || peaks.IsEmpty)
                    return;

                // The deck may have loaded another track while the peaks were computed without
                // this token being cancelled, so the ids are compared as a second guard.
                var currentTrackId = (deck == DeckId.A ? _deckA : _deckB).Track?.Id;
                if (currentTrackId != track.Id)
                    return;

                if (deck == DeckId.A)
                {
                    // Only the three band arrays are filled; the combined peaks stay null.
                    HeaderDeckWaveform.PeaksA = null;
                    HeaderDeckWaveform.BassPeaksA = peaks.Bass;
                    HeaderDeckWaveform.MidPeaksA = peaks.Mid;
                    HeaderDeckWaveform.HighPeaksA = peaks.High;
                    _deckAWaveformStructureMarkers = peaks.StructureMarkers;
                    HeaderDeckWaveform.EmptyTextA = string.Empty;
                    // The structure markers must be stored before the refresh, because
                    // RefreshDeckWaveformMarkers reads them from the field.
                    RefreshDeckWaveformMarkers(DeckId.A);
                }
                else
                {
                    HeaderDeckWaveform.PeaksB = null;
                    HeaderDeckWaveform.BassPeaksB = peaks.Bass;
                    HeaderDeckWaveform.MidPeaksB = peaks.Mid;
                    HeaderDeckWaveform.HighPeaksB = peaks.High;
                    _deckBWaveformStructureMarkers = peaks.StructureMarkers;
                    HeaderDeckWaveform.EmptyTextB = string.Empty;
                    RefreshDeckWaveformMarkers(DeckId.B);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // Any failure other than cancellation replaces the loading text with an
                // unavailable message for that deck.
                if (deck == DeckId.A)
                    HeaderDeckWaveform.EmptyTextA = "Deck A: Waveform nicht verfügbar";
                else
                    HeaderDeckWaveform.EmptyTextB = "Deck B: Waveform nicht verfügbar";
            }
        }

        /// <summary>
        /// Rebuilds the complete marker list for one deck from scratch each time it is called.
        /// Calls made off the UI thread are re-posted through the Dispatcher, because the header
        /// waveform control is touched here.
        /// </summary>
        private void RefreshDeckWaveformMarkers(DeckId deck)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => RefreshDeckWaveformMarkers(deck));
                return;
            }

            var track = (deck == DeckId.A ? _deckA : _deckB).Track;
            // A deck without a track shows no markers at all.
            if (track is null)
            {
                if (deck == DeckId.A)
                    HeaderDeckWaveform.MarkersA = null;
                else
                    HeaderDeckWaveform.MarkersB = null;
                return;
            }

            var duration = Math.Max(1.0, track.Duration?.TotalSeconds ?? _audio.GetDuration(deck).TotalSeconds);
            var markers = deck == DeckId.A ? _deckAWaveformStructureMarkers : _deckBWaveformStructureMarkers;

            var localMarkers = new List<WaveformTimelineMarker>();
            // Structure markers keep their time, label and confidence; a Drop stays a Drop and
            // every other structure kind is drawn as a Break.
            foreach (var marker in markers)
            {
                localMarkers.Add(WaveformTimelineMarker.Point(
                    marker.TimeSeconds,
                    marker.Kind == WaveformStructureKind.Drop ? WaveformMarkerKind.Drop : WaveformMarkerKind.Break,
                    marker.Label,
                    marker.Confidence));
            }

            // The order in which these groups are added does not matter, because the list is
            // sorted afterwards.
            AddIntroOutroMarkers(localMarkers, track, GetDeckStemSet(deck), duration);
            AddVocalMarkers(localMarkers, GetDeckStemSet(deck), duration);
            AddPlannedTransitionMarkers(localMarkers, deck, duration);
            AddPerformanceMarkers(localMarkers, deck, track.Id, duration);

            // Markers starting more than 0.1 s past the end are dropped. The rest are sorted by
            // start time, and by kind when start times are equal.
            var allMarkers = localMarkers
                .Where(marker => marker.StartSeconds <= duration + 0.1)
                .OrderBy(marker => marker.StartSeconds)
                .ThenBy(marker => marker.Kind)
                .ToArray();

            if (deck == DeckId.A)
                HeaderDeckWaveform.MarkersA = allMarkers;
            else
                HeaderDeckWaveform.MarkersB = allMarkers;
        }

        /// <summary>
        /// The intro ends at the first vocal and the outro starts at the last vocal when the stem
        /// set provides them. Otherwise the start and end types give rough lengths, and those
        /// guessed ranges get a lower confidence.
        /// </summary>
        private static void AddIntroOutroMarkers(
            ICollection<WaveformTimelineMarker> markers,
            TrackMetadata track,
            StemPlaybackSet? stems,
            double durationSeconds)
        {
            var introEnd = stems?.FirstVocal?.TotalSeconds;
            var outroStart = stems?.LastVocal?.TotalSeconds;

            // An intro shorter than 2 s, or no vocal data at all, falls back to a guess by start
            // type; e.g. AtmosphericStart on a 120 s track gives min(18, 12) = 12 s.
            if (introEnd is not > 2.0)
            {
                introEnd = track.StartType switch
                {
                    TrackStartType.AtmosphericStart => Math.Min(18.0, durationSeconds * 0.10),
                    TrackStartType.InstrumentalStart => Math.Min(14.0, durationSeconds * 0.08),
                    TrackStartType.BeatStart => Math.Min(10.0, durationSeconds * 0.06),
                    TrackStartType.PowerStart => Math.Min(4.0, durationSeconds * 0.025),
                    TrackStartType.VocalStart => 0.0,
                    _ => Math.Min(6.0, durationSeconds * 0.035)
                };
            }

            // VocalStart yields 0, and short tracks can fall under 2 s too, so no intro range is
            // added. For example, PowerStart on a 60 s track gives min(4, 1.5) = 1.5 s. The
            // confidence depends only on whether FirstVocal exists, not on whether the fallback
            // was used.
            if (introEnd is >= 2.0)
            {
                markers.Add(WaveformTimelineMarker.Range(
                    0,
                    Math.Min(durationSeconds, introEnd.Value),
                    WaveformMarkerKind.Intro,
                    "INTRO",
                    stems?.FirstVocal is null ? 0.62 : 0.98));
            }

            // The last vocal is kept only when it is positive and ends at least 2 s before the
            // track end; any other value is replaced by the end-type guess.
            if (outroStart is > 0 and < double.MaxValue
                && outroStart.Value < durationSeconds - 2.0)
            {
                // Echte Vocal-Endzeit bleibt erhalten.
            }
            else
            {
                // The fallback outro length depends on the end type, e.g. LongOutro on a 200 s track
                // starts the outro at 176 s; it is clamped to 0 for short tracks.
                outroStart = track.EndType switch
                {
                    TrackEndType.LongOutro => Math.Max(0.0, durationSeconds - 24.0),
                    TrackEndType.SoftEnd => Math.Max(0.0, durationSeconds - 16.0),
                    TrackEndType.FadeOut => Math.Max(0.0, durationSeconds - 12.0),
                    TrackEndType.BeatEnd => Math.Max(0.0, durationSeconds - 8.0),
                    TrackEndType.QuickEnd => Math.Max(0.0, durationSeconds - 4.0),
                    _ => Math.Max(0.0, durationSeconds - 7.0)
                };
            }

            // An outro range is added only when it spans at least 2 s. QuickEnd on a 3 s track
            // clamps the start to 0, which still gives a 3 s outro.
            if (durationSeconds - outroStart.Value >= 2.0)
            {
                markers.Add(WaveformTimelineMarker.Range(
                    outroStart.Value,
                    durationSeconds,
                    WaveformMarkerKind.Outro,
                    "OUTRO",
                    stems?.LastVocal is null ? 0.58 : 0.96));
            }
        }

        /// <summary>
        /// Turns the stem set's vocal segments into VOCAL ranges, first merging fragments that are
        /// close together so short pauses do not split a phrase.
        /// </summary>
        private static void AddVocalMarkers(
            ICollection<WaveformTimelineMarker> markers,
            StemPlaybackSet? stems,
            double durationSeconds)
        {
            if (stems is null || stems.VocalSegments.Count == 0)
                return;

            // Nahe Fragmente visuell zusammenfassen, aber echte Vocal-Segmente behalten.
            var merged = new List<VocalSegment>();
            // Segments with zero or negative length are skipped, and sorting by start makes it
            // enough to compare each segment only with the last merged one.
            foreach (var segment in stems.VocalSegments
                .Where(segment => segment.End > segment.Start)
                .OrderBy(segment => segment.Start))
            {
                if (merged.Count == 0)
                {
                    merged.Add(segment);
                    continue;
                }

                var previous = merged[^1];
                // Gaps of up to 800 ms, and overlaps, are joined. For example, 10.0–12.0 s and
                // 12.5–14.0 s become 10.0–14.0 s with the higher energy of the two. The later end
                // wins, so a segment nested inside another does not shorten it.
                if (segment.Start - previous.End <= TimeSpan.FromMilliseconds(800))
                {
                    merged[^1] = new VocalSegment(
                        previous.Start,
                        segment.End > previous.End ? segment.End : previous.End,
                        Math.Max(previous.Energy, segment.Energy));
                    continue;
                }

                merged.Add(segment);
            }

            foreach (var segment in merged)
            {
                // Segments are clamped into the track. Anything shorter than 0.35 s after clamping
                // is not drawn, and energy is clamped to 0.35–1.0 for use as the confidence.
                var start = Math.Clamp(segment.Start.TotalSeconds, 0, durationSeconds);
                var end = Math.Clamp(segment.End.TotalSeconds, start, durationSeconds);
                if (end - start < 0.35)
                    continue;

                markers.Add(WaveformTimelineMarker.Range(
                    start,
                    end,
                    WaveformMarkerKind.Vocal,
                    "VOCAL",
                    Math.Clamp(segment.Energy, 0.35, 1.0)));
            }
        }

        /// <summary>
        /// Draws the planned automatic mix only while AI play has a prepared deck. The prepared
        /// deck is the incoming one and the other deck is the outgoing one. Times on the outgoing
        /// deck are placed on its own timeline, and times on the incoming deck are placed relative
        /// to its current position.
        /// </summary>
        private void AddPlannedTransitionMarkers(
            ICollection<WaveformTimelineMarker> markers,
            DeckId deck,
            double durationSeconds)
        {
            if (!_aiPlayEnabled || _aiPreparedDeck is not { } incomingDeck)
                return;

            var outgoingDeck = incomingDeck == DeckId.A ? DeckId.B : DeckId.A;
            var timing = _automaticTransition.CreateTiming(
                GetSelectedTransitionBars(),
                GetEffectiveBpm(outgoingDeck));

            // The tempo percent becomes a playback ratio, so +6 % gives 1.06. The 0.01 floor keeps
            // the ratio positive.
            var outgoingRatio = Math.Max(0.01, 1.0 + _audio.GetTempoPercent(outgoingDeck) / 100.0);
            var incomingRatio = Math.Max(0.01, 1.0 + _audio.GetTempoPercent(incomingDeck) / 100.0);
            var outgoingDuration = Math.Max(1.0, _audio.GetDuration(outgoingDeck).TotalSeconds);
            var outgoingLead = CalculateAutomaticStartLead(outgoingDeck, incomingDeck, timing).TotalSeconds;
            // The mix starts the computed lead time before the outgoing track ends. For example,
            // 240 s with a 30 s lead gives 210 s, clamped into the track.
            var plannedStart = Math.Clamp(outgoingDuration - outgoingLead, 0.0, outgoingDuration);

            var useDrumBridge = DrumBridgeCheckBox.IsChecked == true;
            var outgoingTrack = (outgoingDeck == DeckId.A ? _deckA : _deckB).Track;
            var candidateTrack = (incomingDeck == DeckId.A ? _deckA : _deckB).Track;
            var outgoingBpm = GetEffectiveBpm(outgoingDeck);
            var candidateBpm = candidateTrack?.Bpm is > 0 ? candidateTrack.Bpm.Value : outgoingBpm;
            // Without a BPM for the incoming track, the outgoing BPM is used for the bridge
            // lengths too.
            var (introSeconds, mainSeconds, outroSeconds, _) = GetDrumBridgeDurations(
                timing,
                outgoingBpm,
                candidateBpm);
            // bridgeRatio (outgoing over incoming BPM) and targetRatio (incoming over outgoing
            // BPM) are both limited to 0.84–1.16. For example, 128 against 124 BPM gives about
            // 1.032. Without both BPMs, targetRatio falls back to the outgoing tempo ratio.
            var bridgeRatio = candidateTrack?.Bpm is > 0
                ? Math.Clamp(outgoingBpm / candidateTrack.Bpm.Value, 0.84, 1.16)
                : 1.0;
            var targetRatio = outgoingTrack?.Bpm is > 0 && candidateTrack?.Bpm is > 0
                ? Math.Clamp(candidateTrack.Bpm.Value / outgoingTrack.Bpm.Value, 0.84, 1.16)
                : outgoingRatio;
            // The bridge length on the outgoing timeline scales the intro by the outgoing ratio,
            // the main part by the mean of both ratios and the outro by the target ratio. For
            // example, 8/16/8 s with ratios 1.0 and 1.05 gives 8 + 16.4 + 8.4 = 32.8 s.
            var bridgeSeconds = introSeconds * outgoingRatio
                                + mainSeconds * ((outgoingRatio + targetRatio) * 0.5)
                                + outroSeconds * targetRatio;
            // On the incoming timeline the main part moves from bridgeRatio toward 1.0, and the
            // outro is unscaled.
            var incomingBridgeSeconds = introSeconds * bridgeRatio
                                        + mainSeconds * ((bridgeRatio + 1.0) * 0.5)
                                        + outroSeconds;

            // With the drum bridge the bass swap falls at the end of the bridge; otherwise it
            // falls halfway through the transition. For example, a 16 s transition at ratio 1.0
            // starting at 210 s gives 218 s. Either way it is kept between the planned start and
            // the track end.
            var bassSwapSeconds = useDrumBridge
                ? Math.Clamp(plannedStart + bridgeSeconds, plannedStart, outgoingDuration)
                : Math.Clamp(plannedStart + timing.TransitionDuration.TotalSeconds * outgoingRatio * 0.5, plannedStart, outgoingDuration);

            // The outgoing deck gets the bridge range, the start point, the bass swap and, when
            // known, a VOICE point at its last vocal.
            if (deck == outgoingDeck)
            {
                if (useDrumBridge)
                {
                    markers.Add(WaveformTimelineMarker.Range(
                        plannedStart,
                        Math.Min(outgoingDuration, plannedStart + bridgeSeconds),
                        WaveformMarkerKind.DrumBridge,
                        "DRUM BRIDGE",
                        1.0));
                }

                markers.Add(WaveformTimelineMarker.Point(
                    plannedStart,
                    useDrumBridge ? WaveformMarkerKind.DrumBridge : WaveformMarkerKind.TransitionStart,
                    useDrumBridge ? "DRUM" : "MIX",
                    1.0));

                markers.Add(WaveformTimelineMarker.Point(
                    bassSwapSeconds,
                    WaveformMarkerKind.BassSwap,
                    "BASS",
                    1.0));

                var lastVocal = GetDeckStemSet(outgoingDeck)?.LastVocal;
                if (lastVocal is not null)
                {
                    markers.Add(WaveformTimelineMarker.Point(
                        Math.Min(durationSeconds, lastVocal.Value.TotalSeconds),
                        WaveformMarkerKind.VocalHandover,
                        "VOICE",
                        1.0));
                }

                return;
            }

            // The incoming deck's markers start from its current playback position rather than
            // from 0; only the bridge range is drawn from 0.
            if (deck == incomingDeck)
            {
                var incomingStart = Math.Max(
                    0.0,
                    _audio.GetPosition(incomingDeck).TotalSeconds);

                if (useDrumBridge)
                {
                    markers.Add(WaveformTimelineMarker.Range(
                        0,
                        Math.Min(durationSeconds, incomingBridgeSeconds),
                        WaveformMarkerKind.DrumBridge,
                        "DRUM BRIDGE",
                        1.0));
                }

                markers.Add(WaveformTimelineMarker.Point(
                    incomingStart,
                    useDrumBridge ? WaveformMarkerKind.DrumBridge : WaveformMarkerKind.TransitionStart,
                    useDrumBridge ? "DRUM IN" : "MIX IN",
                    1.0));

                var firstVocal = GetDeckStemSet(incomingDeck)?.FirstVocal;
                if (firstVocal is not null)
                {
                    markers.Add(WaveformTimelineMarker.Point(
                        Math.Min(durationSeconds, firstVocal.Value.TotalSeconds),
                        WaveformMarkerKind.VocalHandover,
                        "VOICE IN",
                        1.0));

                    // The incoming bass point is added only when a first vocal is known. It sits
                    // half a transition after the incoming start, scaled by the incoming tempo
                    // ratio.
                    var incomingBass = incomingStart + timing.TransitionDuration.TotalSeconds * incomingRatio * 0.5;
                    markers.Add(WaveformTimelineMarker.Point(
                        Math.Clamp(incomingBass, incomingStart, durationSeconds),
                        WaveformMarkerKind.BassSwap,
                        "BASS IN",
                        1.0));
                }
            }
        }

        /// <summary>
        /// Both targets are reset to their placeholders first, so a failed load never leaves the
        /// previous track's art showing.
        /// </summary>
        private static void SetDeckCover(
            Image coverImage,
            System.Windows.Controls.TextBlock coverPlaceholder,
            ImageBrush discBrush,
            System.Windows.Controls.TextBlock discPlaceholder,
            string? coverPath,
            string audioFilePath,
            byte[]? embeddedCoverBytes = null)
        {
            coverImage.Source = null;
            discBrush.ImageSource = null;
            coverPlaceholder.Visibility = Visibility.Visible;
            discPlaceholder.Visibility = Visibility.Visible;

            try
            {
                BitmapImage? bitmap = null;

                // A readable cover file takes priority over both the supplied bytes and the audio
                // file.
                if (!string.IsNullOrWhiteSpace(coverPath) && File.Exists(coverPath))
                {
                    bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes the whole file at EndInit, so the file is not held open
                    // afterwards. IgnoreImageCache makes a changed file at the same path be read
                    // again. Freeze makes the bitmap usable from any thread.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bitmap.UriSource = new Uri(coverPath, UriKind.Absolute);
                    bitmap.EndInit();
                    bitmap.Freeze();
                }
                else
                {
                    // Bytes supplied by the caller are used before the audio file is read a second
                    // time.
                    bitmap = embeddedCoverBytes is { Length: > 0 }
                        ? LoadBitmap(embeddedCoverBytes)
                        : LoadEmbeddedCover(audioFilePath);
                }

                if (bitmap is not null)
                {
                    coverImage.Source = bitmap;
                    discBrush.ImageSource = bitmap;
                    coverPlaceholder.Visibility = Visibility.Collapsed;
                    discPlaceholder.Visibility = Visibility.Collapsed;
                    return;
                }

                // Without any cover, the square keeps its text placeholder, but the disc shows the
                // default image instead of its placeholder.
                discBrush.ImageSource = DefaultDiscCoverProvider.Image;
                discPlaceholder.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // Failures end in the same state as having no cover.
                coverImage.Source = null;
                coverPlaceholder.Visibility = Visibility.Visible;
                discBrush.ImageSource = DefaultDiscCoverProvider.Image;
                discPlaceholder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns null for a missing path, a missing file, no embedded bytes, or any exception
        /// while reading or decoding.
        /// </summary>
        private static BitmapImage? LoadEmbeddedCover(string audioFilePath)
        {
            if (string.IsNullOrWhiteSpace(audioFilePath) || !File.Exists(audioFilePath))
                return null;

            try
            {
                var bytes = EmbeddedCoverReader.TryRead(audioFilePath);
                return bytes is { Length: > 0 } ? LoadBitmap(bytes) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// OnLoad is required here, because the using statement disposes the stream when the method
        /// returns; the image is fully decoded at EndInit before that happens. Any decode error
        /// yields null.
        /// </summary>
        private static BitmapImage? LoadBitmap(byte[] bytes)
        {
            try
            {
                using var memory = new MemoryStream(bytes, writable: false);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.StreamSource = memory;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts a linear gain to decibels as 20·log10. For example, 0.5 gives about −6.02 dB
        /// and 1.0 gives 0 dB. Zero or negative gain maps to a floor of −100 dB instead of negative
        /// infinity.
        /// </summary>
        private static double ToDb(double gain) => gain <= 0 ? -100.0 : 20.0 * Math.Log10(gain);

        /// <summary>
        /// Toggles the pause flag for the library scan and updates the button and status text. It
        /// does nothing when no scan is running or the running one is already being cancelled.
        /// </summary>
        private void AnalysisPause_Click(object sender, RoutedEventArgs e)
        {
            if (_analysisCts is null || _analysisCts.IsCancellationRequested)
                return;

            _analysisPaused = !_analysisPaused;
            AnalysisPauseButton.Content = _analysisPaused ? "▶ Scan fortsetzen" : "⏸ Scan pausieren";
            StatusText.Text = _analysisPaused
                ? "Bibliotheksscan pausiert · es werden keine neuen Dateien gestartet."
                : "Bibliotheksscan wird fortgesetzt …";
        }
    }
}
