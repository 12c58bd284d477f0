/*
 * Handles the window's deck transport, the global pause and resume, the EQ, crossfader and tempo
 * sliders, Auto-EQ, the Drum Bridge and Key Lock, and scores candidate tracks for next-track
 * recommendations. Global pause state is read and written under _globalPauseSync. Pausing records
 * which sources were playing, creates a fresh resume signal and stamps the start time. Resuming
 * adds the elapsed pause to a running total, restarts only the recorded sources and completes the
 * signal, which releases pause-aware waits and delays. Flags such as _eqUiUpdate and
 * _transitionCrossfaderUiUpdate mark slider values set by code, so the change handlers don't push
 * them to the engine again or save them as user settings.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ZalreDor.Core.Models;
using ZalreDor.Audio.Engine;
using ZalreDor.Intelligence;

namespace ZalreDor.App;

public partial class MainWindow
{
    /// <summary>
    /// Picks the deck that should receive a recommendation. If exactly one deck is playing, the
    /// other deck is chosen, and if both are playing the result is null. If neither is playing, the
    /// first empty deck is chosen. With both decks loaded and idle, the crossfader decides: a value
    /// of 0 or below gives B, and anything above 0 gives A.
    /// </summary>
    private DeckId? GetIdleDeckForRecommendation()
    {
        var aPlaying = _audio.IsPlaying(DeckId.A);
        var bPlaying = _audio.IsPlaying(DeckId.B);
        if (aPlaying && !bPlaying) return DeckId.B;
        if (bPlaying && !aPlaying) return DeckId.A;
        if (aPlaying && bPlaying) return null;
        if (_deckA.Track is null) return DeckId.A;
        if (_deckB.Track is null) return DeckId.B;
        return CrossfaderSlider.Value <= 0 ? DeckId.B : DeckId.A;
    }

    /// <summary>
    /// Produces a score from 0 to 99. Without a current track, only the candidate's energy counts:
    /// energy 80 gives 65 + 20 = 85. Otherwise the score is 10 plus a BPM part (up to 40), an
    /// energy part (up to 30) and a genre part (10 or 20). Example: 124 vs 126 BPM gives 36, energy
    /// 70 vs 60 gives 26.5, and a matching genre gives 20, for 92.5 in total.
    /// </summary>
    private static double CalculatePlaylistScore(TrackMetadata? current, TrackMetadata candidate)
    {
        if (current is null)
            return Math.Clamp(65 + candidate.Energy * 0.25, 0, 99);

        // Both BPMs must be present and positive. Each BPM of difference costs 2 points, so a gap
        // of 20 or more scores 0. If either BPM is missing, a flat 18 is used.
        var bpmScore = current.Bpm is > 0 && candidate.Bpm is > 0
            ? Math.Max(0, 40 - Math.Abs(current.Bpm.Value - candidate.Bpm.Value) * 2)
            : 18;
        var energyScore = Math.Max(0, 30 - Math.Abs(current.Energy - candidate.Energy) * .35);
        // A blank current genre scores 10 even when the candidate's genre is also blank.
        var genreScore = !string.IsNullOrWhiteSpace(current.Genre) &&
                         string.Equals(current.Genre, candidate.Genre, StringComparison.OrdinalIgnoreCase)
            ? 20
            : 10;
        // The unclamped maximum is 10 + 40 + 30 + 20 = 100, so the clamp caps a perfect match at
        // 99.
        return Math.Clamp(10 + bpmScore + energyScore + genreScore, 0, 99);
    }

    private void DeckA_Play(object sender, RoutedEventArgs e) => TogglePlay(DeckId.A);
    private void DeckB_Play(object sender, RoutedEventArgs e) => TogglePlay(DeckId.B);

    /// <summary>
    /// A deck counts as playing if either the audio engine or the deck model reports it. This makes
    /// pause act on a deck even when the two disagree.
    /// </summary>
    private bool IsDeckActivelyPlaying(DeckId deck)
    {
        var engine = deck == DeckId.A ? _deckA : _deckB;
        return _audio.IsPlaying(deck) || engine.State == DeckState.Playing;
    }

    /// <summary>
    /// Any pending stem preparation for the loaded track is cancelled before playback starts. The
    /// engine is started first, then the deck model.
    /// </summary>
    private void StartDeckPlayback(DeckId deck)
    {
        var engine = deck == DeckId.A ? _deckA : _deckB;

        if (engine.Track is { } track)
            _stemCache?.CancelPreparation(track.Id);

        _audio.Play(deck);
        engine.Play();
        UpdatePlaybackPowerRequest();
    }

    private void TogglePlay(DeckId deck)
    {
        var engine = deck == DeckId.A ? _deckA : _deckB;
        if (engine.Track is null)
        {
            StatusText.Text = $"Deck {deck} ist leer. Bitte einen Titel laden.";
            return;
        }

        // While a stem switch is running on this deck, the press is only recorded as a play
        // request. No toggle happens now.
        var deckStemSwitchInProgress = deck == DeckId.A ? _deckAStemSwitchInProgress : _deckBStemSwitchInProgress;
        if (deckStemSwitchInProgress)
        {
            if (deck == DeckId.A) _deckAPlayAfterStemSwitch = true;
            else _deckBPlayAfterStemSwitch = true;
            StatusText.Text = $"Deck {deck}: Streams werden gerade sicher aktiviert · Play startet direkt danach.";
            return;
        }

        if (IsDeckActivelyPlaying(deck))
        {
            _audio.Pause(deck);
            engine.Pause();
        }
        else
        {
            StartDeckPlayback(deck);
        }

        // Displays and recommendations are refreshed after both pause and play, because the idle
        // deck may have changed.
        UpdateDeckDisplays();
        RefreshNextTrackRecommendations();
    }

    /// <summary>
    /// Returns a signal that is already completed, so awaiting it continues at once.
    /// RunContinuationsAsynchronously keeps continuations off the thread that completes the signal.
    /// </summary>
    private static TaskCompletionSource<bool> CreateCompletedPauseSignal()
    {
        var source = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        source.TrySetResult(true);
        return source;
    }

    /// <summary>
    /// Total paused time is the finished pauses plus the running time of any pause still in
    /// progress. Both are read under the same lock that pause and resume use.
    /// </summary>
    private TimeSpan GetGlobalPausedDuration()
    {
        lock (_globalPauseSync)
        {
            var paused = _globalPauseAccumulated;
            if (_globalPauseStartedTimestamp is { } startedAt)
                paused += Stopwatch.GetElapsedTime(startedAt);
            return paused;
        }
    }

    /// <summary>
    /// Captures the current timestamp together with the pause total at this moment. That total
    /// later serves as the baseline for subtracting pauses.
    /// </summary>
    private PauseAwareClock StartPauseAwareClock() =>
        new(Stopwatch.GetTimestamp(), GetGlobalPausedDuration());

    /// <summary>
    /// Subtracts only the pause time gathered since the clock started. Example: 5 s raw elapsed
    /// with a 2 s pause in between gives 3 s.
    /// </summary>
    private TimeSpan GetPauseAwareElapsed(PauseAwareClock clock)
    {
        var rawElapsed = Stopwatch.GetElapsedTime(clock.StartedTimestamp);
        var pausedInClock = GetGlobalPausedDuration() - clock.PausedBaseline;
        return rawElapsed - pausedInClock;
    }

    /// <summary>
    /// Returns at once when no pause is active. Otherwise it awaits the resume signal of the pause
    /// in effect, captured under the lock; cancellation ends the wait with an
    /// OperationCanceledException.
    /// </summary>
    private async Task WaitWhileGlobalPausedAsync(CancellationToken cancellationToken)
    {
        Task pauseSignal;
        lock (_globalPauseSync)
        {
            if (!_globalPauseActive) return;
            pauseSignal = _globalPauseResumeSignal.Task;
        }

        await pauseSignal.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for the given delay, counting only time when no pause is active. The wait is cut into
    /// slices of at most 100 ms, so a pause that starts mid-delay is noticed within one slice.
    /// Example: a 250 ms delay interrupted by a 1 s pause finishes after about 1.25 s of wall time.
    /// </summary>
    private async Task DelayRespectingGlobalPauseAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        if (delay <= TimeSpan.Zero) return;

        // The remaining time is recomputed on every pass from the pause-aware clock, so a long
        // pause never shortens the wait.
        var clock = StartPauseAwareClock();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await WaitWhileGlobalPausedAsync(cancellationToken).ConfigureAwait(false);

            var remaining = delay - GetPauseAwareElapsed(clock);
            if (remaining <= TimeSpan.Zero) return;

            var slice = remaining > TimeSpan.FromMilliseconds(100)
                ? TimeSpan.FromMilliseconds(100)
                : remaining;
            await Task.Delay(slice, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// _globalPauseActive is read here without the lock; both branches check it again under the
    /// lock before changing state.
    /// </summary>
    private void GlobalPause_Click(object sender, RoutedEventArgs e)
    {
        if (_globalPauseActive)
        {
            ResumeGlobalPlayback();
            return;
        }

        PauseGlobalPlayback();
    }

    private void PauseGlobalPlayback()
    {
        // Snapshot of what is audible right now. Resume restarts exactly these sources and nothing
        // else.
        _globalPauseDeckAWasPlaying = IsDeckActivelyPlaying(DeckId.A);
        _globalPauseDeckBWasPlaying = IsDeckActivelyPlaying(DeckId.B);
        _globalPausePreviewWasPlaying = _audio.IsPreviewPlaying;
        _globalPauseDrumBridgeWasPlaying = _audio.IsDrumBridgePlaying;
        _globalPauseRemixWasPlaying = _audio.IsRemixClipPlaying;

        lock (_globalPauseSync)
        {
            if (_globalPauseActive) return;
            // Each pause gets a new signal, so waiters that captured it are released by the
            // matching resume.
            _globalPauseResumeSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _globalPauseStartedTimestamp = Stopwatch.GetTimestamp();
            _globalPauseActive = true;
        }

        // Pending AI preparation must not switch stems or start audio while the
        // global PAUSE state is active.
        _aiStemCts?.Cancel();
        _aiStemCts?.Dispose();
        _aiStemCts = null;
        // Cancels stem warmup on both loaded decks so neither of them switches stems during the
        // pause.
        CancelLoadedDeckStemWarmup(DeckId.A);
        CancelLoadedDeckStemWarmup(DeckId.B);

        if (_globalPauseDeckAWasPlaying)
        {
            _audio.Pause(DeckId.A);
            _deckA.Pause();
        }

        if (_globalPauseDeckBWasPlaying)
        {
            _audio.Pause(DeckId.B);
            _deckB.Pause();
        }

        if (_globalPausePreviewWasPlaying)
            _audio.PausePreview();

        if (_globalPauseDrumBridgeWasPlaying)
            _audio.PauseDrumBridge();

        if (_globalPauseRemixWasPlaying)
            _audio.PauseRemixClip();

        GlobalPauseButton.Content = "▶ FORTSETZEN";
        GlobalPauseButton.ToolTip = "Decks, Monitor und KI-Play an den vorherigen Positionen fortsetzen.";
        UpdateDeckDisplays();
        UpdateMonitorCDisplay();
        StatusText.Text = _aiPlayEnabled
            ? "Pause: Decks, Monitor und KI-Play sind eingefroren · erneuter Klick setzt alles fort."
            : "Pause: Decks und Monitor sind eingefroren · erneuter Klick setzt alles fort.";
    }

    /// <summary>
    /// Adds the finished pause to the accumulated total and clears the start timestamp. It also
    /// captures the signal that must be completed.
    /// </summary>
    private void ResumeGlobalPlayback()
    {
        TaskCompletionSource<bool> pauseSignal;
        lock (_globalPauseSync)
        {
            if (!_globalPauseActive) return;
            if (_globalPauseStartedTimestamp is { } startedAt)
                _globalPauseAccumulated += Stopwatch.GetElapsedTime(startedAt);
            _globalPauseStartedTimestamp = null;
            _globalPauseActive = false;
            pauseSignal = _globalPauseResumeSignal;
        }

        // A deck restarts only if it was playing at pause time and still has a track loaded.
        if (_globalPauseDeckAWasPlaying && _deckA.Track is not null)
        {
            _audio.Play(DeckId.A);
            _deckA.Play();
        }

        if (_globalPauseDeckBWasPlaying && _deckB.Track is not null)
        {
            _audio.Play(DeckId.B);
            _deckB.Play();
        }

        if (_globalPausePreviewWasPlaying)
            _audio.PlayPreview();

        if (_globalPauseDrumBridgeWasPlaying)
            _audio.ResumeDrumBridge();

        if (_globalPauseRemixWasPlaying)
            _audio.ResumeRemixClip();

        if (_aiPlayEnabled)
        {
            _aiStemCts?.Cancel();
            _aiStemCts?.Dispose();
            // The AI stem token is recreated, linked to the window lifetime, only when stem
            // separation is enabled; otherwise it stays null.
            _aiStemCts = _stemSeparationEnabled
                ? CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token)
                : null;
            QueueAiStemWarmup();
        }

        RequeueIdleLoadedDeckStemsAsync();

        GlobalPauseButton.Content = "⏸ PAUSE";
        GlobalPauseButton.ToolTip = "Deck A, Deck B, Monitor C und KI-Play pausieren beziehungsweise fortsetzen.";
        // The signal is completed after audio has restarted, so pause-aware waits continue with
        // the sources already running.
        pauseSignal.TrySetResult(true);
        UpdateDeckDisplays();
        UpdateMonitorCDisplay();
        RefreshNextTrackRecommendations();
        StatusText.Text = _aiPlayEnabled
            ? "Wiedergabe und KI-Play wurden an den vorherigen Positionen fortgesetzt."
            : "Wiedergabe wurde an den vorherigen Positionen fortgesetzt.";

        // The snapshot is cleared so a later resume can't restart sources from an old pause.
        _globalPauseDeckAWasPlaying = false;
        _globalPauseDeckBWasPlaying = false;
        _globalPausePreviewWasPlaying = false;
        _globalPauseDrumBridgeWasPlaying = false;
        _globalPauseRemixWasPlaying = false;
    }

    /// <summary>
    /// Cueing stops AI-play first, so an automated transition can't keep driving the deck after the
    /// cue.
    /// </summary>
    private void DeckA_Cue(object sender, RoutedEventArgs e) { StopAiPlayForManualStop(); _audio.Cue(DeckId.A); _deckA.Cue(); UpdateDeckDisplays(); StatusText.Text = "Deck A gestoppt. KI-Play wurde beendet."; }
    private void DeckB_Cue(object sender, RoutedEventArgs e) { StopAiPlayForManualStop(); _audio.Cue(DeckId.B); _deckB.Cue(); UpdateDeckDisplays(); StatusText.Text = "Deck B gestoppt. KI-Play wurde beendet."; }

    /// <summary>
    /// Resets all AI-play state and cancels its transition and stem work. It then resets stem gains
    /// and puts the manual EQ values back on both decks, replacing any automated EQ. The toggle is
    /// only touched when it is checked.
    /// </summary>
    private void StopAiPlayForManualStop()
    {
        _aiPlayEnabled = false;
        _aiPlayBusy = false;
        _aiPreparedDeck = null;
        _aiTransitionCts?.Cancel();
        _aiTransitionCts = null;
        _aiStemCts?.Cancel();
        _aiStemCts?.Dispose();
        _aiStemCts = null;
        _aiTransitionRunning = false;
        AiTransitionProgress.Value = 0;
        AiTransitionStatusText.Text = "Auto-Übergang: gestoppt";
        ResetStemGains(DeckId.A);
        ResetStemGains(DeckId.B);
        RestoreManualEq();
        if (KiPlayToggle.IsChecked == true)
            KiPlayToggle.IsChecked = false;
    }

    /// <summary>
    /// Gain goes to the engine only while it runs, but the setting is saved either way.
    /// </summary>
    private void DeckGain_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_audio.IsRunning)
            _audio.SetDeckGain(sender == DeckAGainSlider ? DeckId.A : DeckId.B, e.NewValue);
        SchedulePlayerStateSave();
    }

    /// <summary>
    /// Changes made by SetEqForDeck, and any change while the engine is stopped, are ignored; in
    /// those cases the manual values are neither updated nor saved. Any tag other than "A" selects
    /// deck B.
    /// </summary>
    private void Eq_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_eqUiUpdate || !_audio.IsRunning) return;
        if (sender is not RangeBase { Tag: string tag }) return;
        var deck = tag == "A" ? DeckId.A : DeckId.B;

        // All three sliders of the deck are copied, not just the sender, so the manual fields
        // always mirror the sliders.
        if (deck == DeckId.A)
        {
            _manualALowDb = DeckALowEqSlider.Value;
            _manualAMidDb = DeckAMidEqSlider.Value;
            _manualAHighDb = DeckAHighEqSlider.Value;
        }
        else
        {
            _manualBLowDb = DeckBLowEqSlider.Value;
            _manualBMidDb = DeckBMidEqSlider.Value;
            _manualBHighDb = DeckBHighEqSlider.Value;
        }

        ApplyManualEqToDeck(deck);
        SchedulePlayerStateSave();
    }

    private void ApplyManualEqToDeck(DeckId deck)
    {
        var eq = deck == DeckId.A
            ? new DeckEqSnapshot(_manualALowDb, _manualAMidDb, _manualAHighDb)
            : new DeckEqSnapshot(_manualBLowDb, _manualBMidDb, _manualBHighDb);
        SetEqForDeck(deck, eq);
    }

    /// <summary>
    /// Unlike Eq_ValueChanged, this leaves the manual fields untouched, so RestoreManualEq can undo
    /// automated EQ.
    /// </summary>
    private void SetAutomatedEq(DeckId deck, DeckEqSnapshot eq)
    {
        SetEqForDeck(deck, eq);
    }

    private void SetEqForDeck(DeckId deck, DeckEqSnapshot eq)
    {
        // The flag makes Eq_ValueChanged ignore these assignments, so the values set here don't
        // overwrite the manual EQ. The finally block clears it even if an assignment throws.
        _eqUiUpdate = true;
        try
        {
            if (deck == DeckId.A)
            {
                DeckALowEqSlider.Value = eq.LowDb;
                DeckAMidEqSlider.Value = eq.MidDb;
                DeckAHighEqSlider.Value = eq.HighDb;
                // The format shows a sign on non-zero values: 3 becomes "+3.0", -1.5 becomes
                // "-1.5" and 0 becomes "0.0".
                DeckAEqText.Text = $"EQ A: L {eq.LowDb:+0.0;-0.0;0.0} · M {eq.MidDb:+0.0;-0.0;0.0} · H {eq.HighDb:+0.0;-0.0;0.0} dB";
            }
            else
            {
                DeckBLowEqSlider.Value = eq.LowDb;
                DeckBMidEqSlider.Value = eq.MidDb;
                DeckBHighEqSlider.Value = eq.HighDb;
                DeckBEqText.Text = $"EQ B: L {eq.LowDb:+0.0;-0.0;0.0} · M {eq.MidDb:+0.0;-0.0;0.0} · H {eq.HighDb:+0.0;-0.0;0.0} dB";
            }
        }
        finally
        {
            _eqUiUpdate = false;
        }

        // The sliders and text are updated even while the engine is stopped; only the engine call
        // depends on it running.
        if (_audio.IsRunning) _audio.SetDeckEq(deck, eq.LowDb, eq.MidDb, eq.HighDb);
    }

    private void RestoreManualEq()
    {
        ApplyManualEqToDeck(DeckId.A);
        ApplyManualEqToDeck(DeckId.B);
    }

    private void UpdateNormalizationDisplay(DeckId deck, double? db)
    {
        // A null gain shows a dash in place of the value.
        var text = db is null
            ? $"Norm. {(deck == DeckId.A ? "A" : "B")}: — dB"
            : $"Norm. {(deck == DeckId.A ? "A" : "B")}: {db.Value:+0.0;-0.0;0.0} dB";
        if (deck == DeckId.A) DeckANormalizationText.Text = text;
        else DeckBNormalizationText.Text = text;
    }

    private void Crossfader_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Values written by SetTransitionCrossfader are skipped, because that method already set
        // the engine and they must not be saved as user settings.
        if (!_transitionCrossfaderUiUpdate && _audio.IsRunning) _audio.SetCrossfader(e.NewValue);
        if (!_transitionCrossfaderUiUpdate) SchedulePlayerStateSave();
    }

    /// <summary>
    /// The engine gets every value, clamped to [-1, 1], but the slider is redrawn at most once per
    /// CrossfaderVisualIntervalMilliseconds unless forceVisual is set. A timestamp of 0 means the
    /// slider was never drawn, so the first call always draws.
    /// </summary>
    private void SetTransitionCrossfader(double value, bool forceVisual = false)
    {
        value = Math.Clamp(value, -1.0, 1.0);

        if (_audio.IsRunning)
            _audio.SetCrossfader(value);

        var now = Stopwatch.GetTimestamp();
        if (!forceVisual &&
            _lastCrossfaderVisualTimestamp != 0 &&
            Stopwatch.GetElapsedTime(_lastCrossfaderVisualTimestamp, now) < TimeSpan.FromMilliseconds(CrossfaderVisualIntervalMilliseconds))
        {
            return;
        }

        _lastCrossfaderVisualTimestamp = now;
        _transitionCrossfaderUiUpdate = true;
        try
        {
            // Differences under 0.0005 are skipped to avoid needless slider updates.
            if (Math.Abs(CrossfaderSlider.Value - value) > 0.0005)
                CrossfaderSlider.Value = value;
        }
        finally
        {
            _transitionCrossfaderUiUpdate = false;
        }
    }

    /// <summary>
    /// Throttles the progress bar and status text the same way as the crossfader. Progress is
    /// clamped to 0–100.
    /// </summary>
    private void UpdateTransitionVisuals(double progress, string status, bool force = false)
    {
        var now = Stopwatch.GetTimestamp();
        if (!force &&
            _lastTransitionTextTimestamp != 0 &&
            Stopwatch.GetElapsedTime(_lastTransitionTextTimestamp, now) < TimeSpan.FromMilliseconds(TransitionTextIntervalMilliseconds))
        {
            return;
        }

        _lastTransitionTextTimestamp = now;
        AiTransitionProgress.Value = Math.Clamp(progress, 0, 100);
        AiTransitionStatusText.Text = status;
    }

    private void Tempo_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Engine and deck model are both given the new percent so that tempo text and saved state
        // match what is heard.
        if (_tempoUiUpdate || !_audio.IsRunning) return;
        var deck = sender == DeckATempoSlider ? DeckId.A : DeckId.B;
        _audio.SetTempoPercent(deck, e.NewValue);
        var engine = deck == DeckId.A ? _deckA : _deckB;
        engine.TempoPercent = e.NewValue;
        UpdateTempoText(deck);
        SchedulePlayerStateSave();
    }

    private void DrumBridge_Changed(object sender, RoutedEventArgs e)
    {
        ApplyDrumBridgeSelection(showStatus: true);
        SchedulePlayerStateSave();
    }

    private void AutoEq_Changed(object sender, RoutedEventArgs e)
    {
        // Both decks get their current profile with the new enabled flag. Status text is shown
        // only once the window is loaded and state is not being restored.
        var enabled = AutoEqCheckBox.IsChecked == true;

        if (_audio.IsRunning)
        {
            _audio.SetDeckAutoEq(DeckId.A, _deckAAutoEqProfile, enabled, _autoEqTransitionSeconds);
            _audio.SetDeckAutoEq(DeckId.B, _deckBAutoEqProfile, enabled, _autoEqTransitionSeconds);
        }

        if (enabled)
        {
            ReanalyzeLoadedDecksForAutoEq();
            if (IsLoaded && !_restoringPlayerState)
                StatusText.Text = "Auto-EQ aktiv: Geladene Titel werden analysiert und weich korrigiert. Der manuelle LOW/MID/HIGH-EQ bleibt zusätzlich aktiv.";
        }
        else
        {
            CancelAutoEqAnalysis(DeckId.A);
            CancelAutoEqAnalysis(DeckId.B);
            UpdateAutoEqTooltip(DeckId.A, AutoEqProfile.Flat("ausgeschaltet"));
            UpdateAutoEqTooltip(DeckId.B, AutoEqProfile.Flat("ausgeschaltet"));
            if (IsLoaded && !_restoringPlayerState)
                StatusText.Text = "Auto-EQ ausgeschaltet. Die manuellen Deck-EQs bleiben unverändert aktiv.";
        }

        SchedulePlayerStateSave();
    }

    /// <summary>
    /// A new options object is built on every read from the current field values.
    /// </summary>
    private AutoEqOptions CurrentAutoEqOptions =>
        new(_autoEqStrength, _autoEqMaxCorrectionDb, _autoEqOnlyProblemTracks, _autoEqTransitionSeconds);

    /// <summary>
    /// When Auto-EQ is off, only the disabled state is pushed to the engine. When it is on, each
    /// loaded deck is queued for analysis.
    /// </summary>
    private void ReanalyzeLoadedDecksForAutoEq()
    {
        if (AutoEqCheckBox.IsChecked != true)
        {
            if (_audio.IsRunning)
            {
                _audio.SetDeckAutoEq(DeckId.A, _deckAAutoEqProfile, false, _autoEqTransitionSeconds);
                _audio.SetDeckAutoEq(DeckId.B, _deckBAutoEqProfile, false, _autoEqTransitionSeconds);
            }
            return;
        }

        if (_deckA.Track is { } trackA)
            QueueAutoEqAnalysis(DeckId.A, trackA);

        if (_deckB.Track is { } trackB)
            QueueAutoEqAnalysis(DeckId.B, trackB);
    }

    /// <summary>
    /// Any earlier analysis for the deck is cancelled first, so at most one runs per deck. If
    /// Auto-EQ is off or no service exists, the stored profile is applied with enabling off.
    /// </summary>
    private void QueueAutoEqAnalysis(DeckId deck, TrackMetadata track)
    {
        CancelAutoEqAnalysis(deck);

        if (AutoEqCheckBox.IsChecked != true || _autoEqService is null)
        {
            var fallback = deck == DeckId.A ? _deckAAutoEqProfile : _deckBAutoEqProfile;
            if (_audio.IsRunning)
                _audio.SetDeckAutoEq(deck, fallback, enabled: false, _autoEqTransitionSeconds);
            return;
        }

        // The token is linked to the window lifetime and stored per deck, so CancelAutoEqAnalysis
        // can stop this run. The analysis task itself is not awaited.
        var deckCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        if (deck == DeckId.A) _deckAAutoEqCts = deckCts;
        else _deckBAutoEqCts = deckCts;

        _ = RefreshDeckAutoEqAsync(deck, track, deckCts);
    }

    private void CancelAutoEqAnalysis(DeckId deck)
    {
        var ownerCts = deck == DeckId.A ? _deckAAutoEqCts : _deckBAutoEqCts;
        if (ownerCts is null) return;
        // Any exception from Cancel is ignored; the field is cleared in every case.
        try { ownerCts.Cancel(); } catch { }
        if (deck == DeckId.A) _deckAAutoEqCts = null;
        else _deckBAutoEqCts = null;
    }

    private void UpdateAutoEqTooltip(DeckId deck, AutoEqProfile profile)
    {
        // The band line appears only when gains exist. Confidence uses P0, so 0.87 shows as 87
        // percent.
        var bands = profile.BandGainsDb.Count == 0
            ? string.Empty
            : string.Join(" · ", profile.BandGainsDb.Select(value => $"{value:+0.0;-0.0;0.0}"));

        var tooltip = $"Auto-EQ {(deck == DeckId.A ? "A" : "B")}: {profile.Summary}" +
                      (string.IsNullOrWhiteSpace(bands) ? "" : Environment.NewLine + "8 Bänder: " + bands + " dB") +
                      Environment.NewLine +
                      $"Konfidenz: {profile.Confidence:P0}";

        if (deck == DeckId.A) DeckAEqText.ToolTip = tooltip;
        else DeckBEqText.ToolTip = tooltip;
    }

    private void ApplyDrumBridgeSelection(bool showStatus)
    {
        var enabled = DrumBridgeCheckBox.IsChecked == true;
        // Both Key Lock toggles stay enabled in either mode; enabling the bridge switches them off
        // once but doesn't lock them.
        DeckAKeyLock.IsEnabled = true;
        DeckBKeyLock.IsEnabled = true;

        if (enabled)
        {
            ForceDrumBridgeDeckKeyLocksOff();
            if (_aiPlayEnabled) QueueAiStemWarmup();
            RefreshDeckWaveformMarkers(DeckId.A);
            RefreshDeckWaveformMarkers(DeckId.B);

            if (showStatus)
            {
                AiTransitionStatusText.Text = "Drum-Bridge aktiv · Deck-Keylocks wurden ausgeschaltet";
                StatusText.Text = "Drum Bridge aktiv: Beide Keylocks wurden ausgeschaltet. Sie bleiben manuell bedienbar; direkt vor der Bridge werden sie nochmals sicher ausgeschaltet.";
            }
        }
        else
        {
            RefreshDeckWaveformMarkers(DeckId.A);
            RefreshDeckWaveformMarkers(DeckId.B);

            if (showStatus)
            {
                AiTransitionStatusText.Text = VocalSafeCheckBox.IsChecked == true ? "Drum-Bridge aus · Vocal Safe bleibt aktiv" : "Drum-Bridge aus · normaler KI-Crossfade";
                StatusText.Text = "Drum Bridge ausgeschaltet. Die Keylock-Schalter bleiben manuell bedienbar.";
            }
        }
    }

    /// <summary>
    /// The engine's Key Lock is turned off directly as well, while it runs, on top of unchecking
    /// the toggles.
    /// </summary>
    private void ForceDrumBridgeDeckKeyLocksOff()
    {
        DeckAKeyLock.IsChecked = false;
        DeckBKeyLock.IsChecked = false;
        DeckAKeyLock.IsEnabled = true;
        DeckBKeyLock.IsEnabled = true;

        if (_audio.IsRunning)
        {
            _audio.SetKeyLock(DeckId.A, false);
            _audio.SetKeyLock(DeckId.B, false);
        }
    }

    private void KeyLock_Changed(object sender, RoutedEventArgs e)
    {
        // Toggles without a string tag and changes while the engine is stopped are ignored, so the
        // engine is not called.
        if (sender is not ToggleButton { Tag: string tag } toggle) return;
        if (!_audio.IsRunning) return;

        var deck = tag == "A" ? DeckId.A : DeckId.B;
        var enabled = toggle.IsChecked == true;

        try
        {
            _audio.SetKeyLock(deck, enabled);
            StatusText.Text = enabled
                ? $"Deck {deck}: Key Lock aktiv · Tempoänderung mit erhaltener Tonhöhe."
                : $"Deck {deck}: Key Lock aus · klassisches Varispeed verändert Tempo und Tonhöhe gemeinsam.";
            SchedulePlayerStateSave();
        }
        catch (Exception ex)
        {
            // On failure the toggle is reverted to match the engine, and nothing is saved.
            toggle.IsChecked = !enabled;
            MessageBox.Show($"Key Lock konnte auf Deck {deck} nicht umgeschaltet werden.\n\n{ex.Message}", "DJ-Play 4.0", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
