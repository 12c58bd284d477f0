/*
 * Handles AI style switching, session recording and the play-history log for the main window. A
 * style switch picks a target, either chosen automatically by energy and a rotating list or passed
 * in, and rebuilds the AI-picked entries of both deck playlists. It also matches the incoming
 * deck's tempo, sets the transition style and can play a short stem clip in advance. Session
 * recording runs as a dialog, then repair, start and a new history tracker. Stopping flushes
 * history, stops the WAV and writes the GEMA exports into the session folder. A periodic update
 * feeds each deck's audible state to the tracker, and flushes write out open entries before
 * recording changes.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using ZalreDor.Audio.Engine;
using ZalreDor.Core.Contracts;
using ZalreDor.Core.Models;
using ZalreDor.Decks;
using ZalreDor.Mixer;
using ZalreDor.Recording;
using ZalreDor.Remix;
using ZalreDor.Visuals;
using System.Text.Json;
using System.Windows.Shell;
using System.Diagnostics.CodeAnalysis;

namespace ZalreDor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds an ordered list of style targets to try. Energy 75 or more puts Calmer first, 38 or
    /// less puts MoreEnergy first, and values in between add nothing. Then all nine rotation
    /// entries follow, starting at offset _automaticStyleSequence mod 9. For example, a sequence of
    /// 10 starts at index 1, MoreGuitars, and wraps round to MoreElectronic last. The first target
    /// with at least three matching tracks in the pool wins.
    /// </summary>
    private StyleSwitchOptions CreateAutomaticStyleOptions(TrackMetadata current)
    {
        var candidates = new List<StyleTarget>();
        if (current.Energy >= 75) candidates.Add(StyleTarget.Calmer);
        else if (current.Energy <= 38) candidates.Add(StyleTarget.MoreEnergy);

        // The order of this array sets the rotation that automatic switches cycle through.
        StyleTarget[] rotation =
        [
            StyleTarget.MoreElectronic,
            StyleTarget.MoreGuitars,
            StyleTarget.MoreVocals,
            StyleTarget.HigherTempo,
            StyleTarget.LessVocals,
            StyleTarget.LowerTempo,
            StyleTarget.Modern,
            StyleTarget.Classic,
            StyleTarget.Surprise
        ];
        for (var i = 0; i < rotation.Length; i++)
            candidates.Add(rotation[(_automaticStyleSequence + i) % rotation.Length]);
        // Raised once per call, so consecutive automatic switches start the rotation one entry
        // later.
        _automaticStyleSequence++;

        foreach (var target in candidates.Distinct())
        {
            var options = new StyleSwitchOptions(target, TransitionStrength.Noticeable, null, false, true);
            // Take comes after the filter, so at most 2000 selectable tracks other than the
            // current one are checked for each target, which bounds the cost on large libraries.
            var available = GetAiCandidatePool().Where(track => track.Id != current.Id && IsAiSelectableTrack(track))
                .Take(2000)
                .Count(track => MatchesRequiredStyleDirection(current, track, options));
            // Three matches is the minimum for a target to be used; otherwise the next candidate
            // is tried.
            if (available >= 3) return options;
        }

        // Reached only when no candidate has three matches, and Surprise is returned without its
        // own count check.
        return new StyleSwitchOptions(StyleTarget.Surprise, TransitionStrength.Noticeable, null, false, true);
    }

    /// <summary>
    /// A rebuild already in progress makes later calls return at once, so they are dropped, not
    /// queued. Options and anchor are stored in fields before the playlists are refilled. Only
    /// AI-selected items are removed, so entries the user added stay. An exception from the fill
    /// propagates to the caller after the flag is cleared.
    /// </summary>
    private async Task RebuildAiPlaylistsForStyleAsync(TrackMetadata anchor, StyleSwitchOptions options, bool automatic)
    {
        if (_stylePlaylistRefreshRunning)
            return;

        _stylePlaylistRefreshRunning = true;
        try
        {
            _activeAiStyleOptions = options;
            _activeAiStyleAnchor = anchor;
            RemoveAiGeneratedItems(DeckAPlaylist);
            RemoveAiGeneratedItems(DeckBPlaylist);
            await FillAiPlaylistsAsync(AiPlaylistTargetCount);
            RefreshNextTrackRecommendations();
            SchedulePlayerStateSave();
            var prefix = automatic ? "Automatischer" : "Manueller";
            StatusText.Text = $"{prefix} Stilwechsel aktiv: {GetStyleTargetLabel(options.Target)} · beide KI-Playlisten wurden neu aufgebaut.";
        }
        finally
        {
            // Cleared in finally, so a failed rebuild does not block every later style switch.
            _stylePlaylistRefreshRunning = false;
        }
    }

    private static void RemoveAiGeneratedItems(ObservableCollection<DeckPlaylistItem> playlist)
    {
        // Walks from the end so RemoveAt does not shift the indices still to be visited.
        for (var index = playlist.Count - 1; index >= 0; index--)
        {
            if (playlist[index].AiSelected)
                playlist.RemoveAt(index);
        }
    }

    /// <summary>
    /// German UI labels for each style target; any value without a case shows its enum name.
    /// </summary>
    private static string GetStyleTargetLabel(StyleTarget target) => target switch
    {
        StyleTarget.HigherTempo => "Tempo erhöhen",
        StyleTarget.LowerTempo => "Tempo reduzieren",
        StyleTarget.MoreEnergy => "mehr Energie",
        StyleTarget.Calmer => "ruhiger",
        StyleTarget.MoreVocals => "mehr Gesang",
        StyleTarget.LessVocals => "weniger Gesang",
        StyleTarget.MoreGuitars => "Gitarren / Rock",
        StyleTarget.MoreElectronic => "elektronischer",
        StyleTarget.Modern => "moderner",
        StyleTarget.Classic => "klassischer",
        StyleTarget.Genre => "Genre wechseln",
        StyleTarget.Surprise => "Überraschungswechsel",
        _ => target.ToString()
    };

    /// <summary>
    /// With the drum bridge checked, the incoming deck is reset to 0 % tempo instead of being
    /// matched. Otherwise the target deck's tempo is set so its BPM meets the source's effective
    /// BPM. The change goes to the audio engine, the deck state and the slider together so they
    /// stay in step.
    /// </summary>
    private void ApplyStyleTransitionTempo(DeckId source, DeckId target, TrackMetadata targetTrack)
    {
        if (DrumBridgeCheckBox.IsChecked == true)
        {
            _audio.SetTempoPercent(target, 0);
            (target == DeckId.A ? _deckA : _deckB).TempoPercent = 0;
            SetTempoSlider(target, 0);
            return;
        }

        // The pattern is also true for a null BPM, so tracks with no or a non-positive BPM keep
        // their tempo unchanged.
        if (targetTrack.Bpm is not > 0d)
            return;

        var sourceBpm = GetEffectiveBpm(source);
        // Percent change needed to reach the source BPM, limited to ±8 %. For example, source 128
        // and target 120 give +6.67 %, while source 140 and target 120 would need +16.7 % and are
        // clamped to +8.
        var desiredTempo = Math.Clamp((sourceBpm / targetTrack.Bpm!.Value - 1.0) * 100.0, -8.0, 8.0);
        _audio.SetTempoPercent(target, desiredTempo);
        (target == DeckId.A ? _deckA : _deckB).TempoPercent = desiredTempo;
        SetTempoSlider(target, desiredTempo);
    }

    /// <summary>
    /// Maps the strength to a combo item tag, with Club as the fallback. The comparison ignores
    /// case, and if no item carries the tag, the selection stays as it was.
    /// </summary>
    private void SetTransitionStyleForStrength(TransitionStrength strength)
    {
        var tag = strength switch
        {
            TransitionStrength.Gentle => "Smooth",
            TransitionStrength.Noticeable => "Radio",
            TransitionStrength.Clear => "Club",
            TransitionStrength.Radical => "Hard",
            _ => "Club"
        };
        foreach (var item in TransitionStyleCombo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                TransitionStyleCombo.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Plays a short stem clip from the incoming track before the transition, timed to the target
    /// deck's effective BPM. A null plan from the planner means no clip and nothing logged.
    /// </summary>
    private async Task PlayStyleHookAsync(TrackMetadata track, StemPlaybackSet stems, StyleTarget target, DeckId targetDeck)
    {
        var targetAudioBpm = GetEffectiveBpm(targetDeck);
        var clip = _remixClipPlanner.CreateStyleHook(track, stems, target, targetAudioBpm);
        if (clip is null) return;

        var startedAt = DateTimeOffset.Now;
        // Converts decibels to a linear factor: −6 dB gives 10^(−0.3), about 0.50, and 0 dB gives
        // 1.
        var gain = Math.Pow(10.0, clip.GainDb / 20.0);
        AiTransitionStatusText.Text = $"{clip.Label} wird vorab eingespielt · {clip.Stem} · {clip.Duration.TotalSeconds:0.0} s";

        try
        {
            await _audio.PlayRemixClipAsync(clip.FilePath, clip.Start, clip.Duration, gain, _lifetimeCts.Token);
        }
        catch (TaskCanceledException)
        {
            // A cancelled clip returns before logging, so the history only holds clips that
            // finished playing.
            return;
        }

        var endedAt = DateTimeOffset.Now;
        if (_playHistoryTracker is not null)
        {
            // Logged as a sampler use with wall-clock start, end and duration; the same linear
            // gain fills both gain arguments. Nothing is logged when no tracker exists.
            await _playHistoryTracker.AppendExternalAsync(
                track,
                PlaybackUse.Sampler,
                startedAt,
                endedAt,
                endedAt - startedAt,
                gain,
                gain,
                aiSelected: true,
                source: "Remix-Engine",
                stemUsage: $"{clip.Stem}: {clip.Label}",
                cancellationToken: _lifetimeCts.Token);
        }
    }

    private void SessionActions_Click(object sender, RoutedEventArgs e)
    {
        // While recording, the button acts as stop; otherwise it opens the button's context menu
        // anchored to the button.
        if (_recorder.IsRecording)
        {
            // Record_Click stops the session and shows a failed stop or export in a message box.
            Record_Click(sender, e);
            return;
        }

        var menu = RecordButton.ContextMenu;
        if (menu is not null)
        {
            menu.PlacementTarget = RecordButton;
            menu.IsOpen = true;
        }
    }

    /// <summary>
    /// As an async void handler it must catch everything itself. Any failure in start or stop
    /// resets the button label and is shown to the user.
    /// </summary>
    private async void Record_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!_recorder.IsRecording)
            {
                await StartSessionRecordingAsync(); return;
            }

            await StopSessionRecordingAsync();
        }
        catch (Exception exception)
        {
            RecordButton.Content = "🗂 Session";
            System.Windows.MessageBox.Show(
                "Die Session-Aufnahme konnte nicht ausgeführt werden.\n\n" + exception.Message,
                "DJ-Play 4.0",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            StatusText.Text = "Session-Aufnahme fehlgeschlagen.";
        }
    }

    private async Task StartSessionRecordingAsync()
    {
        var setup = new SessionSetupWindow { Owner = this };
        // Cancelling the setup dialog, or a dialog with no session info, leaves everything
        // unchanged.
        if (setup.ShowDialog() != true || setup.SessionInfo is not { } sessionInfo) return;
        // Open history entries are written out under the previous tracker before the new session
        // starts.
        await FlushPlayHistoryAsync();
        _recorder.BaseDirectory = Path.Combine(_folders.WorkFolder, "Sessions", "Recordings");
        // Recordings cut off by a crash get their WAV lengths back before a new one starts.
        await _recorder.RepairIncompleteRecordingsAsync(_lifetimeCts.Token);
        await _recorder.StartAsync(sessionInfo, _lifetimeCts.Token);
        _lastSessionEventInfo = sessionInfo;

        // The logger is created once and reused; each recording gets a fresh tracker keyed to the
        // recorder's session id.
        _playHistoryLogger ??= new PlayHistoryLogger(Path.Combine(_folders.WorkFolder, "Sessions", "PlayHistory"));
        _playHistoryTracker = new PlaybackHistoryTracker(_playHistoryLogger, _recorder.SessionId);
        RecordButton.Content = "■ Aufnahme beenden";
        StatusText.Text = "Master-Aufnahme läuft · " + sessionInfo.EventName + " · WAV: " + _recorder.RecordingPath;
    }

    private async Task StopSessionRecordingAsync(bool openReview = true)
    {
        // Id and directory are taken before stopping, so exports and the review refer to the
        // session being ended.
        var stoppedSessionId = _recorder.SessionId;
        var stoppedDirectory = _recorder.SessionDirectory;
        Exception? stopError = null;
        Exception? exportError = null;

        await FlushPlayHistoryAsync();
        try { await _recorder.StopAsync(_lifetimeCts.Token); }
        catch (Exception exception) { stopError = exception; }

        // Liste, Review und Übergabe werden auch dann gesichert, wenn das Beenden
        // der WAV-Aufnahme fehlgeschlagen ist.
        if (_playHistoryLogger is not null && !string.IsNullOrWhiteSpace(stoppedDirectory))
        {
            try
            {
                // Exports run in sequence; the first one that throws skips all later ones,
                // including the journal copy. The error is kept, not thrown at once.
                await _playHistoryLogger.ExportCsvAsync(stoppedSessionId, Path.Combine(stoppedDirectory, "ZalreDor_GEMA.csv"), _lifetimeCts.Token);
                await _playHistoryLogger.ExportExcelAsync(stoppedSessionId, Path.Combine(stoppedDirectory, "ZalreDor_GEMA.xlsx"), _lifetimeCts.Token);
                await _playHistoryLogger.ExportPdfAsync(stoppedSessionId, Path.Combine(stoppedDirectory, "ZalreDor_GEMA.pdf"), _lifetimeCts.Token);
                await _playHistoryLogger.ExportTextAsync(stoppedSessionId, Path.Combine(stoppedDirectory, "ZalreDor_GEMA.txt"), _lifetimeCts.Token);
                await _playHistoryLogger.ExportSessionPackageAsync(stoppedSessionId, Path.Combine(stoppedDirectory, "ZalreDor_Session.djpsession"), _lastSessionEventInfo, _recorder.RecordingPath, _lifetimeCts.Token);
                var journalPath = _playHistoryLogger.GetJournalPath(stoppedSessionId);
                if (File.Exists(journalPath))
                    File.Copy(journalPath, Path.Combine(stoppedDirectory, "ZalreDor_PlayHistory.journal"), overwrite: true);
            }
            catch (Exception exception) { exportError = exception; }
        }

        _lastCompletedSessionId = stoppedSessionId;
        _lastCompletedSessionDirectory = stoppedDirectory;
        // Play history outside a recording keeps being logged under a new random session id.
        _playHistoryTracker = _playHistoryLogger is null ? null : new PlaybackHistoryTracker(_playHistoryLogger, Guid.NewGuid());
        // State and button are reset before any error is rethrown, so a failed stop still leaves
        // the window ready to start again.
        RecordButton.Content = "🗂 Session";

        if (stopError is null && exportError is null)
        {
            StatusText.Text = string.IsNullOrWhiteSpace(stoppedDirectory)
                ? "Session sicher beendet · WAV: " + _recorder.RecordingPath
                : "Session sicher beendet · Aufnahme und alle GEMA-Formate gespeichert: " + stoppedDirectory;
            if (openReview)
                OpenSessionReview(stoppedSessionId, stoppedDirectory, _lastSessionEventInfo);
            return;
        }

        // Both failures together are raised as one AggregateException; a single failure is
        // rethrown as it is. The review opens only when both steps succeeded.
        if (stopError is not null && exportError is not null)
            throw new AggregateException(stopError, exportError);
        throw stopError ?? exportError!;
    }

    private void SessionReview_Click(object sender, RoutedEventArgs e)
    {
        if (_playHistoryLogger is null)
        {
            StatusText.Text = "Die Play-History ist noch nicht initialisiert.";
            return;
        }

        // Chooses the running session, else the last completed one, else the tracker's current id;
        // Guid.Empty means no history exists yet.
        var sessionId = _recorder.IsRecording
            ? _recorder.SessionId
            : _lastCompletedSessionId ?? _playHistoryTracker?.SessionId ?? Guid.Empty;
        if (sessionId == Guid.Empty)
        {
            StatusText.Text = "Es ist noch keine Session-Historie vorhanden.";
            return;
        }

        var directory = _recorder.IsRecording
            ? _recorder.SessionDirectory
            : _lastCompletedSessionDirectory;
        OpenSessionReview(sessionId, directory, _recorder.IsRecording ? _recorder.EventInfo : _lastSessionEventInfo);
    }

    private void OpenSessionReview(Guid sessionId, string? directory, SessionEventInfo? eventInfo)
    {
        if (_playHistoryLogger is null || sessionId == Guid.Empty) return;
        // Without a session folder, the review works from the shared play-history folder.
        var reviewDirectory = string.IsNullOrWhiteSpace(directory)
            ? Path.Combine(_folders.WorkFolder, "Sessions", "PlayHistory")
            : directory;
        var window = new SessionReviewWindow(_playHistoryLogger, sessionId, reviewDirectory, eventInfo) { Owner = this };
        window.ShowDialog();
    }

    private async void GemaExport_Click(object sender, RoutedEventArgs e)
    {
        // Needs both logger and tracker, because the session id falls back to the tracker's id
        // when nothing was recorded.
        if (_playHistoryLogger is null || _playHistoryTracker is null)
        {
            StatusText.Text = "Die Play-History ist noch nicht initialisiert.";
            return;
        }

        try
        {
            // Flushed first so entries still open on the decks appear in the CSV.
            await FlushPlayHistoryAsync();
            var sessionId = _recorder.IsRecording
                ? _recorder.SessionId
                : _lastCompletedSessionId ?? _playHistoryTracker.SessionId;
            var defaultDirectory = _recorder.IsRecording && !string.IsNullOrWhiteSpace(_recorder.SessionDirectory)
                ? _recorder.SessionDirectory
                : Path.Combine(_folders.WorkFolder, "Sessions", "PlayHistory");
            // Created so the save dialog can open in that folder even before anything was written
            // there.
            Directory.CreateDirectory(defaultDirectory);

            var dialog = new SaveFileDialog
            {
                Title = "GEMA-Play-History exportieren",
                Filter = "CSV-Datei (*.csv)|*.csv",
                DefaultExt = ".csv",
                AddExtension = true,
                FileName = $"GEMA_PlayHistory_{DateTime.Now:yyyy-MM-dd_HHmmss}.csv",
                InitialDirectory = defaultDirectory
            };
            if (dialog.ShowDialog(this) != true) return;

            await _playHistoryLogger.ExportCsvAsync(sessionId, dialog.FileName, _lifetimeCts.Token);
            StatusText.Text = "GEMA-Play-History exportiert: " + dialog.FileName;
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(
                "Die GEMA-CSV konnte nicht exportiert werden.\n\n" + exception.Message,
                "DJ-Play 4.0",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Acts only when the recorder still counts as recording while the engine has stopped master
    /// recording and reported an error. The flag keeps overlapping checks from stopping twice. The
    /// stop skips the review, and any stop or export error is shown as a warning, not thrown.
    /// </summary>
    private async Task CheckRecordingHealthAsync()
    {
        if (_recordingFailureHandling || !_recorder.IsRecording || _audio.IsMasterRecording || _audio.MasterRecordingError is null)
            return;

        _recordingFailureHandling = true;
        try
        {
            await StopSessionRecordingAsync(openReview: false);
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(
                "Die Master-Aufnahme wurde wegen eines Schreibfehlers beendet. Die Musikwiedergabe läuft weiter.\n\n" +
                exception.Message,
                "DJ-Play 4.0",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            StatusText.Text = "Master-Aufnahme wegen eines Schreibfehlers beendet · Wiedergabe läuft weiter.";
        }
        finally
        {
            _recordingFailureHandling = false;
        }
    }

    private async Task UpdatePlayHistoryAsync()
    {
        // Skips a tick while the previous update is still running, when no tracker exists, or when
        // the engine is stopped.
        if (_playHistoryUpdateBusy || _playHistoryTracker is null || !_audio.IsRunning)
            return;

        _playHistoryUpdateBusy = true;
        try
        {
            var now = DateTimeOffset.Now;
            // Both decks get the same timestamp, so their entries line up in time.
            await UpdateDeckPlayHistoryAsync(DeckId.A, now);
            await UpdateDeckPlayHistoryAsync(DeckId.B, now);
        }
        catch
        {
            // Die Wiedergabe geht bei einem einzelnen Protokollfehler niemals verloren.
        }
        finally
        {
            _playHistoryUpdateBusy = false;
        }
    }

    /// <summary>
    /// Audio counts as dependable only when the deck plays, its master gain is at least 0.01 and a
    /// peak of 0.0002 or more was seen within the last 2 s. For example, a playing deck at gain 0.5
    /// whose last signal was 3 s ago is logged as not dependable.
    /// </summary>
    private async Task UpdateDeckPlayHistoryAsync(DeckId deck, DateTimeOffset now)
    {
        if (_playHistoryTracker is null)
            return;

        var track = deck == DeckId.A ? _deckA.Track : _deckB.Track;
        var gain = _audio.GetDeckMasterGain(deck);
        if (_audio.GetDeckSignalPeak(deck) >= 0.0002)
        {
            if (deck == DeckId.A) _deckALastSignalAt = now;
            else _deckBLastSignalAt = now;
        }

        var lastSignal = deck == DeckId.A ? _deckALastSignalAt : _deckBLastSignalAt;
        var dependableAudio = _audio.IsPlaying(deck)
            && gain >= 0.01
            && (now - lastSignal) <= TimeSpan.FromSeconds(2);
        var stemText = _audio.HasStemPlayback(deck)
            ? string.Join(", ", Enum.GetValues<StemKind>().Where(kind => _audio.GetStemGain(deck, kind) > 0.01))
            : null;
        // Marks the use as a mashup only while an AI transition runs with both decks playing.
        PlaybackUse? transitionUse = _aiTransitionRunning && _audio.IsPlaying(DeckId.A) && _audio.IsPlaying(DeckId.B)
            ? PlaybackUse.Mashup
            : null;
        await _playHistoryTracker.UpdateAsync(
            deck,
            track,
            dependableAudio,
            gain,
            IsDeckAiSelected(deck),
            _audio.GetTempoPercent(deck),
            _audio.GetKeyLock(deck) ? 0d : _audio.GetTempoPercent(deck),
            stemText,
            transitionUse,
            now,
            _lifetimeCts.Token);
    }

    private async Task FlushPlayHistoryDeckAsync(DeckId deck)
    {
        if (_playHistoryTracker is null)
            return;

        try
        {
            await _playHistoryTracker.FlushDeckAsync(deck);
        }
        catch
        {
            // Nutzeraktionen dürfen niemals wegen Protokollarbeit scheitern.
        }
    }

    private async Task FlushPlayHistoryAsync()
    {
        if (_playHistoryTracker is null)
            return;

        try
        {
            await _playHistoryTracker.FlushAllAsync();
        }
        catch
        {
            // Nutzeraktionen dürfen niemals wegen Protokollarbeit scheitern.
        }
    }

    /// <summary>
    /// Per-deck flags telling the history tracker whether the loaded track was chosen by the AI.
    /// </summary>
    private bool IsDeckAiSelected(DeckId deck)
        => deck == DeckId.A ? _deckAAiSelected : _deckBAiSelected;

    private void SetDeckAiSelected(DeckId deck, bool value)
    {
        if (deck == DeckId.A) _deckAAiSelected = value;
        else _deckBAiSelected = value;
    }
}
