/*
 * Runs three automatic deck-to-deck transitions as async loops. On each tick of
 * TransitionControlIntervalMilliseconds they set the crossfader, stem gains, EQ and status text
 * again, timed by clocks read through GetPauseAwareElapsed. The drum-bridge mode plays the
 * target's drum stem through a separate bridge player while the source deck's tempo ramps to the
 * target BPM, then seeks the target deck to the bridge's position and fades its stems in. The
 * legacy mode follows CreateMixSnapshot and swaps bass and kick once on a bass beat, and the vocal
 * handover seeks the target so its first vocal meets the source's last vocal. In every loop a
 * cancelled token, or both _aiPlayEnabled and _manualStyleTransition being false, ends the
 * transition with OperationCanceledException, and Lerp, SmoothStep and GetCrossfadePathGain supply
 * the shared curve math.
 */
using System.IO;
using System.Windows;
using ZalreDor.Audio.Engine;
using ZalreDor.Core.Models;
using ZalreDor.Decks;
using ZalreDor.Intelligence;

namespace ZalreDor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Drum-Bridge: der Drum-Stem des Zieltitels läuft zuerst separat im Tempo
    /// des alten Titels. Danach wird der alte Titel auf das Tempo des neuen
    /// gezogen, und zuletzt übernimmt der Zieltitel im Originaltempo.
    /// </summary>
    private async Task RunDrumBridgeTransitionAsync(
        DeckId source,
        DeckId target,
        AutomaticTransitionTiming timing,
        TransitionStyle style,
        bool vocalSafe,
        CancellationToken token)
    {
        // Any DeckId other than A maps to deck B. Each check up to the drum-hit search throws
        // InvalidOperationException before any gain, seek or tempo is changed, so a failed
        // precondition leaves both decks untouched.
        var sourceEngine = source == DeckId.A ? _deckA : _deckB;
        var targetEngine = target == DeckId.A ? _deckA : _deckB;
        var sourceTrack = sourceEngine.Track
            ?? throw new InvalidOperationException("Im laufenden Deck fehlt der Titel.");
        var targetTrack = targetEngine.Track
            ?? throw new InvalidOperationException("Im Zieldeck fehlt der Titel.");
        var targetStems = GetDeckStemSet(target)
            ?? throw new InvalidOperationException("Für die Drum-Bridge fehlen die Ziel-Stems.");
        var drumStemPath = targetStems.GetPath(StemKind.Drums);

        // The drum stem must be named and must already exist on disk, because the bridge player
        // opens it by path.
        if (string.IsNullOrWhiteSpace(drumStemPath) || !File.Exists(drumStemPath))
        {
            throw new InvalidOperationException("Der Drum-Stem des Zieltracks ist noch nicht verfügbar.");
        }

        // The pattern rejects a missing, zero or negative BPM, and also NaN, since NaN fails the >
        // comparison.
        if (sourceTrack.Bpm is not > 0.0 || targetTrack.Bpm is not > 0.0)
        {
            throw new InvalidOperationException("Die Drum-Bridge benötigt auf beiden Titeln eine BPM-Analyse.");
        }

        var nativeSourceBpm = sourceTrack.Bpm.Value;
        var nativeTargetBpm = targetTrack.Bpm.Value;
        var sourceInitialTempoPercent = _audio.GetTempoPercent(source);
        // This is the tempo the source must reach to match the target's native BPM: source 120 and
        // target 126 give (126 / 120 − 1) × 100 = +5 %.
        var sourceTargetTempoPercent = (nativeTargetBpm / nativeSourceBpm - 1.0) * 100.0;

        if (sourceTargetTempoPercent is < -16.0 or > 16.0)
        {
            throw new InvalidOperationException("Der alte Titel kann das Tempo des neuen Titels innerhalb ±16 % nicht erreichen.");
        }

        // The source may already be pitched, so its audible BPM is used: 120 BPM at +2 % gives
        // 122.4, and against a 126 BPM target the bridge starts at 122.4 / 126 ≈ 0.971 speed.
        var sourceEffectiveBpm = nativeSourceBpm * (1.0 + sourceInitialTempoPercent / 100.0);
        var startSpeedRatio = sourceEffectiveBpm / nativeTargetBpm;

        // Den Drum-Stem des Zieltracks höchstens um ±16 % im Tempo verschieben.
        if (startSpeedRatio is < 0.84 or > 1.16)
        {
            throw new InvalidOperationException("Der BPM-Abstand ist für eine saubere Drum-Bridge zu groß.");
        }

        // Without stem playback the source's drums cannot be muted by stem gain, so the low band
        // is cut by EQ instead in the intro and ramp.
        var sourceUsesStems = _audio.HasStemPlayback(source);

        // The manual mid and high values are kept so the automated EQ in the first two phases
        // changes only the low band.
        var sourceManualMid = source == DeckId.A ? _manualAMidDb : _manualBMidDb;
        var sourceManualHigh = source == DeckId.A ? _manualAHighDb : _manualBHighDb;

        // Intro-Anker: suche den ersten eindeutigen Bassschlag, statt beliebig
        // im Intro zu starten.
        var searchWindow = TimeSpan.FromSeconds(Math.Min(10.0, Math.Max(2.0, targetStems.Duration.TotalSeconds)));
        // The search window is the stem length clamped to 2–10 s: a 5 s stem is searched over 5 s,
        // a 60 s stem over 10 s, and a 1 s stem still over 2 s.
        var targetDrumStart = await _audio.FindDrumHitAsync(
            drumStemPath,
            TimeSpan.Zero,
            searchWindow,
            requireEnergyRise: true,
            token);

        if (!targetDrumStart.HasValue)
        {
            throw new InvalidOperationException("Im Drum-Intro wurde kein eindeutiger Bassschlag erkannt.");
        }

        // A global pause is waited out before the decks are changed.
        await WaitWhileGlobalPausedAsync(token);

        var sourceSide = AutomaticTransitionEngine.GetDeckSide(source);
        var targetSide = AutomaticTransitionEngine.GetDeckSide(target);
        // The crossfader moves in three legs: source side to 20 % during the intro, 20 % to 34 %
        // during the tempo ramp, and 34 % to the target side once the target deck takes over.
        var bridgeMixPoint = Lerp(sourceSide, targetSide, 0.20);
        var rampMixPoint = Lerp(sourceSide, targetSide, 0.34);
        var (introSeconds, rampSeconds, fullTrackSeconds, transitionSeconds) =
            GetDrumBridgeDurations(timing, sourceEffectiveBpm, nativeTargetBpm);
        var beatSeconds = 60.0 / nativeTargetBpm;
        // The bridge runs two target beats longer than the transition: at 126 BPM a beat is ≈0.476
        // s, so a 32 s transition gives ≈32.95 s.
        var physicalTargetDuration = TimeSpan.FromSeconds(transitionSeconds + beatSeconds * 2.0);
        // These values split the progress bar by phase time: an 8 s intro and 8 s ramp in a 32 s
        // transition give 25 and 50, and the takeover phase fills 50–100.
        var introProgressEnd = introSeconds / transitionSeconds * 100.0;
        var rampProgressEnd = (introSeconds + rampSeconds) / transitionSeconds * 100.0;

        // Der neue Titel wird angehalten und an den Anfang gesetzt.
        _audio.Pause(target);
        targetEngine.Pause();
        // The audio backend and the deck engine are paused and seeked as a pair, and the takeover
        // later seeks both to the same position.
        _audio.Seek(target, TimeSpan.Zero);
        targetEngine.Seek(TimeSpan.Zero);
        // Tempo 0 means the target will play at its native BPM, which matches the bridge's final
        // speed ratio of 1.0.
        SetDrumBridgeTempo(target, 0);

        ResetStemGains(source);

        // Every target stem starts at zero, so when the deck starts later only the stems faded in
        // by the takeover phase are audible.
        foreach (var stem in Enum.GetValues<StemKind>())
        {
            _audio.SetStemGain(target, stem, 0);
        }

        // The crossfader starts fully on the source.
        SetCrossfaderForDeck(source);

        // Der alte Kick verschwindet, statt als plötzlicher Energie-Sprung
        // stehenzubleiben.
        _audio.SetStemGain(source, StemKind.Drums, 0);
        // With the source kick removed, the bridge drums carry the beat, and the source's Other
        // stem is lowered to 0.68. The loops set these values again on every tick.
        _audio.SetStemGain(source, StemKind.Other, 0.68);

        if (!sourceUsesStems)
        {
            // The source's low band is cut to −10 dB, while mid and high stay at the manual
            // settings.
            SetAutomatedEq(source, new DeckEqSnapshot(-10.0, sourceManualMid, sourceManualHigh));
        }

        // The bridge starts at the detected hit and runs at startSpeedRatio, so its drums match
        // the source's current audible BPM.
        _audio.StartDrumBridge(drumStemPath, targetDrumStart.Value, physicalTargetDuration, startSpeedRatio, 1.0);

        // The finally block returns the source deck to the tempo it had before the transition,
        // whether the transition completes, is cancelled or throws.
        try
        {
            // ---------------- 1. Anker- und Warte-Intro ----------------
            var introWatch = StartPauseAwareClock();

            while (GetPauseAwareElapsed(introWatch).TotalSeconds < introSeconds)
            {
                token.ThrowIfCancellationRequested();
                await WaitWhileGlobalPausedAsync(token);

                // If both AI play and the manual style transition have been switched off, the
                // transition is abandoned like a cancellation.
                if (!_aiPlayEnabled && !_manualStyleTransition)
                {
                    throw new OperationCanceledException(token);
                }

                // Progress is clamped because the last tick can overshoot the phase length.
                var introProgress = Math.Clamp(GetPauseAwareElapsed(introWatch).TotalSeconds / introSeconds, 0.0, 1.0);
                var introFlow = SmoothStep(introProgress);
                var introMapped = Lerp(sourceSide, bridgeMixPoint, introFlow);

                SetTransitionCrossfader(introMapped, forceVisual: false);
                // The bridge speed, bridge gain and source stem levels are set again on every
                // tick, so changes made elsewhere during the intro do not last.
                _audio.SetDrumBridgeSpeedRatio(startSpeedRatio);
                _audio.SetDrumBridgeGain(1.0);
                _audio.SetStemGain(source, StemKind.Drums, 0);
                _audio.SetStemGain(source, StemKind.Other, 0.68);

                if (!sourceUsesStems)
                {
                    SetAutomatedEq(source, new DeckEqSnapshot(-10.0, sourceManualMid, sourceManualHigh));
                }

                UpdateTransitionVisuals(
                    introProgress * introProgressEnd,
                    $"Drum-Bridge {timing.Bars} Takte · Einstieg bei {sourceEffectiveBpm:0.0} BPM",
                    false);

                // Task.Delay with the token also throws on cancellation, so a cancel during the
                // wait ends the loop.
                await Task.Delay(TransitionControlIntervalMilliseconds, token);
            }

            // ---------------- 2. Tempo-Angleichung ----------------
            var rampWatch = StartPauseAwareClock();

            while (GetPauseAwareElapsed(rampWatch).TotalSeconds < rampSeconds)
            {
                token.ThrowIfCancellationRequested();
                await WaitWhileGlobalPausedAsync(token);

                if (!_aiPlayEnabled && !_manualStyleTransition)
                {
                    throw new OperationCanceledException(token);
                }

                var rampProgress = Math.Clamp(GetPauseAwareElapsed(rampWatch).TotalSeconds / rampSeconds, 0.0, 1.0);
                var rampFlow = SmoothStep(rampProgress);
                // SmoothStep eases the tempo change at both ends. Going from +2 % to +5 %, a flow
                // of 0.5 gives +3.5 %, so the source plays at 120 × 1.035 = 124.2 BPM.
                var rampTempoPercent = Lerp(sourceInitialTempoPercent, sourceTargetTempoPercent, rampFlow);
                SetDrumBridgeTempo(source, rampTempoPercent);

                var currentSourceBpm = nativeSourceBpm * (1.0 + rampTempoPercent / 100.0);
                // The bridge follows the source: at 124.2 BPM against a 126 BPM target, the speed
                // ratio is ≈0.986, and it reaches 1.0 when the ramp ends.
                _audio.SetDrumBridgeSpeedRatio(currentSourceBpm / nativeTargetBpm);
                _audio.SetDrumBridgeGain(1.0);

                var rampMapped = Lerp(bridgeMixPoint, rampMixPoint, rampFlow);
                SetTransitionCrossfader(rampMapped, forceVisual: false);
                _audio.SetStemGain(source, StemKind.Drums, 0);
                // The source's Other stem drops from 0.68 to 0.26 over the ramp, and without stems
                // the source's low band deepens from −10 to −18 dB.
                _audio.SetStemGain(source, StemKind.Other, Lerp(0.68, 0.26, rampFlow));

                if (!sourceUsesStems)
                {
                    SetAutomatedEq(source, new DeckEqSnapshot(
                        Lerp(-10.0, -18.0, rampFlow),
                        sourceManualMid,
                        sourceManualHigh));
                }

                UpdateTransitionVisuals(
                    introProgressEnd + rampProgress * (rampProgressEnd - introProgressEnd),
                    $"Drum-Bridge {timing.Bars} Takte · Titel 1 {currentSourceBpm:0.0} → {nativeTargetBpm:0.0} BPM · Titel 2 bleibt Original",
                    false);

                await Task.Delay(TransitionControlIntervalMilliseconds, token);
            }

            // The final values are set exactly, because the last ramp tick can stop with a flow
            // just below 1.
            SetDrumBridgeTempo(source, sourceTargetTempoPercent);
            _audio.SetDrumBridgeSpeedRatio(1.0);

            // Das Zieldeck an der aktuellen Position der Drum-Bridge übernehmen.
            var measuredTrackPosition = _audio.DrumBridgeSourcePosition;

            // The handover position is clamped between the detected drum hit and 250 ms before the
            // stem set's end. For example, a bridge position of 95 s in a 95.1 s stem set becomes
            // 94.85 s.
            if (measuredTrackPosition < targetDrumStart.Value)
            {
                measuredTrackPosition = targetDrumStart.Value;
            }

            var maxTrackPosition = targetStems.Duration - TimeSpan.FromMilliseconds(250.0);

            if (measuredTrackPosition > maxTrackPosition)
            {
                measuredTrackPosition = maxTrackPosition;
            }

            // The target is seeked in both the backend and the engine, so its bass, harmony and
            // vocals line up with the drums already heard from the bridge.
            _audio.Seek(target, measuredTrackPosition);
            targetEngine.Seek(measuredTrackPosition);
            SetDrumBridgeTempo(target, 0);

            StartDeckPlayback(target);
            // The target counts as playing from this point, which is after its playback has
            // started.
            await MarkWishPlayingAsync(targetTrack.Id);

            // ---------------- 3. Zieldeck übernimmt ----------------
            var fullWatch = StartPauseAwareClock();

            // In the takeover phase both decks run at the target's native BPM, and only the
            // crossfader, target stems and EQ move.
            while (GetPauseAwareElapsed(fullWatch).TotalSeconds < fullTrackSeconds)
            {
                token.ThrowIfCancellationRequested();
                await WaitWhileGlobalPausedAsync(token);

                if (!_aiPlayEnabled && !_manualStyleTransition)
                {
                    throw new OperationCanceledException(token);
                }

                var fullProgress = Math.Clamp(GetPauseAwareElapsed(fullWatch).TotalSeconds / fullTrackSeconds, 0.0, 1.0);
                var fullFlow = SmoothStep(fullProgress);
                SetDrumBridgeTempo(source, sourceTargetTempoPercent);
                _audio.SetDrumBridgeSpeedRatio(1.0);
                _audio.SetDrumBridgeGain(1.0);
                SetTransitionCrossfader(
                    Lerp(rampMixPoint, targetSide, fullFlow),
                    forceVisual: false);
                _audio.SetStemGain(source, StemKind.Drums, 0);
                _audio.SetStemGain(source, StemKind.Other, 0.26);

                // Drums und Other des Zieldecks bleiben stumm, solange die
                // Drum-Bridge läuft; die übrigen Stems kommen früh hinzu.
                _audio.SetStemGain(target, StemKind.Drums, 0);
                // The target's Drums and Other stay at zero because the bridge still supplies the
                // drums.
                _audio.SetStemGain(target, StemKind.Other, 0);
                // Bass, piano and guitar reach full level at 58 % of this phase: at 29 % the input
                // is 0.5, and SmoothStep(0.5) gives 0.5.
                var targetBassProgress = SmoothStep(Math.Clamp(fullProgress / 0.58, 0.0, 1.0));
                _audio.SetStemGain(target, StemKind.Bass, targetBassProgress);
                _audio.SetStemGain(target, StemKind.Piano, targetBassProgress);
                _audio.SetStemGain(target, StemKind.Guitar, targetBassProgress);

                // Mit Vocal Safe setzt der Zielgesang später ein.
                var minimumVocalProgress = vocalSafe ? 0.48 : 0.22;
                // The target's vocals start at 22 %, or at 48 % with vocal safe, and reach full
                // level at 88 % in both cases. With vocal safe, 68 % gives (0.68 − 0.48) / 0.40 =
                // 0.5, and SmoothStep gives 0.5.
                var targetVocalProgress = SmoothStep(Math.Clamp(
                    (fullProgress - minimumVocalProgress)
                    / Math.Max(0.18, 0.88 - minimumVocalProgress),
                    0.0,
                    1.0));
                _audio.SetStemGain(target, StemKind.Vocals, targetVocalProgress);

                // Mid and high come from the mix engine, while the low band is fixed at −24 dB on
                // the source and 0 dB on the target.
                var bridgeMix = _automaticTransition.CreateMixSnapshot(source, fullProgress, style, vocalSafe);
                SetAutomatedEq(source, new DeckEqSnapshot(-24.0, bridgeMix.SourceEq.MidDb, bridgeMix.SourceEq.HighDb));
                SetAutomatedEq(target, new DeckEqSnapshot(0.0, bridgeMix.TargetEq.MidDb, bridgeMix.TargetEq.HighDb));

                // The label changes below 0.05 and at or above 0.95 vocal level.
                var vocalPhase = targetVocalProgress < 0.05
                    ? "Titel 2 instrumental"
                    : targetVocalProgress < 0.95
                        ? "Vocal-Handover"
                        : "Titel 2 vollständig";
                UpdateTransitionVisuals(
                    rampProgressEnd + fullProgress * (100.0 - rampProgressEnd),
                    $"Drum-Bridge {timing.Bars} Takte · {vocalPhase} · beide Decks {nativeTargetBpm:0.0} BPM",
                    false);

                await Task.Delay(TransitionControlIntervalMilliseconds, token);
            }

            // The target's Drums and Other are raised before the bridge gain drops and the bridge
            // stops, so the drums pass from the bridge to the deck's own stem.
            SetTransitionCrossfader(targetSide, forceVisual: false);
            _audio.SetStemGain(source, StemKind.Drums, 0);
            _audio.SetStemGain(source, StemKind.Other, 0);

            _audio.SetStemGain(target, StemKind.Drums, 1.0);
            _audio.SetStemGain(target, StemKind.Other, 1.0);
            _audio.SetDrumBridgeGain(0);
            _audio.StopDrumBridge();
            AiTransitionProgress.Value = 100;
            AiTransitionStatusText.Text = $"Drum-Bridge vollständig: {timing.Bars} Takte · Titel 2 original bei {nativeTargetBpm:0.0} BPM";

            // All target stems, including vocals and bass, are set to full, because the last
            // takeover tick may have stopped just below 1.
            foreach (var stem in Enum.GetValues<StemKind>())
            {
                _audio.SetStemGain(target, stem, 1.0);
            }

            SetDrumBridgeTempo(target, 0);
        }
        finally
        {
            // The source always returns to its starting tempo, including on cancellation or error.
            SetDrumBridgeTempo(source, sourceInitialTempoPercent);
        }
    }

    /// <summary>
    /// Klassischer Übergang: der Crossfader folgt dem Mix-Verlauf, Bass/Kick
    /// wechseln einmal auf dem nächsten Bassschlag vom Quell- zum Zieldeck.
    /// </summary>
    private async Task RunLegacyTransitionAsync(
        DeckId source,
        DeckId target,
        AutomaticTransitionTiming timing,
        TransitionStyle style,
        bool vocalSafe,
        CancellationToken token)
    {
        // Swapping the low end by stem needs stems on both decks; otherwise only the EQ low band
        // is swapped.
        var stemLowEndAvailable = _audio.HasStemPlayback(source)
            && _audio.HasStemPlayback(target);

        if (stemLowEndAvailable)
        {
            // The false flag keeps bass and kick on the source, as the status text shown before
            // the swap says.
            SetExclusiveLowEnd(source, target, false);
        }

        // The mix snapshot at progress 0 sets the starting mid and high EQ, with the target's low
        // band cut to −24 dB.
        var firstMix = _automaticTransition.CreateMixSnapshot(source, 0.0, style, vocalSafe);
        SetAutomatedEq(source, new DeckEqSnapshot(0.0, firstMix.SourceEq.MidDb, firstMix.SourceEq.HighDb));
        SetAutomatedEq(target, new DeckEqSnapshot(-24.0, firstMix.TargetEq.MidDb, firstMix.TargetEq.HighDb));

        var targetTrack = target == DeckId.A ? _deckA.Track : _deckB.Track;
        var sourceBpm = (source == DeckId.A ? _deckA : _deckB).Track?.Bpm;
        // The target starts on the source's next bass beat, its beat phase lined up again with
        // the source's at that moment.
        await WaitForNextBassBeatAsync(source, timing, token);
        // The beat phase is aligned only when both BPM values are known and positive; otherwise
        // the target starts unaligned on the beat.
        if (targetTrack?.Bpm is > 0 && sourceBpm is > 0)
            AlignBeatPhase(target, source, targetTrack.Bpm.Value, sourceBpm.Value);
        StartDeckPlayback(target);

        // Marking the wish as playing needs a loaded target track.
        if (targetTrack is not null)
        {
            await MarkWishPlayingAsync(targetTrack.Id);
        }

        var bassSwapDone = false;
        // Übergangsfortschritt immer pause-bereinigt an Musikzeit koppeln.
        var stopwatch = StartPauseAwareClock();

        // The loop runs for TransitionDuration as measured by the pause-aware clock.
        while (GetPauseAwareElapsed(stopwatch) < timing.TransitionDuration)
        {
            token.ThrowIfCancellationRequested();
            await WaitWhileGlobalPausedAsync(token);

            if (!_aiPlayEnabled && !_manualStyleTransition)
            {
                throw new OperationCanceledException(token);
            }

            var progress = Math.Clamp(
                GetPauseAwareElapsed(stopwatch).TotalSeconds / timing.TransitionDuration.TotalSeconds,
                0.0,
                1.0);

            // At 46 % the loop stops for the next bass beat, and the crossfader does not move
            // during that wait. Progress is worked out again on the next tick, so the fader can
            // jump ahead afterwards.
            if (!bassSwapDone && progress >= 0.46)
            {
                AiTransitionStatusText.Text = "Bass/Kick-Wechsel wartet auf den nächsten Bassschlag …";
                await WaitForNextBassBeatAsync(source, timing, token);
                bassSwapDone = true;

                if (stemLowEndAvailable)
                {
                    SetExclusiveLowEnd(source, target, true);
                }
            }

            var mix = _automaticTransition.CreateMixSnapshot(source, progress, style, vocalSafe);

            SetTransitionCrossfader(mix.Crossfader, forceVisual: false);

            // The low-end assignment is set again on every tick, so it follows bassSwapDone.
            if (stemLowEndAvailable)
            {
                // Exklusive Bass/Kick-Zuordnung in jedem Schritt halten.
                SetExclusiveLowEnd(source, target, bassSwapDone);
            }

            // The EQ low band swaps with the stems: 0 dB on the deck that owns the low end and −24
            // dB on the other.
            var sourceBass = bassSwapDone ? -24.0 : 0.0;
            var targetBass = bassSwapDone ? 0.0 : -24.0;

            SetAutomatedEq(source, new DeckEqSnapshot(sourceBass, mix.SourceEq.MidDb, mix.SourceEq.HighDb));
            SetAutomatedEq(target, new DeckEqSnapshot(targetBass, mix.TargetEq.MidDb, mix.TargetEq.HighDb));

            var vocalText = mix.VocalSafeActive ? " · Vocal Safe" : string.Empty;
            var bassText = bassSwapDone ? " · Bass/Kick auf Zieldeck" : " · Bass/Kick auf Quelldeck";

            UpdateTransitionVisuals(
                progress * 100.0,
                $"{AutomaticTransitionEngine.GetStyleLabel(style)} · {mix.Stage}{vocalText}{bassText} · {progress * 100.0:0}%",
                force: false);

            await Task.Delay(TransitionControlIntervalMilliseconds, token);
        }

        // If the loop ended without a swap, for example with a zero TransitionDuration where the
        // loop never runs, the swap still happens on a bass beat before the final EQ.
        if (!bassSwapDone)
        {
            await WaitForNextBassBeatAsync(source, timing, token);

            if (stemLowEndAvailable)
            {
                SetExclusiveLowEnd(source, target, true);
            }
        }

        // The final snapshot at progress 1 leaves the source's low band cut and the target's low
        // band fully open.
        var finalMix = _automaticTransition.CreateMixSnapshot(source, 1.0, style, vocalSafe);
        SetAutomatedEq(source, new DeckEqSnapshot(-24.0, finalMix.SourceEq.MidDb, finalMix.SourceEq.HighDb));
        SetAutomatedEq(target, new DeckEqSnapshot(0.0, finalMix.TargetEq.MidDb, finalMix.TargetEq.HighDb));
    }

    /// <summary>
    /// Gesangs-Übergabe über Stems: der Zieltitel startet so, dass sein erster
    /// Gesang beim letzten Gesang des alten Titels einsetzt. Bass/Kick wechseln
    /// auf dem nächsten Bassschlag, danach wird der Gesang übergeben.
    /// </summary>
    private async Task RunStemVocalHandoverAsync(
        DeckId source,
        DeckId target,
        AutomaticTransitionTiming timing,
        TransitionStyle style,
        CancellationToken token)
    {
        // The target needs a stem set with a detected first vocal, while the source's stems are
        // optional.
        var targetStems = GetDeckStemSet(target) ?? throw new InvalidOperationException("Die Vocal-Marker des Zieldecks fehlen.");

        if (targetStems.FirstVocal is null)
        {
            throw new InvalidOperationException("Im Zieldeck wurde kein sicherer Gesangseinsatz erkannt.");
        }

        var targetFirstVocal = targetStems.FirstVocal.Value;
        var sourceStems = GetDeckStemSet(source);
        // The source's vocals can be compensated only when the source both plays stems and has a
        // stem set.
        var sourceUsesStems = _audio.HasStemPlayback(source) && sourceStems is not null;

        // Den Zieleinstieg so zurücklegen, dass der erste Gesang des Zieltitels
        // dort beginnt, wo der Gesang des alten Titels endet.
        var sourceDuration = _audio.GetDuration(source);
        var sourcePosition = _audio.GetPosition(source);
        // Each tempo ratio has a floor of 0.01, so a tempo at or below −100 % cannot produce a
        // zero or negative divisor.
        var sourceTempoRatio = Math.Max(0.01, 1.0 + _audio.GetTempoPercent(source) / 100.0);
        var targetTempoRatio = Math.Max(0.01, 1.0 + _audio.GetTempoPercent(target) / 100.0);
        var sourceBpm = (source == DeckId.A ? _deckA.Track : _deckB.Track)?.Bpm;
        // The beat length comes from the source BPM if known; otherwise the timing's beat duration
        // is scaled by the source's tempo ratio.
        var sourceBeatSeconds = sourceBpm.HasValue && sourceBpm.Value > 0.0
            ? 60.0 / sourceBpm.Value
            : timing.BeatDuration.TotalSeconds * sourceTempoRatio;
        // The safety tail is at least 0.25 s or one source beat, so at 120 BPM it is 0.5 s.
        var safetyTail = TimeSpan.FromSeconds(Math.Max(0.25, sourceBeatSeconds));
        // Without vocal markers, the handover point is two tails before the source's end.
        var sourceHandOverEnd = (sourceStems?.LastVocal ?? sourceDuration - safetyTail * 2.0);
        var sourceMaximumPlayableEnd = sourceDuration - safetyTail;

        // The handover point may not fall inside the last tail of the source.
        if (sourceHandOverEnd > sourceMaximumPlayableEnd)
        {
            sourceHandOverEnd = sourceMaximumPlayableEnd;
        }

        // The handover point may not lie behind the current playhead.
        if (sourceHandOverEnd < sourcePosition)
        {
            sourceHandOverEnd = sourcePosition;
        }

        // Track time left until the handover is converted to wall time: 20 s of track time at +5 %
        // lasts 20 / 1.05 ≈ 19.05 s.
        var sourceVisualPreRollSeconds =
            Math.Max(0.0, (sourceHandOverEnd - sourcePosition).TotalSeconds) / sourceTempoRatio;
        // A target whose first vocal is at 30 s and which runs at ratio 1.0 starts at 30 − 19.05 ≈
        // 10.95 s. If the pre-roll is longer than the intro, the target starts at 0.
        var targetStartOffsetSeconds =
            Math.Max(0.0, targetFirstVocal.TotalSeconds - sourceVisualPreRollSeconds * targetTempoRatio);
        var targetStartPosition = TimeSpan.FromSeconds(targetStartOffsetSeconds);
        _audio.Seek(target, targetStartPosition);

        // Zielgesang, Drums und Other des Zieldecks zunächst stumm.
        ResetStemGains(source);
        // Both decks start with all stems full, then the target's vocals, drums and other are
        // muted, and the low end stays with the source.
        ResetStemGains(target);
        _audio.SetStemGain(target, StemKind.Vocals, 0.0);
        _audio.SetStemGain(target, StemKind.Drums, 0.0);
        _audio.SetStemGain(target, StemKind.Other, 0.0);
        SetExclusiveLowEnd(source, target, false);

        // Der Crossfader beginnt beim alten Deck.
        SetCrossfaderForDeck(source);
        // The target starts while the crossfader is still fully on the source.
        StartDeckPlayback(target);

        var targetTrack = target == DeckId.A ? _deckA.Track : _deckB.Track;

        if (targetTrack is not null)
        {
            await MarkWishPlayingAsync(targetTrack.Id);
        }

        // -------------------------------------------------------------
        // Phase 1: Intro des Zieltitels bis zu seinem ersten Gesang.
        // -------------------------------------------------------------
        var targetPreVocalSpan = Math.Max(0.001, targetFirstVocal.TotalSeconds - targetStartPosition.TotalSeconds);
        // The span has a floor of 1 ms, so warm-up progress has no zero divisor when the target
        // starts exactly at its first vocal. During the intro the crossfader moves 30 % of the way
        // toward the target.
        var introMixPoint = Lerp(
            AutomaticTransitionEngine.GetDeckSide(source),
            AutomaticTransitionEngine.GetDeckSide(target),
            0.30);
        // A long intro changes only the status text.
        var longIntro = targetFirstVocal.TotalSeconds >= 12.0;

        // The loop ends when the target reaches its first vocal, or when it stops playing while no
        // global pause is active.
        while (_audio.GetPosition(target) < targetFirstVocal && (_audio.IsPlaying(target) || _globalPauseActive))
        {
            token.ThrowIfCancellationRequested();
            await WaitWhileGlobalPausedAsync(token);

            if (!_aiPlayEnabled && !_manualStyleTransition)
            {
                throw new OperationCanceledException(token);
            }

            var targetPosition = _audio.GetPosition(target);
            // Warm-up progress follows the target's actual playhead, not a clock, so seeks or
            // tempo changes show up directly.
            var warmupProgress = Math.Clamp(
                (targetPosition.TotalSeconds - targetStartPosition.TotalSeconds) / targetPreVocalSpan,
                0.0,
                1.0);
            var warmupFlow = SmoothStep(warmupProgress);
            var instrumentalMix = Lerp(
                AutomaticTransitionEngine.GetDeckSide(source),
                introMixPoint,
                warmupFlow);

            SetTransitionCrossfader(instrumentalMix, forceVisual: false);

            // Den alten Gesang gegen den Crossfader-Pegel auf voller
            // Lautstärke halten.
            var sourceLegGain = GetCrossfadePathGain(source, instrumentalMix);

            if (sourceUsesStems)
            {
                // Dividing by the crossfader's gain on this side cancels the fader's attenuation
                // on the vocals. At crossfader 0 the gain is ≈0.707, so vocals are boosted
                // ≈1.414×, and the 0.25 floor caps the boost at 4×.
                _audio.SetStemGain(source, StemKind.Vocals, 1.0 / Math.Max(0.25, sourceLegGain));
            }

            // The target's vocals and the low-end assignment are set again on every tick.
            _audio.SetStemGain(target, StemKind.Vocals, 0.0);
            SetExclusiveLowEnd(source, target, false);

            var introMessage = longIntro ? "Langes Intro" : "Instrumental-Intro";
            // The intro fills 0–55 % of the progress bar.
            UpdateTransitionVisuals(
                warmupProgress * 55.0,
                $"{introMessage} · alter Gesang bleibt voll · Bass/Kick noch auf Deck {source}",
                false);
            await Task.Delay(TransitionControlIntervalMilliseconds, token);
        }

        // -------------------------------------------------------------
        // Phase 2: Bass/Kick-Wechsel auf dem nächsten Bassschlag,
        // danach Gesang-Handover.
        // -------------------------------------------------------------
        AiTransitionStatusText.Text = "Vocal Safe · warte auf synchronen Bass/Kick-Wechsel …";
        // Bass and kick move to the target on the next source bass beat, before any vocals are
        // handed over.
        await WaitForNextBassBeatAsync(source, timing, token);
        SetExclusiveLowEnd(source, target, true);

        // Without source stems, the source's bass is cut by EQ to −24 dB, while mid and high stay
        // at the manual settings.
        if (!sourceUsesStems)
        {
            var sourceMid = source == DeckId.A ? _manualAMidDb : _manualBMidDb;
            var sourceHigh = source == DeckId.A ? _manualAHighDb : _manualBHighDb;
            SetAutomatedEq(source, new DeckEqSnapshot(-24.0, sourceMid, sourceHigh));
        }

        var beatDuration = timing.BeatDuration;
        // The vocal crossfade lasts one beat, clamped to 0.25–1.5 s, so at 120 BPM it takes 0.5 s
        // and the phase lasts at least 1.0 s.
        var vocalRampDuration = TimeSpan.FromSeconds(Math.Clamp(beatDuration.TotalSeconds, 0.25, 1.5));
        var preferredVocalSeconds = vocalRampDuration.TotalSeconds * 2.0;
        // The source's remaining track time is converted to wall time with the source tempo ratio.
        var remainingPlayable = _audio.GetDuration(source) - _audio.GetPosition(source);
        var maximumPlayableSeconds = Math.Max(preferredVocalSeconds, remainingPlayable.TotalSeconds / sourceTempoRatio);
        var minimumVocalSeconds = vocalRampDuration.TotalSeconds * 2.0;
        // The phase lasts the transition duration, shortened to the source's remaining wall time
        // but never below two vocal ramps. With a 16 s transition and 6 s remaining it lasts 6 s;
        // with 0.3 s remaining it still lasts 1.0 s.
        var finalDurationSeconds = Math.Max(
            minimumVocalSeconds,
            Math.Min(timing.TransitionDuration.TotalSeconds, maximumPlayableSeconds));
        var finalStopwatch = StartPauseAwareClock();

        while (GetPauseAwareElapsed(finalStopwatch).TotalSeconds < finalDurationSeconds)
        {
            token.ThrowIfCancellationRequested();
            await WaitWhileGlobalPausedAsync(token);

            if (!_aiPlayEnabled && !_manualStyleTransition)
            {
                throw new OperationCanceledException(token);
            }

            var elapsedSeconds = GetPauseAwareElapsed(finalStopwatch).TotalSeconds;
            var progress = Math.Clamp(elapsedSeconds / finalDurationSeconds, 0.0, 1.0);
            var flow = SmoothStep(progress);
            var targetSide = AutomaticTransitionEngine.GetDeckSide(target);
            // The crossfader moves from the intro point to the target side over the whole phase.
            var mapped = Lerp(introMixPoint, targetSide, flow);

            SetTransitionCrossfader(mapped, forceVisual: false);

            var elapsedInVocalSeconds = GetPauseAwareElapsed(finalStopwatch).TotalSeconds;
            // The vocal swap completes within vocalRampDuration, well before the crossfader
            // arrives; 0.25 s into a 0.5 s ramp gives 0.5.
            var vocalProgress = Math.Clamp(elapsedInVocalSeconds / vocalRampDuration.TotalSeconds, 0.0, 1.0);
            var sourceFader = GetCrossfadePathGain(source, mapped);
            var targetFader = GetCrossfadePathGain(target, mapped);
            if (sourceUsesStems)
            {
                // The source's vocals fade out linearly, compensated against the fader gain in the
                // same way as in the intro.
                _audio.SetStemGain(source, StemKind.Vocals, (1.0 - vocalProgress) / Math.Max(0.25, sourceFader));
            }

            // Den Zielgesang gegen den Crossfader-Pegel ausgleichen.
            _audio.SetStemGain(target, StemKind.Vocals, vocalProgress / Math.Max(0.25, targetFader));

            // Bass/Kick bleiben beim Zieldeck.
            SetExclusiveLowEnd(source, target, true);

            // The mix snapshot always runs with vocal safe on in this mode; it supplies only mid
            // and high, while the low band stays with the target.
            var sourceMix = _automaticTransition.CreateMixSnapshot(source, progress, style, vocalSafe: true);
            SetAutomatedEq(source, new DeckEqSnapshot(-24.0, sourceMix.SourceEq.MidDb, sourceMix.SourceEq.HighDb));
            SetAutomatedEq(target, new DeckEqSnapshot(0.0, sourceMix.TargetEq.MidDb, sourceMix.TargetEq.HighDb));

            var voiceMessage = vocalProgress < 1.0
                ? $"Vocal-Handover {vocalProgress * 100.0:0}%"
                : "Zielgesang volle Lautstärke";
            // This phase fills 55–100 % of the progress bar.
            UpdateTransitionVisuals(
                55.0 + progress * 45.0,
                $"{AutomaticTransitionEngine.GetStyleLabel(style)} · {voiceMessage} · Bass/Kick synchron auf Deck {target}",
                force: false);

            await Task.Delay(TransitionControlIntervalMilliseconds, token);
        }

        // The source's Bass, Piano and Guitar stems are not changed here; the low end was already
        // moved by SetExclusiveLowEnd.
        if (sourceUsesStems)
        {
            _audio.SetStemGain(source, StemKind.Vocals, 0.0);
            _audio.SetStemGain(source, StemKind.Drums, 0.0);
            _audio.SetStemGain(source, StemKind.Other, 0.0);
        }

        // The target's muted stems are set to full so it ends with every stem audible.
        _audio.SetStemGain(target, StemKind.Vocals, 1.0);
        _audio.SetStemGain(target, StemKind.Drums, 1.0);
        _audio.SetStemGain(target, StemKind.Other, 1.0);
    }

    /// <summary>
    /// Setzt alle Stems eines Decks auf volle Lautstärke.
    /// </summary>
    private void ResetStemGains(DeckId deck)
    {
        // Decks without stem playback are left unchanged.
        if (!_audio.HasStemPlayback(deck))
        {
            return;
        }

        foreach (var stem in Enum.GetValues<StemKind>())
        {
            _audio.SetStemGain(deck, stem, 1.0);
        }
    }

    /// <summary>
    /// This is an equal-power crossfade curve: −1 maps to an angle of 0 (deck A at 1, deck B at 0),
    /// +1 maps to π/2 (A at 0, B at 1), and 0 gives both ≈0.707. Since cos² + sin² = 1, summed
    /// power stays constant, and input outside ±1 is clamped.
    /// </summary>
    private static double GetCrossfadePathGain(DeckId deck, double crossfader)
    {
        var normalized = (Math.Clamp(crossfader, -1.0, 1.0) + 1.0) * Math.PI / 4.0;

        return deck == DeckId.A ? Math.Cos(normalized) : Math.Sin(normalized);
    }

    /// <summary>
    /// Progress is clamped, so the result never overshoots either end: Lerp(−1, 1, 1.5) gives 1.
    /// </summary>
    private static double Lerp(double start, double end, double progress)
    {
        return start + (end - start) * Math.Clamp(progress, 0.0, 1.0);
    }

    /// <summary>
    /// The cubic smoothstep has zero slope at 0 and 1, so ramps start and end gently: 0.25 gives
    /// 0.15625, and 0.5 gives 0.5.
    /// </summary>
    private static double SmoothStep(double progress)
    {
        var value = Math.Clamp(progress, 0.0, 1.0);

        return value * value * (3.0 - 2.0 * value);
    }

    /// <summary>
    /// A deck's playlist gets one AI pick only when it is empty; a playlist with any items is left
    /// alone.
    /// </summary>
    private void EnsureAiPlaylistCandidate(DeckId deck, TrackMetadata current)
    {
        var playlist = deck == DeckId.A ? DeckAPlaylist : DeckBPlaylist;

        if (playlist.Count > 0)
        {
            return;
        }

        // Tracks already queued on either deck, tracks in _playedTrackIds and tracks loaded on
        // either deck are excluded, and the HashSet collapses duplicates.
        var recentTrackIds = new HashSet<Guid>(
            DeckAPlaylist
                .Select(item => item.TrackId)
                .Concat(DeckBPlaylist.Select(item => item.TrackId))
                .Concat(_playedTrackIds));

        if (_deckA.Track is not null)
        {
            recentTrackIds.Add(_deckA.Track.Id);
        }

        if (_deckB.Track is not null)
        {
            recentTrackIds.Add(_deckB.Track.Id);
        }

        // One diverse candidate is chosen relative to the current track; if the filtered pool
        // leaves none, nothing is added.
        var nextAi = SelectDiverseAiCandidates(
                current,
                GetAiCandidatePool()
                    .Where(track => IsAiSelectableTrack(track) && !recentTrackIds.Contains(track.Id)),
                count: 1)
            .FirstOrDefault();

        if (nextAi is null)
        {
            return;
        }

        playlist.Add(CreateAiPlaylistItem(nextAi.Track, nextAi.Score));

        // If the added track has an active wish, it is marked as planned; the returned task is
        // discarded, so this method does not wait for it.
        if (_activeWishesByTrackId.ContainsKey(nextAi.Track.Id))
        {
            _ = MarkWishPlannedAsync(nextAi.Track.Id);
        }
    }
}
