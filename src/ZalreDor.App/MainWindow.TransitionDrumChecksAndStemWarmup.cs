/*
 * Decides whether an automatic transition between the two decks may run, times a hard cue to the
 * next detected drum hit, starts a folder inventory, and warms up stem separation for a track in
 * the background. The compatibility check reads both decks' tracks and compares their tempos. It
 * then makes sure the target deck plays stems and scans the target's drum stem and the source's
 * remaining audio through the audio engine. The cue delay falls back to the beat grid whenever no
 * usable drum hit is found. Warmups pass one at a time through a gate and cancel themselves once
 * the track starts playing.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using ZalreDor.Analysis;
using ZalreDor.Audio;
using ZalreDor.Core.Models;
using ZalreDor.Decks;
using ZalreDor.Devices;
using ZalreDor.Intelligence;
using ZalreDor.Library;
using ZalreDor.Mixer;
using ZalreDor.Recording;
using ZalreDor.Remix;
using ZalreDor.Stems;
using ZalreDor.Visuals;

namespace ZalreDor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Flag values that can be combined with bitwise OR; Continuous occupies the high bit.
    /// </summary>
    [Flags]
    private enum ExecutionState : uint
    {
        None = 0x00000000,
        SystemRequired = 0x00000001,
        DisplayRequired = 0x00000002,
        Continuous = 0x80000000
    }

    private enum AccelerationLedState
    {
        Off,
        Checking,
        Ready,
        Error
    }

    private enum StemIndicatorState
    {
        NotReady,
        Preparing,
        Ready,
        Disabled
    }
    /// <summary>
    /// Runs the checks in order and returns the first failing reason; only a full pass yields true.
    /// </summary>
    private async Task<(bool Compatible, string Reason)> EvaluateAutomaticTransitionCompatibilityAsync(
        DeckId source,
        DeckId target,
        CancellationToken cancellationToken)
    {
        TrackMetadata? current = (source == DeckId.A ? _deckA : _deckB).Track;
        TrackMetadata? incoming = (target == DeckId.A ? _deckA : _deckB).Track;

        // The `is not > 0` pattern rejects a missing track, a missing BPM and a zero or negative
        // BPM alike.
        if (current?.Bpm is not > 0 || incoming?.Bpm is not > 0)
        {
            return (false, "BPM-Analyse fehlt");
        }

        // Compares the two tracks' own BPMs: 120 to 138 is +15 % and passes, while 120 to 140 is
        // about +16.7 % and is rejected.
        double bpmChangePercent = (incoming!.Bpm!.Value / current!.Bpm!.Value - 1d) * 100d;
        if (bpmChangePercent is < -16d or > 16d)
        {
            return (
                false,
                $"Titel 1 kann Titel 2 innerhalb ±16 % nicht erreichen ({current.Bpm.Value:0.0} → {incoming.Bpm.Value:0.0} BPM)");
        }

        // Uses the source deck's BPM as currently played rather than its file BPM, so a pitched
        // source is judged at its real speed; 125 against 120 gives 1.042 and passes.
        double effectiveTempoRatio = GetEffectiveBpm(source) / incoming.Bpm.Value;
        if (effectiveTempoRatio is < 0.84d or > 1.16d)
        {
            return (
                false,
                $"BPM-Abstand zu groß ({GetEffectiveBpm(source):0.0} → {incoming.Bpm.Value:0.0})");
        }

        // The target needs a stem set to expose a drum stem, so it is switched to stems first; if
        // that fails, the transition is refused.
        if (!_audio.HasStemPlayback(target) || GetDeckStemSet(target) is null)
        {
            if (!await EnsureDeckUsesStemsAsync(target))
            {
                return (false, "Ziel-Drum-Stem noch nicht bereit");
            }
        }

        StemPlaybackSet? targetStems = GetDeckStemSet(target);
        string? targetDrumPath = targetStems?.GetPath(StemKind.Drums);
        if (string.IsNullOrWhiteSpace(targetDrumPath))
        {
            return (false, "Ziel-Drum-Stem fehlt");
        }

        // The entry scan covers the stem's length clamped to 2–10 s: a 240 s stem is scanned for
        // 10 s, and a 1.5 s stem for 2 s.
        TimeSpan targetEntryScanDuration = TimeSpan.FromSeconds(
            Math.Min(10d, Math.Max(2d, targetStems!.Duration.TotalSeconds)));
        if (!await _audio.HasUsableDrumSectionAsync(
                targetDrumPath,
                TimeSpan.Zero,
                targetEntryScanDuration,
                cancellationToken))
        {
            return (false, "Titel 2 besitzt am Anfang keine stabilen Drums");
        }

        TimeSpan? firstTargetOnset = await _audio.FindDrumHitAsync(
            targetDrumPath,
            TimeSpan.Zero,
            targetEntryScanDuration,
            requireEnergyRise: true,
            cancellationToken);

        // A first hit later than 2 s into the target counts as no clear downbeat.
        if (firstTargetOnset is null || firstTargetOnset.Value > TimeSpan.FromSeconds(2d))
        {
            return (false, "Titel 2 besitzt am Anfang keinen eindeutig erkannten Bassschlag");
        }

        TimeSpan sourcePosition = _audio.GetPosition(source);
        TimeSpan sourceRemaining = _audio.GetDuration(source) - sourcePosition;
        // The source tail is the remaining time clamped to 0–10 s; a position past the end gives 0
        // and fails the 1.2 s minimum below.
        TimeSpan requiredTailDuration = TimeSpan.FromSeconds(Math.Min(10d, Math.Max(0d, sourceRemaining.TotalSeconds)));

        if (requiredTailDuration < TimeSpan.FromSeconds(1.2d))
        {
            return (false, "Titel 1 hat am Ende zu wenig Drum-Auslauf");
        }

        // The source is checked on its full mix file from the current position, not on a stem.
        if (!await _audio.HasUsableDrumSectionAsync(
                current.FilePath,
                sourcePosition,
                requiredTailDuration,
                cancellationToken))
        {
            return (false, "Titel 1 besitzt am Übergang keine stabilen Drums");
        }

        return (true, null);
    }

    /// <summary>
    /// Returns how long in real time to wait before the hard cue: the next detected drum hit when
    /// it is plausible, otherwise the next beat of the grid.
    /// </summary>
    private async Task<TimeSpan> GetRealtimeHardCueDelayAsync(
        DeckId source,
        AutomaticTransitionTiming timing,
        CancellationToken cancellationToken)
    {
        TrackMetadata track = source == DeckId.A ? _deckA.Track! : _deckB.Track!;
        // Factor from the tempo percent, floored at 0.01 so the divisions below never divide by
        // zero or flip sign; -8 % gives 0.92.
        double playbackRatio = Math.Max(0.01d, 1d + _audio.GetTempoPercent(source) / 100d);
        // The beat grid lies in file time at the track's own BPM; its delay in real time is that
        // divided by the playback ratio.
        TimeSpan grid = _automaticTransition.GetDelayUntilNextBeat(_audio.GetPosition(source), track?.Bpm ?? timing.EffectiveBpm) / playbackRatio;
        StemPlaybackSet? stems = GetDeckStemSet(source);
        string? drumPath = stems?.GetPath(StemKind.Drums);
        // Without an existing drum stem file, the search runs on the mixed track file.
        if (string.IsNullOrWhiteSpace(drumPath) || !File.Exists(drumPath))
        {
            drumPath = track?.FilePath;
        }

        // Without a BPM or a readable file, no hit search is possible, so the grid delay is used.
        if (track?.Bpm is not > 0 ||
            string.IsNullOrWhiteSpace(drumPath) ||
            !File.Exists(drumPath))
        {
            return grid;
        }

        TimeSpan deckPosition = _audio.GetPosition(source);
        double beatSeconds = 60d / track.Bpm.Value;
        // Starts slightly past the playhead so a hit already sounding is skipped: at 128 BPM a
        // beat is 0.469 s, 12 % of that is 56 ms, and the 55 ms cap applies.
        TimeSpan searchStart = deckPosition + TimeSpan.FromSeconds(Math.Min(0.055d, beatSeconds * 0.12d));

        // The length comes from the stem set if there is one, otherwise from the metadata,
        // otherwise from the engine.
        TimeSpan trackDuration = stems is not null
            ? stems.Duration
            : track.Duration ?? _audio.GetDuration(source);

        if (trackDuration <= TimeSpan.Zero)
        {
            return grid;
        }

        TimeSpan remainingTrack = trackDuration - searchStart;
        if (remainingTrack <= TimeSpan.Zero)
        {
            return grid;
        }

        // Searches at least 2.4 beats or 0.8 s, but never past the track end; at 128 BPM that is
        // 1.125 s.
        TimeSpan searchWindow = TimeSpan.FromSeconds(
            Math.Min(remainingTrack.TotalSeconds, Math.Max(beatSeconds * 2.4d, 0.8d)));

        TimeSpan? trackDrumHit = await _audio.FindDrumHitAsync(
            drumPath,
            searchStart,
            searchWindow,
            requireEnergyRise: true,
            cancellationToken);

        if (trackDrumHit is null)
        {
            return grid;
        }

        // The hit lies in file time, so its distance is divided by the playback ratio: 0.5 s at a
        // ratio of 0.92 becomes about 0.543 s.
        double playbackDelaySeconds = (trackDrumHit.Value - deckPosition).TotalSeconds / playbackRatio;
        // A hit beyond 2.5 beats (at least 1.2 s), beyond 4 s, or behind the playhead is treated
        // as unreliable.
        double maxDelaySeconds = Math.Max(timing.BeatDuration.TotalSeconds * 2.5d, 1.2d);
        if (playbackDelaySeconds is < 0d or > 4d || playbackDelaySeconds > maxDelaySeconds)
        {
            return grid;
        }

        // Delays under 20 ms cue immediately.
        return playbackDelaySeconds < 0.02d
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds(playbackDelaySeconds);
    }

    /// <summary>
    /// Handles both the folder tree context menu and the toolbar button; the clicked tree node takes
    /// precedence over the tree's selection.
    /// </summary>
    private async void AnalyzeAndInventoryFolder_Click(object sender, RoutedEventArgs e)
    {
        LibraryFolderNode? node = null;
        // From the context menu, the owning ContextMenu is found through its item container or its
        // logical parent, and its placement target is the right-clicked tree item.
        if (sender is MenuItem menuItem)
        {
            ContextMenu? contextMenu = ItemsControl.ItemsControlFromItemContainer(menuItem) as ContextMenu
                ?? menuItem.Parent as ContextMenu;
            node = (contextMenu?.PlacementTarget as TreeViewItem)?.DataContext as LibraryFolderNode;
        }

        node ??= LibraryFolderTree.SelectedItem as LibraryFolderNode;
        // Placeholder nodes and folders that no longer exist on disk are refused.
        if (node is null || node.IsPlaceholder || string.IsNullOrWhiteSpace(node.FullPath) ||
            !Directory.Exists(node.FullPath))
        {
            StatusText.Text = "Bitte zuerst einen vorhandenen Musikordner auswählen.";
            return;
        }

        // The question is asked only while tag writing is off. Yes turns it on for this and later
        // runs and saves the setting, No inventories without writing, and Cancel aborts.
        if (!_writeOriginalMp3Tags)
        {
            MessageBoxResult choice = MessageBox.Show(
                this,
                "Die Inventarisierung analysiert den ausgewählten Ordner vollständig und berechnet die benötigte Lautheitskorrektur.\n\nSollen fehlende ID3-Tags, BPM-/Analysewerte und Cover zusätzlich in beschreibbare MP3-Originaldateien geschrieben werden?\n\nDie Musik wird dabei nicht neu codiert und vorhandene redaktionelle Tags werden nicht überschrieben.",
                "Ordner inventarisieren",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (choice == MessageBoxResult.Cancel)
            {
                return;
            }

            if (choice == MessageBoxResult.Yes)
            {
                _writeOriginalMp3Tags = true;
                if (_analyzer is not null)
                {
                    _analyzer.WriteOriginalMp3Tags = true;
                }

                SchedulePlayerStateSave();
            }
        }

        // The button is disabled during the run and re-enabled in the finally block even if the
        // analysis throws.
        InventoryButton.IsEnabled = false;
        StatusText.Text = $"Inventarisierung startet: {node.FullPath}";
        try
        {
            await AnalyzeFolderAsync(node.FullPath, inventoryMode: true, normalizationMode: false);
        }
        finally
        {
            InventoryButton.IsEnabled = true;
        }
    }

    private async Task RunStemWarmupAsync(TrackMetadata track, bool requireAiPlay, CancellationToken cancellationToken)
    {
        // Records whether the gate was actually acquired, so the finally block releases it only
        // then.
        bool gateEntered = false;
        using CancellationTokenSource warmupCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The watcher starts before the gate wait, so a warmup still queued behind others is also
        // cancelled once its track starts playing; cancelling the caller's token cancels this
        // linked source too.
        Task playbackWatch = CancelWarmupWhenTrackStartsPlayingAsync(track.Id, warmupCancellation);
        try
        {
            try
            {
                await _stemWarmupGate.WaitAsync(warmupCancellation.Token);
                gateEntered = true;

                // Settings and playback are checked again after the gate, since they may have
                // changed while waiting.
                if (!_stemSeparationEnabled ||
                    (requireAiPlay && !_aiPlayEnabled) ||
                    _stemCache is null ||
                    IsTrackCurrentlyPlaying(track.Id))
                {
                    return;
                }

                // A cached stem set skips separation entirely.
                StemPlaybackSet? stems = _stemCache.TryGetCached(track)
                    ?? await PrepareStemSetAsync(track, warmupCancellation.Token);
                if (stems is null)
                {
                    return;
                }

                UpdateStemIndicatorsForTrack(track.Id, StemIndicatorState.Ready, "Streams bereit");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Marshals the failure message to the UI thread through the dispatcher.
                Dispatcher.Invoke(() => StatusText.Text = $"Stem-Vorbereitung fehlgeschlagen: {ex.Message}");
            }
        }
        finally
        {
            // Signals the playback watcher, which holds this source, before it is awaited.
            warmupCancellation.Cancel();

            try
            {
                // Whatever the watcher throws is ignored; only its completion matters here.
                await playbackWatch.ConfigureAwait(false);
            }
            catch
            {
            }

            if (gateEntered)
            {
                _stemWarmupGate.Release();
            }

            // Removing the id under the lock allows the track to be queued for warmup again.
            lock (_stemWarmupSync)
            {
                _stemWarmupQueued.Remove(track.Id);
            }

            // Both decks are refreshed because either one may hold this track.
            UpdateDeckStemIndicator(DeckId.A);
            UpdateDeckStemIndicator(DeckId.B);
        }
    }
}
