using ZalreDor.Analysis;
using ZalreDor.Audio;
using ZalreDor.Core.Contracts;
using ZalreDor.Core.Models;
using ZalreDor.Decks;
using ZalreDor.Library;
using ZalreDor.Mixer;
using ZalreDor.Playback;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ZalreDor.App;

public partial class MainWindow : Window
{
    public sealed partial class LibraryRow : System.ComponentModel.INotifyPropertyChanged
    {
        private static readonly System.Windows.Media.Brush NotAnalyzedDot = FrozenBrush(127, 138, 150);
        private static readonly System.Windows.Media.Brush NotAnalyzedForeground = FrozenBrush(137, 151, 168);
        private static readonly System.Windows.Media.Brush NotAnalyzedBackground = FrozenBrush(11, 16, 24);
        private static readonly System.Windows.Media.Brush AnalyzedDot = FrozenBrush(255, 255, 255);
        private static readonly System.Windows.Media.Brush AnalyzedForeground = FrozenBrush(241, 245, 249);
        private static readonly System.Windows.Media.Brush AnalyzedBackground = FrozenBrush(17, 25, 35);
        private static readonly System.Windows.Media.Brush NormalizedDot = FrozenBrush(142, 240, 166);
        private static readonly System.Windows.Media.Brush NormalizedForeground = FrozenBrush(189, 247, 200);
        private static readonly System.Windows.Media.Brush NormalizedBackground = FrozenBrush(16, 37, 26);
        private static readonly System.Windows.Media.Brush ErrorDot = FrozenBrush(255, 119, 119);
        private static readonly System.Windows.Media.Brush ErrorForeground = FrozenBrush(255, 192, 192);
        private static readonly System.Windows.Media.Brush ErrorBackground = FrozenBrush(50, 21, 22);
        private static readonly System.Windows.Media.Brush MonitorDot = FrozenBrush(105, 223, 255);
        private static readonly System.Windows.Media.Brush MonitorForeground = FrozenBrush(200, 244, 255);
        private static readonly System.Windows.Media.Brush MonitorBackground = FrozenBrush(18, 48, 71);

        /// <summary>
        /// All five parts come from this single priority chain, so text, tooltip and colours always
        /// describe the same state.
        /// </summary>
        private (string Text, string ToolTip, System.Windows.Media.Brush Dot, System.Windows.Media.Brush Foreground, System.Windows.Media.Brush Background) Appearance
        {
            get
            {
                // Error wins over every other state, and a non-empty error text alone is enough to
                // show it, even when the state is not Error.
                if (_analysisState == AnalysisState.Error || !string.IsNullOrWhiteSpace(_error))
                {
                    // A blank error text falls back to a generic label, so the tooltip never ends
                    // with an empty detail.
                    var detail = string.IsNullOrWhiteSpace(_error) ? "Analysefehler" : _error;
                    return ("⚠ Fehler", "Fehler: " + detail, ErrorDot, ErrorForeground, ErrorBackground);
                }
                // Monitor C outranks the analysis states, so a loaded track shows that it is
                // loaded rather than how far it was analysed.
                if (_isMonitorCLoaded)
                    return ("Monitor C", "In Monitor C geladen", MonitorDot, MonitorForeground, MonitorBackground);
                // "Normalisiert" needs a Completed state plus normalization data. The Normalized
                // state itself falls through to the next branch.
                if (_analysisState == AnalysisState.Completed && _hasNormalizationData)
                    return ("Normalisiert", "Analysiert; Lautheitskorrektur für die Wiedergabe ist verfügbar", NormalizedDot, NormalizedForeground, NormalizedBackground);
                // Normalized without that data is shown as analysed, with a tooltip that
                // recommends a check.
                if (_analysisState is AnalysisState.Completed or AnalysisState.Normalized)
                    return ("Analysiert", _analysisState == AnalysisState.Normalized ? "Analysiert; Prüfung empfohlen" : "Analysiert", AnalyzedDot, AnalyzedForeground, AnalyzedBackground);
                // Every other state, including one with no status yet, counts as not analysed.
                return ("Nicht analysiert", "Noch nicht oder noch nicht vollständig analysiert", NotAnalyzedDot, NotAnalyzedForeground, NotAnalyzedBackground);
            }
        }

        /// <summary>
        /// Every bound property reads from Appearance, so any change to its inputs has to raise all
        /// five names. Raising only some would leave the row showing a mix of old and new colours.
        /// </summary>
        private void RaiseAppearanceChanged()
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(State)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StatusToolTip)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StatusBrush)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ForegroundBrush)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(BackgroundBrush)));
        }

        /// <summary>
        /// Freezing makes the brush immutable, which lets these static instances be shared by every
        /// row and read from any thread.
        /// </summary>
        private static System.Windows.Media.Brush FrozenBrush(byte red, byte green, byte blue)
        {
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// A null, zero or negative length shows "—". Hours appear only from one hour up: 3725 s
        /// gives "1:02:05" and 245 s gives "4:05".
        /// </summary>
        private static string FriendlyDuration(TimeSpan? duration)
            => duration is null || duration.Value <= TimeSpan.Zero ? "—" : duration.Value.TotalHours >= 1 ? duration.Value.ToString(@"h\:mm\:ss") : duration.Value.ToString(@"m\:ss");

        /// <summary>
        /// Values not in this list are shown exactly as their ToString returns them.
        /// </summary>
        private static string Friendly(object value) => value.ToString() switch { "SoftStart" => "Soft Start", "PowerStart" => "Power Start", "BeatStart" => "Beat Start", "AtmosphericStart" => "Atmosphärisch", "SoftEnd" => "Soft End", "QuickEnd" => "Quick End", "HardEnd" => "Hard End", "FadeOut" => "Fade Out", _ => value.ToString() ?? "—" };
    }
    private void DragAnalysisFolder(object sender, System.Windows.DragEventArgs e) => e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
    private void DropAnalysisFolder(object sender, System.Windows.DragEventArgs e)
    {
        // Only the first dropped path is used. Any others are ignored.
        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] paths && paths.Length > 0)
        {
            FolderPathInput.Text = paths[0];
            ChooseFolder();
        }
    }

    private async Task RunVerifiedAnalysisScanAsync(bool inventoryMode, bool normalizationMode)
    {
        string folder = FolderPathInput.Text.Trim();
        if (!Directory.Exists(folder))
        {
            StatusText.Text = "Der angegebene Ordner wurde nicht gefunden.";
            return;
        }
        // Every root gets a trailing backslash so the prefix test can't match a sibling folder
        // that starts with the same name.
        string[] falseAnalysisRoots = [(_folders.SeedTracksFolder ?? AppFolderService.DfMidiFallbackFolder()).TrimEnd('\\') + '\\'];
        var excludedFolders = (_folders.ExcludedFolders ?? [])
            .Concat(falseAnalysisRoots)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.TrimEnd('\\') + '\\')
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // This is set before the previous run is cancelled, so no competing analysis can start in
        // between.
        if (normalizationMode)
            _normalizationModeActive = true; // block any competing analysis during preparation
        // The previous scan is cancelled before its source is replaced, so two scans never share
        // the progress bar and counters.
        _analysisCancellation?.Cancel(); _analysisCancellation?.Dispose();
        _analysisCancellation = new System.Threading.CancellationTokenSource();
        var token = _analysisCancellation.Token;
        _analysisPaused = false;
        AnalysisPauseButton.Content = "⏸ Scan pausieren";
        AnalysisPauseButton.Visibility = System.Windows.Visibility.Visible;
        AnalysisPauseButton.IsEnabled = true;
        AnalysisCancelButton.Visibility = System.Windows.Visibility.Visible;
        AnalysisCancelButton.IsEnabled = true;
        ProcessPauseButton.IsEnabled = false; ProcessCancelButton.IsEnabled = false;
        MusicPauseButton.IsEnabled = false; MusicCancelButton.IsEnabled = false;
        try
        {
            StatusText.Text = inventoryMode ? "Inventarisierung startet … Änderungswerte werden im Hintergrund geprüft." : normalizationMode ? "Normalisierung startet … die Datei-Lautheit wird im Hintergrund geprüft." : "Bibliotheksscan startet … die Dateiliste wird im Hintergrund erstellt.";
            AnalysisProgress.IsIndeterminate = true;
            // The scanner reads the pause flag through a delegate, so a pause takes effect during
            // enumeration as well. Excluded folders are filtered out afterwards.
            IReadOnlyList<string> files = (await Task.Run(() => ZalreDor.Library.AudioFolderScanner.Scan(folder, _folders.WorkFolder, () => _analysisPaused, token), token))
                .Where(filePath => !System.Linq.Enumerable.Any(excludedFolders, excludedFolder => IsFileInFolder(filePath, excludedFolder)))
                .ToArray();
            // Returning inside the try still reaches the finally block, which hides the pause and
            // cancel controls again.
            if (files.Count == 0) { await Dispatcher.InvokeAsync(() => StatusText.Text = $"In {folder} wurden keine unterstützten Audiodateien gefunden."); return; }

            // Paths compare case-insensitively. When the repository holds several rows for one
            // path, the first one wins.
            var existingTracks = (await _repository.GetTracksAsync())
                .GroupBy(track => track.SourcePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            var repositoryWriteGate = new SemaphoreSlim(1, 1);
            // Normalization ignores the failure list, so files that failed before are not counted
            // as known there and are tried again.
            var failureStates = normalizationMode
                ? Array.Empty<ExtractionAttemptState>()
                : await _analysisFailures.ListAsync();
            // Repository entries come before failure entries, so on a duplicate path the stored
            // track's signature is the one compared.
            var knownStates = existingTracks.Values
                .GroupBy(track => track.SourcePath, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Select(track => new TrackFileState(track.SourcePath, track.FileSignature))
                .Concat(failureStates
                    .GroupBy(state => state.SourcePath, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .Select(state => new TrackFileState(state.SourcePath, state.SourceSignature)))
                .GroupBy(state => state.SourcePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            var completeSkippedCount = files.Count(path => IsCompleteAndUnchanged(path, knownStates));
            // OrderBy is stable. Already known files, meaning changed or incomplete ones, are
            // processed before files never seen, each group keeping scan order.
            var pendingFiles = files.Where(path => NeedsAnalysis(path, knownStates)).OrderBy(path => !knownStates.ContainsKey(path) ? 1 : 0).ToArray();
            var inventoryMaintenanceFiles = inventoryMode ? files.Where(path => NeedsInventoryMaintenance(path, knownStates)).ToArray() : [];
            // Inventory refreshes only maintenance files, normalization refreshes none, and a
            // plain scan refreshes tag data for every file found.
            var metadataRefreshFiles = inventoryMode ? inventoryMaintenanceFiles : normalizationMode ? Array.Empty<string>() : files.ToArray();
            int prescanCompleted = 0, inventoryCompleted = 0, failedUnchangedCount = files.Count(path => IsKnownFailureUnchanged(path, knownStates));
            int errors = 0, normalizationOk = 0, normalizationNeeded = 0, completed = 0;
            string fallbackNote = string.Empty;
            string analysisBackend = normalizationMode
                ? "Normalisierung: rein nativ, keine Stem-Trennung"
                : "Audioanalyse: Native libdjplay bevorzugt (BPM, DF-Phrasing, Stems/Vocals nativ mit Score), WhisperX nur bei Text-Bedarf · " +
                  "Gath-Marker: News/Jingle = Intro/BREAK/OUTRO, Speech vor Track = <SPEECH>, Vocals kombiniert mit letzter Resonanz + Musik-Intro · " +
                  "DF-Breite/Adaption, Short/Long-Phrase, Action-Fenster (Start/Mitte/Ende) pro Titel nativ · kein Ziel-Trim";
            // The maximum counts only files that need analysis. The pre-scan reports progress
            // through the status text instead.
            AnalysisProgress.Value = 0; AnalysisProgress.Maximum = pendingFiles.Length;
            await Dispatcher.InvokeAsync(() =>
            {
                AnalysisProgress.IsIndeterminate = false;
                StatusText.Text = inventoryMode ? $"Inventarisierung: 0 von {metadataRefreshFiles.Length} Dateien · Tags und vorhandene Cover werden neu geprüft." : $"Vorscan: 0 von {metadataRefreshFiles.Length} neuen/geänderten Dateien werden erfasst · noch keine Audioanalyse.";
            });

            async ValueTask ScanMetadataAsync(string filePath, CancellationToken cancellationToken)
            {
                // Pause is checked before each file, so a paused scan stops starting new reads but
                // lets the current one finish.
                await WaitWhileAnalysisPausedAsync(cancellationToken).ConfigureAwait(false);
                await WaitForInventorySafeWindowAsync(cancellationToken).ConfigureAwait(false);
                existingTracks.TryGetValue(filePath, out var existing);
                // Remove the old cover only when the original file may be rewritten.
                bool keepOriginal = !_writeOriginalMp3Tags || !ZalreDor.Analysis.TrackAnalysisService.CanWriteOriginalFile(filePath);
                if (!keepOriginal && !string.IsNullOrWhiteSpace(existing?.CoverPath))
                {
                    try
                    {
                        if (File.Exists(existing.CoverPath))
                            File.Delete(existing.CoverPath);
                    }
                    catch
                    {
                        // Keep the original cover path if the UI/process still owns it.
                    }
                }
                var metadata = await _analyzer.ReadMetadataAsync(filePath, existing?.Id, keepOriginal, cancellationToken).ConfigureAwait(false);
                // Repository writes are serialised through this gate while metadata reads run in
                // parallel.
                await repositoryWriteGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    await _repository.UpsertAsync(metadata).ConfigureAwait(false);
                    QueueLibraryLiveUpdate(metadata);
                }
                finally
                {
                    repositoryWriteGate.Release();
                }
                int done = Interlocked.Increment(ref prescanCompleted);
                // The status updates every 25 files and on the last one, to avoid flooding the
                // dispatcher. With 60 files it updates at 25, 50 and 60.
                if (done == metadataRefreshFiles.Length || done % 25 == 0)
                    await Dispatcher.InvokeAsync(() => StatusText.Text = inventoryMode ? $"Inventarisierung: {done} von {metadataRefreshFiles.Length} Dateien · Tags und vorhandene Cover werden neu geprüft." : $"Vorscan: {done} von {metadataRefreshFiles.Length} neuen/geänderten Dateien werden erfasst · noch keine Audioanalyse.", System.Windows.Threading.DispatcherPriority.Background);
            }

            // No degree of parallelism is given here, so the library default applies.
            await Parallel.ForEachAsync(metadataRefreshFiles, token, ScanMetadataAsync);

            if (inventoryMode)
            {
                AnalysisProgress.IsIndeterminate = false;
                await Dispatcher.InvokeAsync(() => StatusText.Text = $"Inventarisierung: 0 von {inventoryMaintenanceFiles.Length} bereits analysierten Titeln · nur ID3-Tags und Cover, keine erneute Audioanalyse.");
                async ValueTask InventoryMetadataAsync(string filePath, CancellationToken cancellationToken)
                {
                    try
                    {
                        await WaitWhileAnalysisPausedAsync(cancellationToken).ConfigureAwait(false);
                        await WaitForInventorySafeWindowAsync(cancellationToken).ConfigureAwait(false);
                        existingTracks.TryGetValue(filePath, out var existing);
                        // Only tracks already in an analysed state are touched here. New or
                        // unanalysed files are left to the analysis pass.
                        if (existing is null || existing.AnalysisState is not (AnalysisState.Completed or AnalysisState.Normalized))
                            return;
                        bool canReplaceOriginal = _writeOriginalMp3Tags || _analyzer.IsRealEmbeddedCoverAvailable(filePath);
                        var cleaned = await _analyzer.ReadMetadataAsync(filePath, existing.Id, canReplaceOriginal, cancellationToken).ConfigureAwait(false);
                        await repositoryWriteGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                        try
                        {
                            await _repository.UpsertAsync(cleaned).ConfigureAwait(false);
                            QueueLibraryLiveUpdate(cleaned);
                        }
                        finally
                        {
                            repositoryWriteGate.Release();
                        }
                        int done = Interlocked.Increment(ref inventoryCompleted);
                        // The status updates on the first file, every fifth file and the last, so
                        // short runs still show activity.
                        if (done == 1 || done == inventoryMaintenanceFiles.Length || done % 5 == 0)
                            await Dispatcher.InvokeAsync(() => StatusText.Text = $"Inventarisierung: {done} von {inventoryMaintenanceFiles.Length} Titeln · Tags/Cover · Ablage: " + System.IO.Path.GetFileName(filePath));
                    }
                    catch (OperationCanceledException)
                    {
                        // Allow cancellation without failing the remaining inventory.
                    }
                    catch (Exception)
                    {
                        // A single unreadable file must not stop the inventory.
                    }
                }

                await Parallel.ForEachAsync(inventoryMaintenanceFiles, token, InventoryMetadataAsync);
                AnalysisProgress.Value = 0;
            }

            if (pendingFiles.Length == 0)
            {
                await Dispatcher.InvokeAsync(() => StatusText.Text = inventoryMode ? $"Inventarisierung abgeschlossen: {files.Count} Dateien geprüft · {inventoryCompleted} Titel leicht bei Tags/Cover nachgepflegt · {completeSkippedCount} vollständig gespeichert · {failedUnchangedCount} bekannte unveränderte Fehler übersprungen · keine Audioanalyse nötig." : normalizationMode ? $"Normalisierung nicht nötig: {completeSkippedCount} Titel besitzen bereits vollständige Lautheitswerte · {failedUnchangedCount} bekannte Fehler übersprungen." : $"Vorscan abgeschlossen: {files.Count} Dateien erfasst · {completeSkippedCount} bereits vollständig analysiert · {failedUnchangedCount} bekannte Fehler übersprungen · nichts nachzuarbeiten.");
                return;
            }

            // Normalization always runs on a single worker. Analysis uses two only when the
            // compatibility check recommends parallel analysis.
            int workerCount = normalizationMode ? 1 : (_compatibility?.RecommendParallelAnalysis == true ? 2 : 1);
            AnalysisProgress.IsIndeterminate = false;
            AnalysisProgress.Value = 0;
            await Dispatcher.InvokeAsync(() => StatusText.Text = inventoryMode
                ? $"Inventarisierung: {inventoryCompleted} vorhandene Titel bei Tags/Cover nachgepflegt · nur {pendingFiles.Length} neue, geänderte oder unvollständige Titel benötigen Audioanalyse · {completeSkippedCount} fertige Titel bleiben unverändert · {failedUnchangedCount} bekannte Fehler werden nicht erneut versucht · {analysisBackend}."
                : normalizationMode
                ? $"Normalisierung: {pendingFiles.Length} Titel benötigen Lautheitsanalyse · {completeSkippedCount} fertige Titel werden übersprungen · {analysisBackend}."
                : $"Audioanalyse startet erst nach abgeschlossenem Vorscan · {pendingFiles.Length} neue/geänderte oder unvollständige Titel · {analysisBackend}.");
            // Cancellation and worker limits come from these options. The body waits on the outer
            // scan token.
            await Parallel.ForEachAsync(pendingFiles, new ParallelOptions { MaxDegreeOfParallelism = workerCount, CancellationToken = token }, async (filePath, cancellationToken) => {
                double? analyzerQueueWaitMs = null;
                await WaitWhileAnalysisPausedAsync(token); await WaitForInventorySafeWindowAsync(token);
                try
                {
                    IReadOnlyList<double>? overview = null;
                    IReadOnlyList<TrackMarker>? analysisMarkers = null;
                    if (normalizationMode)
                    {
                        // Never write this into the original MP3 while preparing a library.
                        await _normalizationPool.PreformatAsync(filePath, token);
                        await WaitWhileAnalysisPausedAsync(token);
                        TrackMetadata? existing = null;
                        existingTracks.TryGetValue(filePath, out existing);
                        var normalizationId = existing?.Id ?? BasicMetadataScanner.CreateId(Path.GetFullPath(filePath));
                        var normalizedOverview = await Task.Run(() => _analyzer.TryCreateReliableWaveformOverview(
                            filePath,
                            Path.Combine(_folders.WorkFolder, "artwork", normalizationId + ".waveform-overview.bin"),
                            null,
                            180,
                            token), token);
                        if (normalizedOverview is not null)
                        {
                            overview = normalizedOverview.PeakEnvelope;
                            if (existing is not null)
                                _waveformOverviewCache[existing.Id] = overview;
                        }
                    }
                    else
                    {
                        var native = await _nativeAnalysis.AnalyzeAsync(filePath, token);
                        if (native is not null) { TrackMetadata? existing = null; existingTracks.TryGetValue(filePath, out existing); var updated = TrackAnalysisService.CreateUpdatedMetadata(existing, filePath, native, nativeOnly: false); await _repository.UpsertAsync(updated); analysisMarkers = updated.Markers; overview = native.WaveformOverview is { Count: > 0 } ? native.WaveformOverview : null; if (overview is not null) _waveformOverviewCache[updated.Id] = overview; }
                    }
                    var occurredAt = DateTimeOffset.UtcNow;
                    BackgroundDjIntelligenceService.PersistedTrackingData? persistedTracking = null;
                    // The maintenance scope is held only while tracking data is appended.
                    // Everything that follows runs after it has been released.
                    await using (await _backgroundDjIntelligence.AcquireMaintenancePreemptionAsync(token).ConfigureAwait(false))
                    {
                        var appendPersisted = await Task.Run(() => BackgroundDjIntelligenceService.AppendPersistedTrackingIndexData(_folders.WorkFolder, filePath, pendingFiles, overview, analysisMarkers, analyzerQueueWaitMs, normalizationMode, occurredAt, token), token).ConfigureAwait(false);
                        persistedTracking = appendPersisted?.Tracking;
                        if (appendPersisted is not null && persistedTracking is not null)
                        {
                            var entryId = persistedTracking.EntryId;
                            var phraseSummary = persistedTracking.PhraseSummary;
                            if (phraseSummary is not null && !string.IsNullOrWhiteSpace(entryId))
                            {
                                // The phrase summary is matched against the library loaded in
                                // memory by id text, ignoring case. If nothing matches, it is
                                // dropped.
                                var updated = _library.FirstOrDefault(track =>
                                    string.Equals(track.Id.ToString(), entryId, StringComparison.OrdinalIgnoreCase));
                                if (updated is not null)
                                    Memory.UpdateTrackPhraseUsage(updated, phraseSummary);
                            }
                            if (persistedTracking.ArtistCollaborationGraph is { Count: > 0 } collaborations)
                            {
                                Memory.SetArtistCollaborations(collaborations);
                            }
                        }
                    }
                    existingTracks.TryGetValue(filePath, out var existingForIntelligence);
                    _backgroundDjIntelligence.QueueCurrentSample(filePath, _deckController.DeckBeatGrids.Values, existingForIntelligence?.Id);
                    // Build display caches outside the write gate so final saves do not wait on IO.
                    if (overview is null)
                        try { overview = await Task.Run(() => _analyzer.CreateWaveformOverview(filePath, token), token); }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception) { overview = null; }
                    if (overview is not null)
                        _waveformOverviewCache[BasicMetadataScanner.CreateId(Path.GetFullPath(filePath))] = overview;
                    await Task.Run(() => _playbackSources.EnsureReady(filePath, token), token);
                    await repositoryWriteGate.WaitAsync();
                    try
                    {
                        var metadata = await _analyzer.ReadMetadataAsync(filePath, null, !_writeOriginalMp3Tags || !ZalreDor.Analysis.TrackAnalysisService.CanWriteOriginalFile(filePath), token);
                        // The final state depends only on the mode, even when loudness measurement
                        // below fails.
                        metadata.AnalysisState = normalizationMode ? AnalysisState.Normalized : AnalysisState.Completed;
                        if (normalizationMode)
                        {
                            try
                            {
                                // When this throws, the loudness fields keep whatever the metadata
                                // read returned.
                                var normalization = _normalizationCache.EnsureTrackCached(filePath, cachedPreformatOnly: false);
                                metadata.MeasuredLoudness = normalization.MeasuredLoudness;
                                metadata.RecommendedPlaybackGain = normalization.RecommendedPlaybackGain;
                                metadata.NormalizedPlaybackUri = normalization.NormalizedPlaybackUri;
                            }
                            catch (Exception)
                            {
                                // Leave failed loudness explicit instead of inventing a gain.
                            }
                        }
                        var storedMetadata = metadata;
                        if (_writeOriginalMp3Tags)
                        {
                            try
                            {
                                // Tag writing uses the current run's token, or none at all when
                                // that source is gone.
                                await _analyzer.WriteOriginalMp3TagsAsync(metadata, null, _analysisCancellation?.Token ?? CancellationToken.None);
                            }
                            catch (Exception fileWriteException)
                            {
                                // Analysis is primary: a failed file write must not abort the scan.
                                storedMetadata = metadata with { Notes = Append(metadata.Notes, "Example FM: Datei wurde nicht ersetzt – " + (fileWriteException.GetBaseException().Message ?? string.Empty)) };
                            }
                        }
                        await _repository.UpsertAsync(storedMetadata);
                        // The cached bridge result for this path is dropped only after the save
                        // has succeeded.
                        _nativeBridgeResults.TryRemove(CancellationAnalysisService.CreateKey(filePath), out _);
                        // The library is reloaded under the gate, so later phrase lookups see the
                        // row just saved.
                        _library = await _repository.GetTracksAsync();
                        QueueSimilarityFeatureWrites(_library);
                    }
                    finally
                    {
                        repositoryWriteGate.Release();
                    }
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    // Tag writing is optional and must not hide successful analysis/normalization.
                    bool optionalMp3AccessIssue = ex is UnauthorizedAccessException && !normalizationMode;
                    // In analysis mode an access-denied error ends this file silently, with no
                    // error count and no error row.
                    if (optionalMp3AccessIssue)
                    {
                    return;
                    }
                    Interlocked.Increment(ref errors);
                    bool certainBridgeFailure =
                        ex.Message.Contains("Prüfdatei", StringComparison.OrdinalIgnoreCase) ||
                        ex.Message.Contains("nicht gefunden", StringComparison.OrdinalIgnoreCase) ||
                        ex.Message.Contains("DF-Extraktion fehlgeschlagen", StringComparison.OrdinalIgnoreCase) ||
                        ex.Message.Contains("DF-Datei fehlt", StringComparison.OrdinalIgnoreCase);
                    // These bridge failures are counted as errors, but no error state is written
                    // for the file.
                    if (certainBridgeFailure)
                    {
                        return;
                    }
                    // A queue failure that carries failure detail restarts the normalization pool
                    // before the next file.
                    if (normalizationMode && ex is NormalizationQueueException normalizationException && normalizationException.Failure is not null)
                    { await _normalizationPool.StopAsync(); await _normalizationPool.StartAsync(); }
                    var basicExisting = BasicMetadataScanner.Read(filePath); TrackMetadata updated;
                    // A native failure that still reports bit depth and channel count keeps those
                    // values in an otherwise empty result.
                    if (!normalizationMode && ex is NativeAnalysisException nativeEx && nativeEx.SourceBitDepth > 0 && nativeEx.ChannelCount > 0)
                    {
                        var native = new NativeAnalysisResult(
                            DateTimeOffset.UtcNow.ToUnixTimeSeconds(), nativeEx.Diagnostics, 0, 0, 0, 0, 0, 0, 0,
                            string.Empty, string.Empty, string.Empty, Array.Empty<TrackMarker>(),
                            Array.Empty<WaveformDensitySample>(), WaveformDensityFeatures.Empty, null, null,
                            SourceBitDepth: nativeEx.SourceBitDepth, ChannelCount: nativeEx.ChannelCount);
                        updated = TrackAnalysisService.CreateUpdatedMetadata(basicExisting, filePath, native, nativeOnly: true);
                        updated.AnalysisState = AnalysisState.Error;
                        updated.Notes = Append(updated.Notes, ex.Message);
                    }
                    else
                    {
                        updated = basicExisting with { AnalysisState = AnalysisState.Error, Notes = Append(basicExisting.Notes, ex.Message) };
                    }
                    // This marks the path as a reliable failure in the pool as well as storing the
                    // error row.
                    if (normalizationMode && ex is NormalizationQueueException)
                        _normalizationPool.MarkReliableFailure(filePath);
                    await repositoryWriteGate.WaitAsync();
                    try
                    {
                        await _repository.UpsertAsync(updated);
                    }
                    finally
                    {
                        repositoryWriteGate.Release();
                    }
                }
                finally
                {
                    // Progress advances in finally, so skipped, failed and cancelled files still
                    // move the bar to its end.
                    int finished = Interlocked.Increment(ref completed);
                    await Dispatcher.InvokeAsync(() => AnalysisProgress.Value = finished);
                }
            });

            _library = await _repository.GetTracksAsync(); QueueSimilarityFeatureWrites(_library); AnalysisProgress.Value = 0;
            // "Analysed" is reported as pending minus errors. Silently skipped access errors are
            // therefore counted as analysed.
            await Dispatcher.InvokeAsync(() => StatusText.Text = inventoryMode ? $"Inventarisierung fertig: {files.Count} Dateien geprüft · {inventoryCompleted} vorhandene Titel lokal bei Tags/Cover nachgepflegt · {pendingFiles.Length - errors} neu oder ergänzend analysiert · {completeSkippedCount} bereits vollständig gespeichert und übersprungen · {failedUnchangedCount} bekannte unveränderte Fehler nicht erneut versucht · {normalizationOk} im Zielbereich · {normalizationNeeded} erhalten bei Stem/Wiedergabe die nötige Lautheitskorrektur · " + $"Online-Cover und optionale ID3-Ergänzungen laufen getrennt im Hintergrund · {errors} Fehler{fallbackNote}." : normalizationMode ? $"Normalisierung fertig: {pendingFiles.Length - errors} Titel vorbereitet · {normalizationOk} im Zielbereich · {normalizationNeeded} werden bei Stem/Wiedergabe automatisch ausgeglichen · {completeSkippedCount} bereits fertig · {errors} Fehler{fallbackNote}." : $"Bibliothek fertig: {files.Count} Dateien im Vorscan erfasst · {pendingFiles.Length - errors} neu analysiert und gespeichert · {normalizationOk} im Zielbereich · {normalizationNeeded} benötigen erst beim Stem/Wiedergeben eine Lautheitskorrektur · {completeSkippedCount} bereits vollständig gespeichert und übersprungen · {failedUnchangedCount} bekannte Fehler nicht erneut versucht · {errors} neue Fehler{fallbackNote} · " + "Cover/ID3 laufen im Hintergrund.");
            // Revalidation is started without awaiting it or passing a token, so it outlives this
            // scan and its cancellation.
            if (!normalizationMode && files.Count > 0)
                _ = _nativeAnalysis.RevalidateNoPhraseVersionsAsync(CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            // Cancellation can surface from any awaited step, including the pre-scan loops.
            EndAnalysisControls();
            StatusText.Text = "Bibliotheksscan abgebrochen.";
        }
        catch (Exception ex)
        {
            EndAnalysisControls();
            StatusText.Text = "Bibliotheksscan abgebrochen: " + ex.Message;
        }
        finally
        {
            // The controls are always reset and hidden, whether the scan finished, returned early,
            // failed or was cancelled.
            await Dispatcher.InvokeAsync(() =>
            {
                _analysisPaused = false;
                AnalysisPauseButton.Content = "⏸ Scan pausieren";
                AnalysisPauseButton.Visibility = System.Windows.Visibility.Collapsed;
                AnalysisPauseButton.IsEnabled = true;
                AnalysisCancelButton.Visibility = System.Windows.Visibility.Collapsed;
                AnalysisCancelButton.IsEnabled = true;
                AnalysisProgress.IsIndeterminate = false;
                AnalysisProgress.Visibility = System.Windows.Visibility.Collapsed;
            });
        }
    }
}
