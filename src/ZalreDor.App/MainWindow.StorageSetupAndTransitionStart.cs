using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using ZalreDor.Analysis;
using ZalreDor.Audio.Engine;
using ZalreDor.Core.Models;
using ZalreDor.Intelligence;
using ZalreDor.Library;
using ZalreDor.Recording;
using ZalreDor.Stems;

namespace ZalreDor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// A vinyl at 33⅓ rpm turns 200 degrees per second of track time.
    /// </summary>
    private const double DiscDegreesPerSecond = 200d;
    private const string AnalysisRunningState = "Analyse läuft";

    /// <summary>
    /// False until the player state has been restored once, so the deck timer's periodic save
    /// cannot overwrite the stored state with the empty start-up state.
    /// </summary>
    private bool _playerStateLoaded;
    private readonly object _analysisQueueSync = new();
    private readonly Dictionary<string, DateTime> _activeAnalysisFiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One entry per file the scan has started; it stays "Analyse läuft" until the file is
    /// finished, so a scan that ends early can mark the remaining ones as cancelled.
    /// </summary>
    private List<AnalysisQueueItem> AnalysisQueue { get; } = new();

    private sealed class AnalysisQueueItem(string filePath)
    {
        public string FilePath { get; } = filePath;
        public string State { get; set; } = AnalysisRunningState;
    }

    /// <summary>
    /// Opens library, wishes, analysis, stem cache, auto-EQ and play history below the current
    /// work folder, then loads the library; the saved player state is restored only on the first
    /// call, so changing the work folder later does not reload running decks.
    /// </summary>
    private async Task ConfigureStorageAsync()
    {
        try
        {
            var repository = new TrackRepository(_folders.DatabasePath);
            await repository.InitializeAsync();
            var wishRepository = new WishRepository(_folders.DatabasePath);
            await wishRepository.InitializeAsync();
            _repository = repository;
            _wishRepository = wishRepository;
            _analyzer = new TrackAnalysisService(_folders.CoversPath) { WriteOriginalMp3Tags = _writeOriginalMp3Tags };
            _autoEqService = new AutoEqProfileService(
                Path.Combine(_folders.AnalysisPath, "AutoEq"),
                Path.Combine(_folders.WorkFolder, "Logs", "AutoEq.log"));

            _stemRuntimeProbeCts?.Cancel();
            if (_stemCache is not null)
            {
                _stemCache.RuntimeSetupProgressChanged -= StemCache_RuntimeSetupProgressChanged;
                await _stemCache.DisposeAsync();
            }

            _stemRuntimeReady = false;
            _stemCache = new StemCacheService(new DemucsOptions
            {
                CacheDirectory = _folders.StemsPath,
                ModelCacheDirectory = _folders.DemucsModelsPath,
                RuntimeRootDirectory = _folders.StemRuntimeRootPath,
                FallBackToCpu = true
            });
            _stemCache.RuntimeSetupProgressChanged += StemCache_RuntimeSetupProgressChanged;

            // A running session keeps its own tracker; otherwise playback is logged below the work
            // folder under a fresh id.
            if (!_recorder.IsRecording)
            {
                await FlushPlayHistoryAsync();
                _playHistoryLogger = new PlayHistoryLogger(Path.Combine(_folders.WorkFolder, "Sessions", "PlayHistory"));
                _playHistoryTracker = new PlaybackHistoryTracker(_playHistoryLogger, Guid.NewGuid());
            }

            await LoadLibraryAsync();
            await RefreshActiveWishesAsync();
            if (!_playerStateLoaded)
            {
                try
                {
                    await RestorePlayerStateAsync();
                }
                finally
                {
                    _playerStateLoaded = true;
                }
            }

            if (_stemSeparationEnabled)
                _ = RefreshStemAccelerationStatusAsync();
            ReanalyzeLoadedDecksForAutoEq();
        }
        catch (Exception ex)
        {
            _playerStateLoaded = true;
            StatusText.Text = "Arbeitsordner konnte nicht geöffnet werden: " + ex.Message;
            MessageBox.Show(this, $"Bibliothek und Einstellungen im Arbeitsordner konnten nicht geöffnet werden.\n{_folders.WorkFolder}\n\n{ex.Message}", "DJ-Play 4.0", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Refills _tracks from the repository and rebuilds the folder tree and the filtered grid.
    /// </summary>
    private async Task LoadLibraryAsync()
    {
        if (_repository is null) return;
        var tracks = await _repository.GetAllAsync();
        _tracks.Clear();
        _tracks.AddRange(tracks);
        BuildLibraryFolderTree();
        ApplyLibraryFolderFilter();
    }

    /// <summary>
    /// Restarts the 750 ms debounce; a burst of changes leads to one save. Nothing is scheduled
    /// during a restore, before the first restore and once shutdown has begun.
    /// </summary>
    private void SchedulePlayerStateSave()
    {
        if (_stateSaveTimer is null || _restoringPlayerState || !_playerStateLoaded || _shutdownInProgress || _shutdownCompleted) return;
        _stateSaveTimer.Stop();
        _stateSaveTimer.Start();
    }

    /// <summary>
    /// Probes the stem runtimes; stems count as ready when any accelerator or the CPU fallback can
    /// run. A probe that is still running, and the runtime setup inside it, is left to finish.
    /// </summary>
    private async Task RefreshStemAccelerationStatusAsync()
    {
        if (_stemCache is null || !_stemSeparationEnabled)
        {
            _stemRuntimeReady = false;
            return;
        }

        if (_stemRuntimeProbeCts is { IsCancellationRequested: false }) return;
        var probeCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        _stemRuntimeProbeCts = probeCts;
        var led = AccelerationLedState.Checking;
        try
        {
            var status = await _stemCache.ProbeAccelerationAsync(probeCts.Token);
            led = status.CudaModernReady || status.CudaLegacyReady || status.AmdDirectMlReady || status.CpuFallbackReady
                ? AccelerationLedState.Ready
                : AccelerationLedState.Error;
            _stemRuntimeReady = led == AccelerationLedState.Ready;
            AiTransitionStatusText.ToolTip = "Stem-Laufzeit: " + status.Description;
        }
        catch (OperationCanceledException)
        {
            led = AccelerationLedState.Off;
        }
        catch (Exception ex)
        {
            led = AccelerationLedState.Error;
            _stemRuntimeReady = false;
            AiTransitionStatusText.ToolTip = "Stem-Laufzeit nicht verfügbar: " + ex.Message;
        }
        finally
        {
            if (ReferenceEquals(_stemRuntimeProbeCts, probeCts)) _stemRuntimeProbeCts = null;
            probeCts.Dispose();
        }

        if (led == AccelerationLedState.Error && _stemSeparationEnabled)
            StatusText.Text = "Keine Stem-Laufzeit bereit · Wiedergabe läuft mit den Originaldateien.";
    }

    /// <summary>
    /// Progress of the managed runtime installation; the event can arrive on any thread.
    /// </summary>
    private void StemCache_RuntimeSetupProgressChanged(object? sender, StemRuntimeSetupProgress progress)
    {
        if (_shutdownInProgress || _shutdownCompleted) return;
        _ = Dispatcher.InvokeAsync(() =>
        {
            AiTransitionProgress.Value = Math.Clamp(progress.Percent, 0, 100);
            AiTransitionStatusText.Text = $"Stem-Laufzeit {progress.Profile}: {progress.Stage}";
            if (progress.IsError)
            {
                StatusText.Text = $"Stem-Laufzeit {progress.Profile} konnte nicht eingerichtet werden: {progress.Stage}";
            }
            else if (progress.IsCompleted)
            {
                _ = RefreshStemAccelerationStatusAsync();
            }
        });
    }

    /// <summary>
    /// Applies a changed stem separation setting: switched off, every queued or running
    /// separation stops; switched on, the runtime probe starts in the background and idle decks
    /// are queued again. Existing caches stay usable either way.
    /// </summary>
    private Task ApplyStemSeparationSettingAsync()
    {
        if (!_stemSeparationEnabled)
        {
            _stemRuntimeProbeCts?.Cancel();
            _stemRuntimeReady = false;
            _aiStemCts?.Cancel();
            _aiStemCts?.Dispose();
            _aiStemCts = null;
            CancelLoadedDeckStemWarmup(DeckId.A);
            CancelLoadedDeckStemWarmup(DeckId.B);
            Guid[] queued;
            lock (_stemWarmupSync) queued = _stemWarmupQueued.ToArray();
            foreach (var trackId in queued)
                _stemCache?.CancelPreparation(trackId);
        }
        else
        {
            _ = RefreshStemAccelerationStatusAsync();
            if (_aiPlayEnabled)
                _aiStemCts ??= CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
            QueueIdleLoadedDeckStems();
            QueueAiStemWarmup();
        }

        UpdateDeckStemIndicator(DeckId.A);
        UpdateDeckStemIndicator(DeckId.B);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Turns the deck's disc cover: between resyncs it advances with the elapsed time at the
    /// deck's playback rate; every resync pulls it onto the angle of the track position.
    /// </summary>
    private void UpdateDeckDiscVisual(DeckId deck, TimeSpan position, TimeSpan delta, bool sync, bool first)
    {
        double angle = deck == DeckId.A ? _discVisualAngleA : _discVisualAngleB;
        double positionAngle = NormalizeDiscAngle(position.TotalSeconds * DiscDegreesPerSecond);
        if (first)
        {
            angle = positionAngle;
        }
        else
        {
            if (_audio.IsPlaying(deck))
                angle += delta.TotalSeconds * DiscDegreesPerSecond * Math.Max(0.01, 1d + _audio.GetTempoPercent(deck) / 100d);
            if (sync)
                angle += ShortestDiscAngle(positionAngle - angle);
        }

        angle = NormalizeDiscAngle(angle);
        if (deck == DeckId.A) _discVisualAngleA = angle;
        else _discVisualAngleB = angle;

        var brush = deck == DeckId.A ? DeckADiscCoverBrush : DeckBDiscCoverBrush;
        if (brush.RelativeTransform is RotateTransform { IsFrozen: false } rotation)
            rotation.Angle = angle;
        else
            brush.RelativeTransform = new RotateTransform(angle, 0.5, 0.5);
    }

    /// <summary>
    /// Rebuilds the active wishes by track from the repository, which returns them by priority
    /// and votes, so the first wish for a track is kept. A user's request refreshes the
    /// next-track suggestions at once.
    /// </summary>
    private async Task RefreshActiveWishesAsync(bool immediateRequest = false)
    {
        if (_wishRepository is null) return;
        var wishes = await _wishRepository.GetActiveAsync();
        _activeWishesByTrackId.Clear();
        foreach (var wish in wishes)
            _activeWishesByTrackId.TryAdd(wish.TrackId, wish);
        if (immediateRequest)
            RefreshNextTrackRecommendations();
    }

    /// <summary>
    /// Bonus for a wished track: priority first, then further votes (at most 8 points), then how
    /// soon it was wished for; for example a high wish with three votes due in 15 minutes gives
    /// 12 + 4 + 6 = 22.
    /// </summary>
    private static double GetWishPriorityScore(TrackWish wish)
    {
        double priority = wish.Priority switch
        {
            WishPriority.VeryHigh => 18d,
            WishPriority.High => 12d,
            WishPriority.Normal => 6d,
            _ => 2d
        };
        double votes = Math.Min(8d, Math.Max(0, wish.Votes - 1) * 2d);
        double timing = wish.Timing switch
        {
            WishTiming.Next15Minutes => 6d,
            WishTiming.Soon => 4d,
            WishTiming.Next30Minutes => 3d,
            _ => 0d
        };
        return priority + votes + timing;
    }

    /// <summary>
    /// The stored row with its path in the one form the repository and the file states use.
    /// </summary>
    private static TrackMetadata NormalizeMetadataForStorage(TrackMetadata existing, string recalculationName)
        => existing with { FilePath = AudioFileTypes.NormalizePath(existing.FilePath) };

    /// <summary>
    /// Files loaded on a deck or in Monitor C are analysed last: playback would interrupt them.
    /// </summary>
    private bool IsPlaybackFastSkipCandidate(string path)
    {
        var monitorPath = _monitorCTrackId is { } monitorId ? GetTrack(monitorId)?.FilePath : null;
        return new[] { _deckA.Track?.FilePath, _deckB.Track?.FilePath, monitorPath }
            .Any(loaded => loaded is not null && string.Equals(AudioFileTypes.NormalizePath(loaded), AudioFileTypes.NormalizePath(path), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Counts one prescanned file from any worker; progress and status follow every 25 files and
    /// at the end.
    /// </summary>
    private void AcknowledgePrescanFile(ref int completed, int total)
    {
        int done = Interlocked.Increment(ref completed);
        if (done != total && done % 25 != 0) return;
        _ = Dispatcher.InvokeAsync(() =>
        {
            AnalysisProgress.IsIndeterminate = false;
            AnalysisProgress.Maximum = Math.Max(1, total);
            AnalysisProgress.Value = done;
            StatusText.Text = $"Vorscan: {done} von {total} geänderten Metadaten gelesen. Die Audioanalyse folgt danach.";
        });
    }

    private static string DescribeCompleteFolderScan(int fileCount, int libraryCount)
        => $"Ordner vollständig geprüft: alle {fileCount} Audiodateien sind bereits analysiert · {libraryCount} Titel in der Bibliothek.";

    /// <summary>
    /// An empty text for a missing value, so a missing and an unreadable value compare equal.
    /// </summary>
    private static string FormatDbfs(double? value)
        => value is { } db ? db.ToString("0.0", CultureInfo.InvariantCulture) + " dBFS" : "";

    private static string FormatLufs(double? value)
        => value is { } lufs ? lufs.ToString("0.0", CultureInfo.InvariantCulture) + " LUFS" : "";

    /// <summary>
    /// Called when the analyser starts on a file; the file shows as active until it is cleared.
    /// </summary>
    private void MarkActiveAnalysisFile(string filePath)
    {
        lock (_analysisQueueSync)
        {
            _activeAnalysisFiles[filePath] = DateTime.UtcNow;
            var item = AnalysisQueue.FirstOrDefault(entry => string.Equals(entry.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
            if (item is null) AnalysisQueue.Add(new AnalysisQueueItem(filePath));
            else item.State = AnalysisRunningState;
        }
    }

    private void ClearActiveAnalysisFile(string filePath)
    {
        lock (_analysisQueueSync) _activeAnalysisFiles.Remove(filePath);
    }

    private void ClearActiveAnalysisFiles()
    {
        lock (_analysisQueueSync) _activeAnalysisFiles.Clear();
    }

    /// <summary>
    /// Up to max active files, longest running first, as "file name · mm:ss".
    /// </summary>
    private IReadOnlyList<string> GetActiveAnalysisFileLines(int max)
    {
        var now = DateTime.UtcNow;
        lock (_analysisQueueSync)
        {
            return _activeAnalysisFiles
                .OrderBy(entry => entry.Value)
                .Take(max)
                .Select(entry => $"{Path.GetFileName(entry.Key)} · {now - entry.Value:mm\\:ss}")
                .ToArray();
        }
    }

    /// <summary>
    /// Settles the file's queue entry with its result and moves the analysis progress.
    /// </summary>
    private void UpdateAnalysisPlaceholder(TrackMetadata metadata, int done)
    {
        lock (_analysisQueueSync)
        {
            var item = AnalysisQueue.FirstOrDefault(entry => string.Equals(entry.FilePath, metadata.FilePath, StringComparison.OrdinalIgnoreCase));
            if (item is not null)
                item.State = string.IsNullOrWhiteSpace(metadata.Error) ? "Analysiert" : "Fehler";
        }

        _ = Dispatcher.InvokeAsync(() => AnalysisProgress.Value = done);
    }

    /// <summary>
    /// Runs one automatic transition from source to target: the drum bridge when it is chosen and
    /// both titles allow it, the stem vocal handover when vocal safe is on and the target has its
    /// vocal marker, otherwise the crossfade. Afterwards the source stops, the target owns the
    /// mix, and with KI-Play the freed deck preloads the next title.
    /// </summary>
    private async Task StartAutomaticTransitionAsync(DeckId source, DeckId target, AutomaticTransitionTiming timing)
    {
        if (_aiTransitionRunning) return;
        _aiTransitionRunning = true;
        var transitionCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        _aiTransitionCts = transitionCts;
        var token = transitionCts.Token;
        var sourceEngine = source == DeckId.A ? _deckA : _deckB;
        var targetTrack = (target == DeckId.A ? _deckA : _deckB).Track;
        TransitionStyle style = GetSelectedTransitionStyle();
        bool vocalSafe = VocalSafeCheckBox.IsChecked == true;

        try
        {
            AiTransitionProgress.Value = 0;
            if (DrumBridgeCheckBox.IsChecked == true)
            {
                var (compatible, reason) = await EvaluateAutomaticTransitionCompatibilityAsync(source, target, token);
                if (compatible)
                {
                    ForceDrumBridgeDeckKeyLocksOff();
                    await RunDrumBridgeTransitionAsync(source, target, timing, style, vocalSafe, token);
                }
                else
                {
                    AiTransitionStatusText.Text = $"Drum-Bridge nicht möglich: {reason} · normaler Übergang";
                    await RunLegacyTransitionAsync(source, target, timing, style, vocalSafe, token);
                }
            }
            else if (vocalSafe && CanUseStemVocalHandover(source, target) && GetDeckStemSet(target)?.FirstVocal is not null)
            {
                await RunStemVocalHandoverAsync(source, target, timing, style, token);
            }
            else
            {
                await RunLegacyTransitionAsync(source, target, timing, style, vocalSafe, token);
            }

            FinishAutomaticTransition(source, target);
            UpdateTransitionVisuals(100, $"Übergang abgeschlossen · Deck {target} läuft", force: true);
            await FlushPlayHistoryDeckAsync(source);
            if (_aiPlayEnabled)
                await PreloadNextIdleDeckAsync(source, targetTrack);
        }
        catch (OperationCanceledException)
        {
            _audio.StopDrumBridge();
            AiTransitionProgress.Value = 0;
            AiTransitionStatusText.Text = "Übergang abgebrochen";
        }
        catch (Exception ex)
        {
            // A failed transition still ends on one deck: on the target when it already plays,
            // otherwise the source keeps playing alone.
            _audio.StopDrumBridge();
            if (_audio.IsPlaying(target))
            {
                FinishAutomaticTransition(source, target);
            }
            else
            {
                ResetStemGains(source);
                RestoreManualEq();
                SetTransitionCrossfader(AutomaticTransitionEngine.GetDeckSide(source), forceVisual: true);
            }

            AiTransitionProgress.Value = 0;
            AiTransitionStatusText.Text = "Übergang fehlgeschlagen · sicherer Fallback";
            StatusText.Text = $"Der automatische Übergang konnte nicht ausgeführt werden: {ex.Message}";
        }
        finally
        {
            _aiTransitionRunning = false;
            if (ReferenceEquals(_aiTransitionCts, transitionCts)) _aiTransitionCts = null;
            transitionCts.Dispose();
            if (_audio.IsRunning)
            {
                UpdateDeckDisplays();
                RefreshDeckWaveformMarkers(DeckId.A);
                RefreshDeckWaveformMarkers(DeckId.B);
            }
        }

        void FinishAutomaticTransition(DeckId from, DeckId to)
        {
            _audio.Pause(from);
            sourceEngine.Pause();
            SetTransitionCrossfader(AutomaticTransitionEngine.GetDeckSide(to), forceVisual: true);
            ResetStemGains(from);
            ResetStemGains(to);
            RestoreManualEq();
            _aiPreparedDeck = null;
            _aiNextDeck = from;
            UpdatePlaybackPowerRequest();
        }
    }
}
