/*
 * Drives the automatic two-deck playback mode: it starts a playlist title when both decks are
 * silent, preloads and prepares the idle deck as the next transition target, and computes wait
 * times and stem gains for vocal-safe and drum-bridge transitions. The async entry points share
 * the `_aiPlayBusy` flag as a guard. They also rotate `_aiNextDeck` and record `_aiPreparedDeck`.
 * Starting hands off to preloading the other deck, and a later preparation step loads or reuses
 * that deck, rewinds it and syncs or resets its tempo. The timing helpers turn transition timings
 * into deck-timeline or wall-clock seconds using each deck's tempo ratio and its stem vocal
 * markers.
 */
using ZalreDor.Audio.Engine;
using ZalreDor.Core.Models;
using ZalreDor.Decks;
using ZalreDor.Intelligence;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZalreDor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing while paused, disabled, already busy or mid-transition, or while either deck is
    /// audible. The busy flag is cleared in `finally`, so an exception cannot leave automatic play
    /// locked.
    /// </summary>
    private async Task TryStartAiPlaybackAsync()
    {
        if (_globalPauseActive || !_aiPlayEnabled || _aiPlayBusy || _aiTransitionRunning)
        {
            return;
        }

        if (_audio.IsPlaying(DeckId.A) || _audio.IsPlaying(DeckId.B))
        {
            return;
        }

        _aiPlayBusy = true;
        try
        {
            // The preferred deck is tried first, and the opposite deck is the fallback if its
            // playlist yields nothing loadable.
            DeckId first = _aiNextDeck;
            DeckId second = first == DeckId.A ? DeckId.B : DeckId.A;

            bool started = await TryStartNextFromDeckAsync(first);
            if (!started)
            {
                started = await TryStartNextFromDeckAsync(second);
            }

            if (started)
            {
                // `started` only says that one of the two attempts worked, so the audio engine is
                // asked which deck actually plays.
                DeckId selected = _audio.IsPlaying(first) ? first : second;
                SetCrossfaderForDeck(selected);
                // The next deck becomes the one that is now idle, so successive starts alternate
                // between A and B.
                _aiNextDeck = selected == DeckId.A ? DeckId.B : DeckId.A;
                AiTransitionStatusText.Text = _stemSeparationEnabled
                    ? $"Deck {selected} läuft · freies Deck wird mit sechs Stems vorgeladen"
                    : $"Deck {selected} läuft · freies Deck wird als Originaltitel vorgeladen";
                // The playing deck's track is passed as the reference for choosing the idle deck's
                // candidate before it is preloaded.
                await PreloadNextIdleDeckAsync(_aiNextDeck, (selected == DeckId.A ? _deckA : _deckB).Track);
                await FillAiPlaylistsAsync(AiPlaylistTargetCount);
                return;
            }

            // Reached only when neither deck could start a title.
            AiTransitionStatusText.Text = "Keine Titel für KI-Play verfügbar";
            StatusText.Text = "KI-Play ist aktiv, aber Playlist A und B sind leer und es wurde kein geeigneter Bibliothekstitel gefunden.";
        }
        finally
        {
            _aiPlayBusy = false;
        }
    }

    /// <summary>
    /// Lets `EnsureAiPlaylistCandidate` fill the deck's playlist with no reference track, then
    /// loads the first entry. The second argument is `true` here, whereas the preload and prepare
    /// paths pass `false`. Returns `false` on an empty playlist or a failed load.
    /// </summary>
    private async Task<bool> TryStartNextFromDeckAsync(DeckId deck)
    {
        EnsureAiPlaylistCandidate(deck, null);
        var playlist = deck == DeckId.A ? DeckAPlaylist : DeckBPlaylist;
        if (playlist.Count == 0)
        {
            return false;
        }

        bool loaded = await LoadPlaylistItemAsync(deck, playlist[0], true, true);
        if (loaded)
        {
            StatusText.Text = $"KI-Play: Deck {deck} wurde automatisch gestartet.";
        }

        return loaded;
    }

    /// <summary>
    /// Requires the source deck to hold a track, because its `Track` is dereferenced with the
    /// null-forgiving operator. Returns `true` once the target is loaded, rewound, tempo-set and
    /// announced. Returns `false` when paused, disabled, busy, given an empty target playlist, or
    /// when the load fails.
    /// </summary>
    private async Task<bool> PrepareAiTargetAsync(DeckId source, DeckId target)
    {
        if (_globalPauseActive || !_aiPlayEnabled || _aiPlayBusy)
        {
            return false;
        }

        _aiPlayBusy = true;
        try
        {
            TrackMetadata sourceTrack = (source == DeckId.A ? _deckA : _deckB).Track!;
            DeckEngine targetEngine = target == DeckId.A ? _deckA : _deckB;
            var targetPlaylist = target == DeckId.A ? DeckAPlaylist : DeckBPlaylist;

            // An already loaded target, such as one filled by the idle-deck preload, is reused
            // instead of being replaced.
            if (targetEngine.Track is null)
            {
                EnsureAiPlaylistCandidate(target, sourceTrack);
                if (targetPlaylist.Count == 0)
                {
                    AiTransitionStatusText.Text = $"Playlist {target} leer · kein Übergang möglich";
                    return false;
                }

                AiTransitionStatusText.Text = $"Deck {target} wird vorbereitet …";
                if (!await LoadPlaylistItemAsync(target, targetPlaylist[0], false, true))
                {
                    return false;
                }
            }
            else
            {
                AiTransitionStatusText.Text = $"Deck {target} nutzt bereits den vorgeladenen Titel.";
            }

            // Stem warmup is queued only when Vocal Safe or Drum Bridge is checked and a stem
            // cancellation source exists.
            bool drumBridge = DrumBridgeCheckBox.IsChecked == true;
            if (VocalSafeCheckBox.IsChecked == true || drumBridge)
            {
                TrackMetadata? targetTrack = targetEngine.Track;
                if (targetTrack is not null && _aiStemCts is not null)
                {
                    QueueStemWarmup(targetTrack, target, _aiStemCts.Token, true);
                }
            }

            // The target is rewound before any tempo change, so a transition always begins at its
            // start.
            _audio.Seek(target, TimeSpan.Zero);
            // Drum Bridge leaves the target at 0 % tempo. Otherwise the target is synced to the
            // source, and if syncing fails its tempo is reset and it is rewound again.
            if (drumBridge)
            {
                _audio.SetTempoPercent(target, 0);
                targetEngine.TempoPercent = 0;
                SetTempoSlider(target, 0);
            }
            else if (!SyncDeckTo(target, source, false))
            {
                _audio.SetTempoPercent(target, 0);
                targetEngine.TempoPercent = 0;
                SetTempoSlider(target, 0);
                _audio.Seek(target, TimeSpan.Zero);
            }

            // The crossfader stays on the source, so the prepared target remains unheard until the
            // transition moves it.
            SetCrossfaderForDeck(source);
            _aiPreparedDeck = target;
            RefreshDeckWaveformMarkers(DeckId.A);
            RefreshDeckWaveformMarkers(DeckId.B);
            TransitionStyle style = GetSelectedTransitionStyle();
            // The note reflects Drum Bridge readiness first. Otherwise it reflects Vocal Safe
            // readiness, and it is empty when neither option is checked.
            string routeNote = drumBridge
                ? _audio.HasStemPlayback(target) ? " · Drum-Bridge bereit" : " · Drum-Bridge-Stem wird vorbereitet"
                : VocalSafeCheckBox.IsChecked != true ? string.Empty : CanUseStemVocalHandover(source, target) ? " · 6-Stem-Routing aktiv" : " · Stems werden parallel vorbereitet";
            AiTransitionStatusText.Text = $"Deck {target} bereit{routeNote} · {AutomaticTransitionEngine.GetStyleLabel(style)} · {_automaticTransition.CreateTiming(GetSelectedTransitionBars(), GetEffectiveBpm(source)).Bars} Takte";
            return true;
        }
        finally
        {
            _aiPlayBusy = false;
        }
    }

    /// <summary>
    /// Returns `true` only when the target plays through stems and a stem set exists for it. While
    /// stems are missing and separation is enabled, warmup is queued only for a target that is not
    /// playing. The AI queue is used when automatic play owns a cancellation source, and the
    /// loaded-deck queue is used otherwise.
    /// </summary>
    private async Task<bool> EnsureVocalSafeRoutingAsync(DeckId source, DeckId target)
    {

        if (!await EnsureDeckUsesStemsAsync(target))
        {
            if (!_stemSeparationEnabled)
            {
                AiTransitionStatusText.Text = $"Deck {target}: Stem-Trennung deaktiviert · normaler Crossfade-Fallback";
                StatusText.Text = "Stem-Trennung ist in den Einstellungen ausgeschaltet. Bereits vorhandene Caches werden genutzt; neue Streams werden nicht erzeugt.";
                return false;
            }

            TrackMetadata? targetTrack = target == DeckId.A ? _deckA.Track : _deckB.Track;
            if (targetTrack is not null && !_audio.IsPlaying(target))
            {
                if (_aiPlayEnabled && _aiStemCts is not null)
                {
                    QueueStemWarmup(targetTrack, target, _aiStemCts.Token, true);
                }
                else
                {
                    QueueLoadedDeckStemWarmup(target, targetTrack);
                }
            }
            AiTransitionStatusText.Text = $"Vocal Safe wartet: Deck {target} noch nicht im 6-Stem-Routing";
            StatusText.Text = "Nur der nächste Titel wird per PyTorch CUDA / HTDemucs-6s vorbereitet. Der laufende Titel bleibt unverändert.";
            return false;
        }

        StemPlaybackSet? targetStems = GetDeckStemSet(target);
        if (targetStems is null)
        {
            AiTransitionStatusText.Text = "Vocal Safe wartet auf die Vocal-Marker des Zieldecks";
            return false;
        }

        // A null `FirstVocal` is reported as an instrumental target that is safe to bring in.
        AiTransitionStatusText.Text = targetStems.FirstVocal is null
            ? $"Deck {target}: kein sicherer Gesangseinsatz erkannt · instrumental sicher"
            : $"6-Stem-Zielrouting aktiv · Zielgesang bei {targetStems.FirstVocal:mm\\:ss}";
        return true;
    }

    /// <summary>
    /// Quietly does nothing when no candidate exists. After a successful load, the AI stem warmup
    /// is queued.
    /// </summary>
    private async Task PreloadNextIdleDeckAsync(DeckId deck, TrackMetadata? referenceTrack)
    {
        EnsureAiPlaylistCandidate(deck, referenceTrack);
        var playlist = deck == DeckId.A ? DeckAPlaylist : DeckBPlaylist;
        if (playlist.Count == 0)
        {
            return;
        }

        // A failed load leaves the deck empty, so nothing is warmed up and no preload is claimed.
        if (!await LoadPlaylistItemAsync(deck, playlist[0], false, true))
        {
            return;
        }

        QueueAiStemWarmup();
        StatusText.Text = $"Deck {deck}: nächster Titel wurde vorgeladen und wartet auf den nächsten Wechsel.";
    }

    /// <summary>
    /// Returns a wall-clock wait until the source's current vocal phrase is over, so the transition
    /// does not cut into it. Example: tempo +5 % gives a ratio of 1.05. With a position of 60 s, a
    /// segment from 58 to 64 s and a 0.5 s beat, `safetyBeat` is 0.2625 s and `restart` is 64.2625
    /// s. The wait is 4.2625 / 1.05, about 4.06 s.
    /// </summary>
    private TimeSpan CalculateVocalSafeDelay(DeckId source, AutomaticTransitionTiming timing)
    {
        if (VocalSafeCheckBox.IsChecked != true)
        {
            return TimeSpan.Zero;
        }

        StemPlaybackSet? stems = GetDeckStemSet(source);
        if (stems is null || stems.VocalSegments.Count == 0)
        {
            return TimeSpan.Zero;
        }

        TimeSpan position = _audio.GetPosition(source);
        TimeSpan duration = _audio.GetDuration(source);
        // The 0.01 floor keeps the ratio positive even at a tempo of -100 % or lower, so the final
        // division cannot fail or flip sign.
        double ratio = Math.Max(0.01, 1.0 + (_audio.GetTempoPercent(source) / 100.0));
        TimeSpan timelineTransition = TimeSpan.FromSeconds(timing.TransitionDuration.TotalSeconds * ratio);
        TimeSpan windowEnd = position + timelineTransition;
        if (windowEnd > duration)
        {
            windowEnd = duration;
        }

        // Half a tempo-scaled beat, held between 0.15 and 0.80 s.
        TimeSpan safetyBeat = TimeSpan.FromSeconds(Math.Clamp(timing.BeatDuration.TotalSeconds * ratio * 0.5, 0.15, 0.80));
        // A segment blocks when it is still running or starts within the safety beat, and it
        // begins inside the transition window. The earliest such segment wins.
        VocalSegment? blocking = stems.VocalSegments
            .Where(segment => segment.End > position && segment.Start <= position + safetyBeat && segment.Start < windowEnd)
            .OrderBy(segment => segment.Start)
            .FirstOrDefault();

        if (blocking is null)
        {
            return TimeSpan.Zero;
        }

        TimeSpan restart = blocking.End + safetyBeat;
        // `restart` is kept at least 250 ms before the track ends.
        TimeSpan maximum = duration - TimeSpan.FromMilliseconds(250);
        if (restart > maximum)
        {
            restart = maximum;
        }

        // No wait is needed when the capped `restart` is not later than the current position.
        if (restart <= position)
        {
            return TimeSpan.Zero;
        }

        // The source timeline advances by the warp ratio per wall-clock second.
        return TimeSpan.FromSeconds((restart - position).TotalSeconds / ratio);
    }

    /// <summary>
    /// Returns how far before the source's end the transition must start, measured on the source
    /// timeline. The base lead is scaled by the source tempo ratio. Drum Bridge and Vocal Safe can
    /// only lengthen this lead, never shorten it.
    /// </summary>
    private TimeSpan CalculateAutomaticStartLead(DeckId source, DeckId target, AutomaticTransitionTiming timing)
    {
        double ratio = Math.Max(0.01, 1.0 + (_audio.GetTempoPercent(source) / 100.0));
        TimeSpan lead = TimeSpan.FromSeconds(timing.StartLead.TotalSeconds * ratio);

        if (DrumBridgeCheckBox.IsChecked == true)
        {
            TrackMetadata? sourceTrack = source == DeckId.A ? _deckA.Track : _deckB.Track;
            TrackMetadata? targetTrack = target == DeckId.A ? _deckA.Track : _deckB.Track;
            double actualSourceBpm = GetEffectiveBpm(source);
            double bridgeTargetBpm = targetTrack?.Bpm is > 0 ? targetTrack.Bpm.Value : actualSourceBpm;
            (double shoutSeconds, double doubleTimeHoldSeconds, double finalReleaseSeconds, double _) = GetDrumBridgeDurations(timing, actualSourceBpm, bridgeTargetBpm);
            // The target's pace relative to the source's original BPM, held to 0.84–1.16, which
            // matches the ±16 % range of `SetDrumBridgeTempo`.
            double targetWallClockRatio = sourceTrack?.Bpm is > 0
                ? Math.Clamp(bridgeTargetBpm / sourceTrack.Bpm.Value, 0.84, 1.16)
                : ratio;
            // The shout stage runs at the source ratio, the double-time stage at the mean of both
            // ratios, and the release at the target ratio.
            double requiredSourceTimelineSeconds = (shoutSeconds * ratio)
                + (doubleTimeHoldSeconds * (ratio + targetWallClockRatio) * 0.5)
                + (finalReleaseSeconds * targetWallClockRatio);
            // One target beat is added, with BPM floored at 20.
            double secondsUntilNextDisplayedBeat = 60.0 / Math.Max(20.0, bridgeTargetBpm) * targetWallClockRatio;
            double requiredLeadSeconds = requiredSourceTimelineSeconds + secondsUntilNextDisplayedBeat;
            TimeSpan drumLead = TimeSpan.FromSeconds(requiredLeadSeconds);
            return drumLead > lead ? drumLead : lead;
        }

        if (VocalSafeCheckBox.IsChecked != true)
        {
            return lead;
        }

        StemPlaybackSet? targetStems = GetDeckStemSet(target);
        if (targetStems?.FirstVocal is not { } targetFirstVocal)
        {
            return lead;
        }

        TimeSpan sourceDuration = _audio.GetDuration(source);
        if (sourceDuration <= TimeSpan.Zero)
        {
            return lead;
        }

        TrackMetadata? sourceMetadata = source == DeckId.A ? _deckA.Track : _deckB.Track;
        // The source beat comes from the metadata BPM, otherwise from the timing's beat scaled by
        // the ratio, and it is never below 0.25 s.
        double beatSeconds = sourceMetadata?.Bpm is > 0 ? 60.0 / sourceMetadata.Bpm.Value : timing.BeatDuration.TotalSeconds * ratio;
        TimeSpan sourceBeat = TimeSpan.FromSeconds(Math.Max(0.25, beatSeconds));
        // The fade starts at the source's last vocal, or otherwise two beats before the end. It is
        // then held between zero and one beat before the end.
        TimeSpan transitionStart = GetDeckStemSet(source)?.LastVocal ?? sourceDuration - TimeSpan.FromTicks(sourceBeat.Ticks * 2);
        TimeSpan latestSafeStart = sourceDuration - sourceBeat;
        if (transitionStart > latestSafeStart)
        {
            transitionStart = latestSafeStart;
        }

        if (transitionStart < TimeSpan.Zero)
        {
            transitionStart = TimeSpan.Zero;
        }

        TimeSpan minimumFadeOut = sourceDuration - transitionStart;
        double targetRatio = Math.Max(0.01, 1.0 + (_audio.GetTempoPercent(target) / 100.0));
        // The target's first vocal is converted to wall-clock time by dividing by the target
        // ratio, then to the source timeline by multiplying by the source ratio. The fade-out
        // length is added, so the target vocal arrives only after the source has finished.
        double vocalCompatibleSeconds = (targetFirstVocal.TotalSeconds / targetRatio * ratio) + minimumFadeOut.TotalSeconds;
        return TimeSpan.FromSeconds(Math.Max(lead.TotalSeconds, vocalCompatibleSeconds));
    }

    private bool CanUseStemVocalHandover(DeckId source, DeckId target)
    {
        StemPlaybackSet? targetStems = GetDeckStemSet(target);
        return _audio.HasStemPlayback(target) && targetStems is not null;
    }

    /// <summary>
    /// Skips waiting when the computed delay is zero or negative, and waits through the global
    /// pause otherwise.
    /// </summary>
    private async Task WaitForNextBassBeatAsync(DeckId source, AutomaticTransitionTiming timing, CancellationToken cancellationToken)
    {
        TimeSpan delay = await GetRealtimeHardCueDelayAsync(source, timing, cancellationToken);
        if (delay > TimeSpan.Zero)
        {
            await DelayRespectingGlobalPauseAsync(delay, cancellationToken);
        }
    }

    /// <summary>
    /// Gives drums and bass to exactly one deck and mutes them on the other. The owner's gain
    /// offsets the crossfader path: the path is floored at 0.5, so compensation is at most 2, and
    /// it is then multiplied by 1.06 for drums or 1.16 for bass and capped at 2.2. Example: a path
    /// of 0.7 gives drums about 1.51 and bass about 1.66. Decks without stem playback are left
    /// untouched.
    /// </summary>
    private void SetExclusiveLowEnd(DeckId source, DeckId target, bool targetOwnsLowEnd)
    {
        double value = CrossfaderSlider.Value;
        double sourcePath = Math.Max(0.5, GetCrossfadePathGain(source, value));
        double targetPath = Math.Max(0.5, GetCrossfadePathGain(target, value));
        double sourceCompensation = targetOwnsLowEnd ? 0.0 : Math.Min(2.0, 1.0 / sourcePath);
        double targetCompensation = targetOwnsLowEnd ? Math.Min(2.0, 1.0 / targetPath) : 0.0;

        if (_audio.HasStemPlayback(source))
        {
            _audio.SetStemGain(source, StemKind.Drums, Math.Min(2.2, sourceCompensation * 1.06));
            _audio.SetStemGain(source, StemKind.Bass, Math.Min(2.2, sourceCompensation * 1.16));
        }

        if (_audio.HasStemPlayback(target))
        {
            _audio.SetStemGain(target, StemKind.Drums, Math.Min(2.2, targetCompensation * 1.06));
            _audio.SetStemGain(target, StemKind.Bass, Math.Min(2.2, targetCompensation * 1.16));
        }
    }

    /// <summary>
    /// Splits the bridge beats into a shout of 1/8, double time of 3/8 and a release of the
    /// remaining half. BPMs outside the 20–300 range fall back to the timing's BPM. Example: 8 bars
    /// at 120 to 126 BPM gives 32 beats, so the stages take 2 s, about 5.85 s at 123 BPM, and about
    /// 7.62 s.
    /// </summary>
    private static (double ShoutSeconds, double DoubleTimeHoldSeconds, double FinalReleaseSeconds, double DurationSeconds) GetDrumBridgeDurations(
        AutomaticTransitionTiming timing,
        double? bridgeStartBpm = null,
        double? bridgeTargetBpm = null)
    {
        double displayedSourceBpm = bridgeStartBpm is > 20 and < 300 ? bridgeStartBpm.Value : timing.EffectiveBpm;
        double targetBpm = bridgeTargetBpm is > 20 and < 300 ? bridgeTargetBpm.Value : displayedSourceBpm;
        double totalBeats = Math.Max(1, timing.Bars) * 4.0;

        double shoutBeats = totalBeats / 8.0;
        double doubleBeats = totalBeats * 3.0 / 8.0;
        double releaseBeats = totalBeats - shoutBeats - doubleBeats;

        double bridgeTempoBpm = Math.Max(20.0, (displayedSourceBpm + targetBpm) / 2.0);

        double shout = shoutBeats * 60.0 / displayedSourceBpm;
        double doubleStage = doubleBeats * 60.0 / bridgeTempoBpm;
        double release = releaseBeats * 60.0 / targetBpm;
        return (shout, doubleStage, release, shout + doubleStage + release);
    }

    /// <summary>
    /// The audio engine, the deck model and the slider all receive the same clamped value, so the
    /// displayed tempo matches playback.
    /// </summary>
    private void SetDrumBridgeTempo(DeckId deck, double percent)
    {
        double clamped = Math.Clamp(percent, -16, 16);
        _audio.SetTempoPercent(deck, clamped);
        DeckEngine engine = deck == DeckId.A ? _deckA : _deckB;
        engine.TempoPercent = clamped;
        SetTempoSlider(deck, clamped);
    }
}
