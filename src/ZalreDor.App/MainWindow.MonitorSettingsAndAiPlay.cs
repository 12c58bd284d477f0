/*
 * This partial window class drives the live deck display, the Monitor C preview player, the
 * settings and device dialogs, headphone cueing and the KI-Play automatic transitions.
 * DiscRendering runs the deck loops on every call, then updates the discs and the header waveform
 * at throttled rates. Monitor C loads share _monitorCLoadCts: a new load cancels the previous one,
 * and only the newest load may commit its result. The KI-Play toggle and the immediate-transition
 * button set up _aiStemCts and the other AI state. UpdateAutomaticPlaybackAsync uses that state,
 * together with the _aiPlayBusy and _aiTransitionRunning flags, to decide when to prepare the
 * other deck and when to start the crossfade.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ZalreDor.Analysis;
using ZalreDor.Audio;
using ZalreDor.Core.Models;
using ZalreDor.Intelligence;
using ZalreDor.Library;
using ZalreDor.Mixer;
using ZalreDor.Recording;
using ZalreDor.Remix;
using ZalreDor.Stems;

namespace ZalreDor.App;

public partial class MainWindow {
    /// <summary>
    /// Nothing happens until the window is loaded and the engine runs. Deck loops are processed
    /// before any throttling check, so loop handling never waits for a visual frame interval.
    /// </summary>
    private void DiscRendering(object? sender, EventArgs e) {
        if (!IsLoaded || !_audio.IsRunning) return;
        ProcessDeckLoop(DeckId.A);
        ProcessDeckLoop(DeckId.B);
        var timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        var positionA = _audio.GetPosition(DeckId.A);
        var positionB = _audio.GetPosition(DeckId.B);
        // A zero stored timestamp marks the first render. Its delta is zero, so the discs are not
        // advanced by an arbitrary elapsed time.
        var firstDiscRender = _lastDiscVisualTimestamp == 0;
        var deltaSeconds = firstDiscRender
            ? TimeSpan.Zero
            : System.Diagnostics.Stopwatch.GetElapsedTime(_lastDiscVisualTimestamp, timestamp);
        var reducedMotion = _lowPowerGraphicsMode;
        // In low-power mode, disc motion is applied only after the low-power interval has passed.
        // _lastDiscVisualTimestamp is updated only when motion is due, so the delta covers every
        // frame skipped in between.
        var discMotionDue = !reducedMotion || firstDiscRender || deltaSeconds >= TimeSpan.FromMilliseconds(LowPowerDiscFrameIntervalMilliseconds);
        if (discMotionDue) {
            _lastDiscVisualTimestamp = timestamp;
            // syncDisc is passed as true on the first render and otherwise at most once every 750
            // ms.
            var syncDisc = firstDiscRender || _lastDiscSyncTimestamp == 0 || System.Diagnostics.Stopwatch.GetElapsedTime(_lastDiscSyncTimestamp, timestamp) >= TimeSpan.FromMilliseconds(750);
            if (syncDisc) _lastDiscSyncTimestamp = timestamp;
            UpdateDeckDiscVisual(DeckId.A, positionA, deltaSeconds, syncDisc, firstDiscRender);
            UpdateDeckDiscVisual(DeckId.B, positionB, deltaSeconds, syncDisc, firstDiscRender);
        }
        var minimumRenderIntervalMs = reducedMotion ? LowPowerWaveformFrameIntervalMilliseconds : WaveformFrameIntervalMilliseconds;
        // While an analysis is running (_analysisCts is set), the waveform interval is doubled.
        // For example, a 20 ms interval becomes 40 ms.
        var adaptiveRenderIntervalMs = _analysisCts is null ? minimumRenderIntervalMs : minimumRenderIntervalMs * 2;
        // The render step is updated on every call, even when the waveform update below is
        // skipped.
        HeaderDeckWaveform.RenderStepSeconds = adaptiveRenderIntervalMs / 1000d;
        if (_lastWaveformRenderTimestamp != 0 && System.Diagnostics.Stopwatch.GetElapsedTime(_lastWaveformRenderTimestamp, timestamp) < TimeSpan.FromMilliseconds(adaptiveRenderIntervalMs)) return;
        _lastWaveformRenderTimestamp = timestamp;
        UpdateHeaderWaveformProgress(DeckId.A, positionA, _audio.GetDuration(DeckId.A));
        UpdateHeaderWaveformProgress(DeckId.B, positionB, _audio.GetDuration(DeckId.B));
    }

    /// <summary>
    /// Negative values are clamped to 0. A zero duration does not overwrite the stored duration, so
    /// the previous value stays in place until a real duration is known.
    /// </summary>
    private void UpdateHeaderWaveformProgress(DeckId deck, TimeSpan position, TimeSpan duration) {
        var positionSeconds = Math.Max(0, position.TotalSeconds);
        var durationSeconds = Math.Max(0, duration.TotalSeconds);
        if (deck == DeckId.A) {
            HeaderDeckWaveform.PositionSecondsA = positionSeconds;
            if (durationSeconds > 0) HeaderDeckWaveform.DurationSecondsA = durationSeconds;
        } else {
            HeaderDeckWaveform.PositionSecondsB = positionSeconds;
            if (durationSeconds > 0) HeaderDeckWaveform.DurationSecondsB = durationSeconds;
        }
    }

    // Wrapped plate angle.
    private static double NormalizeDiscAngle(double angle) {
        // C# % keeps the sign of the dividend. For example, -30 % 360 is -30, which becomes 330,
        // and 725 becomes 5.
        angle %= 360;
        return angle < 0 ? angle + 360 : angle;
    }

    // Signed shortest angle around the circle.
    private static double ShortestDiscAngle(double angle) {
        // The angle is shifted by 180 so the result lies in [-180, 180). For example, 270 gives
        // 450 % 360 = 90, then -90. And -190 gives -10, which becomes 350, then 170.
        angle = (angle + 180) % 360;
        if (angle < 0) angle += 360;
        return angle - 180;
    }

    /// <summary>
    /// The beat index is the position divided by the nominal beat length, 60 / Bpm. The displayed
    /// BPM also includes the deck's tempo percent. Example at 128 BPM and 10 s: the beat length is
    /// 0.46875 s, so the beat is 21, the label shows beat 2/4 and Takt 2/4, and the phrase is 2.
    /// </summary>
    private void UpdateBeatGrid(DeckId deck, TimeSpan position) {
        var track = (deck == DeckId.A ? _deckA : _deckB).Track;
        var label = deck == DeckId.A ? DeckABeatGrid : DeckBBeatGrid;
        // This pattern covers a missing track, a missing Bpm, and a zero or negative Bpm.
        if (track?.Bpm is not > 0) {
            label.Text = "Beatgrid: —";
            if (deck == DeckId.A) HeaderDeckABeatText.Text = "Beat A: —"; else HeaderDeckBBeatText.Text = "Beat B: —";
            return;
        }
        var effectiveBpm = track.Bpm.Value * (1 + _audio.GetTempoPercent(deck) / 100d);
        var beat = Math.Max(0, (long)Math.Floor(position.TotalSeconds / (60.0 / track.Bpm.Value)));
        var inBar = (beat % 4) + 1;
        var inMeasure = ((beat / 4) % 4) + 1;
        var phrase = (beat / 16) + 1;
        label.Text = $"Beat {inBar}/4 · Takt {inMeasure}/4 · Phrase {phrase} · {effectiveBpm:0.00} BPM";
        if (deck == DeckId.A) HeaderDeckABeatText.Text = $"Beat A: {inBar}/4 · {effectiveBpm:0.0} BPM";
        else HeaderDeckBBeatText.Text = $"Beat B: {inBar}/4 · {effectiveBpm:0.0} BPM";
    }
    private async void MonitorC_Play_Click(object sender, RoutedEventArgs e) {
        if (_audio.HeadphonesDeviceId is null) {
            StatusText.Text = "Für Monitor C muss zuerst unter Geräte ein Monitor-/Kopfhörerausgang gewählt werden.";
            return;
        }

        // If a library track is highlighted and it is different from the current Monitor C item,
        // JOG C must load that track. This is the expected DJ workflow; pressing ▶ before selecting
        // a track still starts the track that was already loaded.
        var highlighted = GetSelectedTrack();
        if (highlighted is not null && _monitorCTrackId != highlighted.Id && !await LoadMonitorCTrackAsync(highlighted, true))
            return;

        // This is still null when no track was highlighted and nothing was loaded before, or when
        // the load above was skipped.
        if (_monitorCTrackId is null) {
            StatusText.Text = "Bitte zuerst einen Titel in der Bibliothek markieren.";
            return;
        }
        // The button toggles between pause and play on the preview stream only; the decks are not
        // touched.
        if (_audio.IsPreviewPlaying) {
            _audio.PausePreview();
            StatusText.Text = "Monitor C pausiert.";
        } else {
            _audio.PlayPreview();
            StatusText.Text = "Monitor C spielt ausschließlich auf dem Monitor-/Kopfhörerausgang.";
        }
        UpdateMonitorCDisplay();
    }

    /// <summary>
    /// The method returns true only if the preview loaded and this call is still the newest Monitor
    /// C load. Cancelled or superseded calls return false without reporting an error.
    /// </summary>
    private async Task<bool> LoadMonitorCTrackAsync(TrackMetadata track, bool showErrorDialog) {
        // Starting a new load cancels any load still in progress. The superseded call then sees
        // that _monitorCLoadCts has changed and does not commit.
        _monitorCLoadCts?.Cancel();
        _monitorCLoadCts?.Dispose();
        // The source is linked to the window lifetime token, so shutting down also cancels a
        // pending load.
        var loadCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        _monitorCLoadCts = loadCts;
        // The token is taken now: a superseding call disposes loadCts, and reading its Token
        // afterwards would throw ObjectDisposedException.
        var token = loadCts.Token;

        try {
            MonitorCTitle.Text = $"Lade: {track.Artist} – {track.Title}";
            // Without a monitor output, the track is shown as selected but not loaded.
            // _monitorCTrackId stays unchanged.
            if (_audio.HeadphonesDeviceId is null) {
                MonitorCTitle.Text = $"Ausgewählt: {track.Artist} – {track.Title}";
                StatusText.Text = "Titel markiert. Für Monitor C bitte unter Geräte einen Monitor-/Kopfhörerausgang wählen.";
                return false;
            }
            // Monitor C has its own transport/stream and is normalized to a -14 dBFS loudness target.
            var normalizedPreviewGain = _normalization.CalculateLinearGain(track, -14d, 1d);
            await _audio.LoadPreviewAsync(track, normalizedPreviewGain, token);
            token.ThrowIfCancellationRequested();
            // A newer call has replaced the source during the await, so this stale result must not
            // overwrite the newer track.
            if (!ReferenceEquals(_monitorCLoadCts, loadCts)) return false;
            _monitorCTrackId = track.Id;
            UpdateLibraryMonitorCState();
            MonitorCTitle.Text = $"Monitor C: {track.Artist} – {track.Title}";
            MonitorCPosition.Maximum = Math.Max(1, _audio.PreviewDuration.TotalSeconds);
            UpdateMonitorCDisplay();
            StatusText.Text = $"{track.Artist} – {track.Title} ist in Monitor C geladen und wartet pausiert.";
            return true;
        } catch (OperationCanceledException) {
            return false;
        } catch (Exception ex) {
            MonitorCTitle.Text = $"Vorschau nicht verfügbar: {track.Artist} – {track.Title}";
            if (showErrorDialog)
                System.Windows.MessageBox.Show($"Der Titel konnte nicht auf Monitor C geladen werden.\n\n{ex.Message}", "DJ-Play 4.0", MessageBoxButton.OK, MessageBoxImage.Error);
            else
                StatusText.Text = $"Monitor C konnte den markierten Titel nicht laden: {ex.Message}";
            return false;
        } finally {
            // Only the call that still owns the current source clears and disposes it. A
            // superseded source was already disposed by the newer call.
            if (ReferenceEquals(_monitorCLoadCts, loadCts)) {
                _monitorCLoadCts = null;
                loadCts.Dispose();
            }
        }
    }

    private void MonitorC_Stop_Click(object sender, RoutedEventArgs e) {
        _audio.CuePreview();
        UpdateMonitorCDisplay();
        StatusText.Text = "Monitor C gestoppt.";
    }

    /// <summary>
    /// The preview seeks only while the user drags the slider, and never during programmatic value
    /// writes, which UpdateMonitorCDisplay marks with _positionUpdate.
    /// </summary>
    private void MonitorCPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
        if (!_positionUpdate && sender is Slider slider && slider.IsMouseCaptureWithin)
            _audio.SeekPreview(TimeSpan.FromSeconds(e.NewValue));
    }

    private void UpdateMonitorCDisplay() {
        if (!_audio.IsRunning) return;
        var position = _audio.PreviewPosition;
        var duration = _audio.PreviewDuration;
        // _positionUpdate makes MonitorCPosition_ValueChanged ignore the writes below. The slider
        // is left alone while the user holds the thumb, so a running drag is not reset.
        _positionUpdate = true;
        if (!MonitorCPosition.IsMouseCaptureWithin) {
            MonitorCPosition.Maximum = Math.Max(1, duration.TotalSeconds);
            MonitorCPosition.Value = Math.Min(MonitorCPosition.Maximum, position.TotalSeconds);
        }
        _positionUpdate = false;
        MonitorCTime.Text = $"{position:mm\\:ss} / {duration:mm\\:ss}";
        MonitorCPlayButton.Content = _audio.IsPreviewPlaying ? "⏸ MONITOR C" : "▶ MONITOR C";
    }
    private async void Settings_Click(object sender, RoutedEventArgs e) {
        // The work folder cannot change during a session recording, so the dialog is not even
        // opened then.
        if (_recorder.IsRecording) {
            System.Windows.MessageBox.Show(
                "Der Arbeitsordner kann während einer laufenden Session-Aufnahme nicht geändert werden. Bitte die Aufnahme zuerst beenden.",
                "DJ-Play 4.0",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var window = new SettingsWindow(_writeOriginalMp3Tags, _folders.WorkFolder, _autoEqStrength.ToString(), _autoEqMaxCorrectionDb, _autoEqOnlyProblemTracks, _autoEqTransitionSeconds, _stemSeparationEnabled)
            { Owner = this };
        if (window.ShowDialog() != true) return;

        var selectedWriteSetting = window.WriteOriginalMp3Tags;
        var selectedStemSeparationEnabled = window.StemSeparationEnabled;
        // If the strength text cannot be parsed, Normal is used.
        var selectedAutoEqStrength = Enum.TryParse<Audio.Engine.AutoEqStrength>(window.AutoEqStrength, ignoreCase: true, out var parsedStrength)
            ? parsedStrength
            : Audio.Engine.AutoEqStrength.Normal;
        var selectedWorkFolder = Path.GetFullPath(window.WorkFolder);
        var currentWorkFolder = Path.GetFullPath(_folders.WorkFolder);
        // The full paths are compared without regard to case, so spelling variants of the same
        // folder do not count as a change.
        var workFolderChanged = !string.Equals(selectedWorkFolder, currentWorkFolder, StringComparison.OrdinalIgnoreCase);
        if (workFolderChanged) {
            // Play history and player state are saved before SetWorkFolderAsync, while the current
            // folder is still active.
            await FlushPlayHistoryAsync();
            await SavePlayerStateAsync();
            await _folders.SetWorkFolderAsync(selectedWorkFolder);
            // User-chosen overrides below the new root must be re-read from the new location.
            await ConfigureStorageAsync();
        }

        var stemSettingChanged = _stemSeparationEnabled != selectedStemSeparationEnabled;
        _stemSeparationEnabled = selectedStemSeparationEnabled;
        // The stem setting is reapplied only when it actually changed.
        if (stemSettingChanged) await ApplyStemSeparationSettingAsync();

        _writeOriginalMp3Tags = selectedWriteSetting;
        if (_analyzer is not null) _analyzer.WriteOriginalMp3Tags = _writeOriginalMp3Tags;
        _autoEqStrength = selectedAutoEqStrength;
        // The maximum correction is kept within 1 to 5 dB, and the transition time below within
        // 0.5 to 4 s, whatever the dialog returns.
        _autoEqMaxCorrectionDb = Math.Clamp(window.AutoEqMaxCorrectionDb, 1, 5);
        _autoEqOnlyProblemTracks = window.AutoEqOnlyProblemTracks;
        _autoEqTransitionSeconds = Math.Clamp(window.AutoEqTransitionSeconds, .5, 4);
        // Loaded decks are reanalyzed after every confirmed settings dialog, even when no Auto-EQ
        // value changed.
        ReanalyzeLoadedDecksForAutoEq();
        SchedulePlayerStateSave();
        StatusText.Text = workFolderChanged
            ? $"Arbeitsordner übernommen: {_folders.WorkFolder} · Stem-Trennung {(_stemSeparationEnabled ? "aktiv" : "deaktiviert")}."
            : stemSettingChanged
                ? _stemSeparationEnabled
                    ? "Stem-Trennung aktiviert · Laufzeit wird geprüft; neue Streams dürfen wieder erzeugt werden."
                    : "Stem-Trennung deaktiviert · keine Downloads und keine neuen Streams; vorhandene Caches bleiben nutzbar."
            : _writeOriginalMp3Tags
                ? "Originaldateien aktualisieren ist aktiviert (empfohlen): ID3-Daten, Cover und Normalisierungswerte dürfen in die Original-MP3 geschrieben werden."
                : "Sicherer Modus: Keine Musikdatei wird kopiert oder verändert; Analyse, Tags, Cover und Normalisierung bleiben in Datenbank und Cache.";
    }

    private async void Devices_Click(object sender, RoutedEventArgs e) {
        try {
            var devices = _audioDevices.GetOutputDevices();
            // With no output devices, the routing dialog is not shown at all.
            if (devices.Count == 0) {
                System.Windows.MessageBox.Show("Windows meldet derzeit keinen aktiven Audio-Ausgang.",
                    "DJ-Play 4.0", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new DeviceRoutingWindow(devices, _audio.MasterDeviceId, _audio.HeadphonesDeviceId) { Owner = this };
            if (dialog.ShowDialog() != true) return;

            await _audio.ConfigureOutputsAsync(dialog.SelectedMasterDeviceId, dialog.SelectedHeadphonesDeviceId);

            // Both deck cue toggles are reset to unchecked after the outputs are reconfigured.
            DeckAHeadphonesCue.IsChecked = false;
            DeckBHeadphonesCue.IsChecked = false;
            StatusText.Text = dialog.SelectedHeadphonesDeviceId is null
                ? "Master-Ausgang übernommen · Monitor deaktiviert."
                : "Master- und Monitor-Ausgang übernommen.";
        } catch (Exception ex) {
            System.Windows.MessageBox.Show(
                $"Die Audio-Ausgänge konnten nicht geöffnet werden.\n\n{ex.Message}",
                "DJ-Play 4.0",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void HeadphonesCue_Changed(object sender, RoutedEventArgs e) {
        if (!_audio.IsRunning) return;
        // The sender identifies which deck's cue checkbox changed.
        if (ReferenceEquals(sender, DeckAHeadphonesCue)) {
            var enabled = DeckAHeadphonesCue.IsChecked == true;
            _audio.SetHeadphonesCue(DeckId.A, enabled);
            StatusText.Text = enabled ? "MONITOR A ist aktiv." : "MONITOR A ist aus.";
        }
        else if (ReferenceEquals(sender, DeckBHeadphonesCue)) {
            var enabled = DeckBHeadphonesCue.IsChecked == true;
            _audio.SetHeadphonesCue(DeckId.B, enabled);
            StatusText.Text = enabled ? "MONITOR B ist aktiv." : "MONITOR B ist aus.";
        }
    }

    private void HeadphonesGain_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
        // The gain is applied only while the engine runs, but a state save is scheduled in every
        // case.
        if (_audio.IsRunning) _audio.SetHeadphonesGain(e.NewValue);
        SchedulePlayerStateSave();
    }

    private async void KiPlayToggle_Click(object sender, RoutedEventArgs e) {
        _aiPlayEnabled = KiPlayToggle.IsChecked == true;
        if (_aiPlayEnabled) {
            // Turning KI-Play on resets the style-switch counter and any pending style change, and
            // clears both deck loops.
            _aiTitlesSinceStyleSwitch = 0;
            _pendingAutomaticStyleOptions = null;
            _pendingAutomaticStyleAnchor = null;
            ClearDeckLoop(DeckId.A, updateStatus: false);
            ClearDeckLoop(DeckId.B, updateStatus: false);
            // The previous stem source is cancelled and replaced. Without stem separation it stays
            // null.
            _aiStemCts?.Cancel();
            _aiStemCts?.Dispose();
            // Without stem separation no cancellation source is created for stem warm-up.
            _aiStemCts = _stemSeparationEnabled
                ? CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token)
                : null;
            _aiPreparedDeck = null;
            AiTransitionProgress.Value = 0;
            AiTransitionStatusText.Text = "Auto-Übergang: KI-Play aktiv";
            StatusText.Text = !_stemSeparationEnabled
                ? "KI-Play aktiviert · Stem-Trennung ist aus; Titelauswahl, Wiedergabe und normale Crossfades laufen ohne Python/Demucs."
                : _graphicsProfile.IntelIntegratedOnly
                ? "KI-Play aktiviert · Titelauswahl und Wiedergabe starten sofort; Streams werden im Hintergrund über den Intel/CPU-Modus vorbereitet."
                : "KI-Play aktiviert · Wiedergabe startet sofort; nur der nächste Titel wird per PyTorch CUDA / HTDemucs-6s vorbereitet. Bei GPU-Fehler läuft die Originaldatei weiter.";
            try {
                // The playlists are filled first, then playback may start, and only then is the
                // stem warm-up queued.
                await FillAiPlaylistsAsync(AiPlaylistTargetCount);
                await UpdateAutomaticPlaybackAsync();
                QueueAiStemWarmup();
                StatusText.Text = _stemSeparationEnabled
                    ? $"KI-Play aktiv · sofortige Wiedergabe · Stem-Aufbereitung läuft im Hintergrund · Playlist A: {DeckAPlaylist.Count} · Playlist B: {DeckBPlaylist.Count}."
                    : $"KI-Play aktiv · Stem-Trennung aus · normale Übergänge · Playlist A: {DeckAPlaylist.Count} · Playlist B: {DeckBPlaylist.Count}.";
            } catch (OperationCanceledException) {
                AiTransitionProgress.Value = 0;
                AiTransitionStatusText.Text = "KI-Vorbereitung abgebrochen · normale Wiedergabe bleibt aktiv";
            } catch (Exception ex) {
                AiTransitionProgress.Value = 0;
                AiTransitionStatusText.Text = "KI-Vorbereitung: sicherer Fallback";
                StatusText.Text = $"KI-Vorbereitung konnte nicht vollständig abgeschlossen werden. Der Player läuft weiter: {ex.Message}";
            }
            return;
        }
        // Turning KI-Play off cancels stem work and any running transition, resets the stem gains
        // and restores the manual EQ.
        _aiStemCts?.Cancel();
        _aiStemCts?.Dispose();
        _aiStemCts = null;
        _aiTransitionCts?.Cancel();
        _aiTransitionCts = null;
        _aiTransitionRunning = false;
        _aiPreparedDeck = null;
        _pendingAutomaticStyleOptions = null;
        _pendingAutomaticStyleAnchor = null;
        AiTransitionProgress.Value = 0;
        AiTransitionStatusText.Text = "Auto-Übergang: aus";
        ResetStemGains(DeckId.A);
        ResetStemGains(DeckId.B);
        RestoreManualEq();
        StatusText.Text = "KI-Play deaktiviert. Laufende Decks bleiben unter manueller Kontrolle.";
    }

    private async void ImmediateTransition_Click(object sender, RoutedEventArgs e) {
        // Refused while a transition or a deck preparation is already in progress.
        if (_aiTransitionRunning || _aiPlayBusy) {
            StatusText.Text = "Ein Übergang oder eine Deck-Vorbereitung läuft bereits.";
            return;
        }

        var playingA = _audio.IsPlaying(DeckId.A);
        var playingB = _audio.IsPlaying(DeckId.B);
        if (!playingA && !playingB) {
            StatusText.Text = "Sofortwechsel benötigt ein laufendes Deck.";
            return;
        }

        // If KI-Play is off, it is switched on with the same loop and stem setup as the toggle,
        // but without filling the playlists.
        if (!_aiPlayEnabled) {
            _aiPlayEnabled = true;
            KiPlayToggle.IsChecked = true;
            ClearDeckLoop(DeckId.A, updateStatus: false);
            ClearDeckLoop(DeckId.B, updateStatus: false);
            _aiStemCts?.Cancel();
            _aiStemCts?.Dispose();
            _aiStemCts = _stemSeparationEnabled
                ? CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token)
                : null;
            QueueAiStemWarmup();
        }

        // When both decks play, a crossfader value of 0 or less makes A the source; otherwise B is
        // the source. When only one deck plays, that deck is the source.
        var source = playingA && playingB
            ? (CrossfaderSlider.Value <= 0 ? DeckId.A : DeckId.B)
            : (playingA ? DeckId.A : DeckId.B);
        var target = source == DeckId.A ? DeckId.B : DeckId.A;
        var targetTrack = (target == DeckId.A ? _deckA : _deckB).Track;
        // With only one deck playing, the target must first be loaded and prepared. With both
        // decks playing, the target deck just needs a track.
        if (!playingA || !playingB) {
            if (!await PrepareAiTargetAsync(source, target)) {
                StatusText.Text = $"Sofortwechsel nicht möglich: Deck {target} konnte nicht vorbereitet werden.";
                return;
            }
        } else {
            if (targetTrack is null) {
                StatusText.Text = $"Sofortwechsel nicht möglich: Deck {target} ist leer.";
                return;
            }

            // The crossfader is moved fully to the source deck. The target is synced to the source
            // unless Drum-Bridge is checked.
            SetCrossfaderForDeck(source);
            if (DrumBridgeCheckBox.IsChecked != true) {
                SyncDeckTo(target, source, false);
            }
            _aiPreparedDeck = target;
        }

        var timing = _automaticTransition.CreateTiming(GetSelectedTransitionBars(), GetEffectiveBpm(source));
        AiTransitionStatusText.Text = $"Sofortwechsel {source} → {target} · Start auf dem nächsten Bassschlag";
        StatusText.Text = $"Sofortwechsel von Deck {source} zu Deck {target} wurde gestartet.";
        await StartAutomaticTransitionAsync(source, target, timing);
    }

    private async Task UpdateAutomaticPlaybackAsync() {
        // Nothing is done while paused, with KI-Play off, or while a preparation or transition is
        // running.
        if (_globalPauseActive || !_aiPlayEnabled || _aiPlayBusy || _aiTransitionRunning) return;
        // Apply a pending style change before deciding on the next step.
        if (_pendingAutomaticStyleOptions is { } pendingStyle && _pendingAutomaticStyleAnchor is { } pendingAnchor) {
            _pendingAutomaticStyleOptions = null;
            _pendingAutomaticStyleAnchor = null;
            await RebuildAiPlaylistsForStyleAsync(pendingAnchor, pendingStyle, automatic: true);
        }
        var playingA = _audio.IsPlaying(DeckId.A);
        var playingB = _audio.IsPlaying(DeckId.B);
        // When no deck plays, playback is started. When both decks play, no automatic step is
        // taken.
        if (!playingA && !playingB) {
            await TryStartAiPlaybackAsync();
            return;
        }
        if (playingA && playingB) return;

        var source = playingA ? DeckId.A : DeckId.B;
        var target = source == DeckId.A ? DeckId.B : DeckId.A;
        if ((source == DeckId.A ? _deckA : _deckB).Track is null) return;
        var duration = _audio.GetDuration(source);
        var position = _audio.GetPosition(source);
        if (duration <= TimeSpan.Zero) return;
        // remaining is measured in track position. Track position moves sourceRatio times faster
        // than wall-clock time, which is why it is divided by sourceRatio below.
        var remaining = duration - position;
        var effectiveBpm = GetEffectiveBpm(source);
        var timing = _automaticTransition.CreateTiming(GetSelectedTransitionBars(), effectiveBpm);
        var startLead = CalculateAutomaticStartLead(source, target, timing);
        // Scale the preparation lead by the source deck's actual playback ratio.
        var sourceRatio = Math.Max(0.01, 1d + _audio.GetTempoPercent(source) / 100d);
        // The target is prepared 8 beats before the start lead, scaled into track time. Example: a
        // 0.5 s beat at +10% tempo adds 8 × 0.5 × 1.1 = 4.4 s. The 0.01 floor keeps the ratio
        // positive at -100%.
        var prepareLead = startLead + TimeSpan.FromSeconds(timing.BeatDuration.TotalSeconds * 8 * sourceRatio);
        if (_aiPreparedDeck != target && remaining <= prepareLead) {
            if (!await PrepareAiTargetAsync(source, target)) return;
            // The start lead is recomputed because it depends on the target that was just
            // prepared.
            startLead = CalculateAutomaticStartLead(source, target, timing);
        }
        if (_aiPreparedDeck == target && remaining <= startLead) {
            var requestedVocalSafe = VocalSafeCheckBox.IsChecked == true;
            var requestedDrumBridge = DrumBridgeCheckBox.IsChecked == true;
            var vocalSafe = false;
            // Vocal Safe is attempted only without Drum-Bridge. Ready stems are used first;
            // otherwise routing is set up on demand.
            if (requestedVocalSafe && !requestedDrumBridge) {
                var vocalReady = CanUseStemVocalHandover(source, target);
                if (!vocalReady) vocalReady = await EnsureVocalSafeRoutingAsync(source, target);
                vocalSafe = vocalReady;
            }
            if (requestedVocalSafe && !requestedDrumBridge && vocalSafe) {
                var vocalDelay = CalculateVocalSafeDelay(source, timing);
                var sourceRemainingSeconds = remaining.TotalSeconds / sourceRatio;
                // The longest allowed wait is the remaining wall-clock time minus the transition
                // and a margin of max(0.2 s, half a beat). Example: 30 s remaining, a 16 s
                // transition and a 0.5 s beat give 13.75 s.
                var maximumVocalHandoverDelaySeconds = Math.Max(
                    0d,
                    sourceRemainingSeconds - timing.TransitionDuration.TotalSeconds - Math.Max(.2d, timing.BeatDuration.TotalSeconds * .5d));
                // If the vocal delay fits, this pass returns without starting. A later call checks
                // again and starts the crossfade once the delay is over or no longer fits.
                if (vocalDelay > TimeSpan.Zero && vocalDelay.TotalSeconds <= maximumVocalHandoverDelaySeconds) {
                    AiTransitionStatusText.Text = $"Vocal Safe wartet noch {vocalDelay.TotalSeconds:0.0} s · danach startet der Crossfade";
                    return;
                }
            } else if (requestedVocalSafe && requestedDrumBridge == false) {
                AiTransitionStatusText.Text = _stemSeparationEnabled
                    ? "Stems noch nicht bereit · Crossfade startet rechtzeitig mit Vocal-Safe-Fallback"
                    : "Stem-Trennung aus · Crossfade startet ohne Vocal-Stem-Routing";
            }
            await StartAutomaticTransitionAsync(source, target, timing);
        } else if (_aiPreparedDeck == target) {
            var requestedRoutingMode = DrumBridgeCheckBox.IsChecked == true
                ? "Drum-Bridge"
                : VocalSafeCheckBox.IsChecked == true ? "Vocal-Handover" : "Crossfade";
            AiTransitionStatusText.Text = $"Deck {target} vorbereitet · {requestedRoutingMode} in ca. {Math.Max(0, (remaining - startLead).TotalSeconds / sourceRatio):0} s";
        } else {
            AiTransitionStatusText.Text = $"Deck {source} läuft · {(_stemSeparationEnabled ? "Stem-Vorbereitung" : "Übergangsvorbereitung")} in ca. {Math.Max(0, (remaining - prepareLead).TotalSeconds / sourceRatio):0} s";
        }
    }

}
