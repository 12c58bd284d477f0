/*
 * Scans a chosen music folder into the library and handles library drag-and-drop, deck loading and
 * playlist queuing. A scan enumerates audio files, drops user-excluded folders, and then runs up
 * to three parallel phases: a light tag refresh for changed files, a genre/bio catch-up (inventory
 * mode only), and a full audio analysis of pending files. All three phases write through the
 * repository behind one shared semaphore and queue live grid updates. A background cover/metadata
 * backfill starts after a scan finishes and is cancelled before the next scan begins. Both scan
 * and backfill yield to active playback by polling, and they share `_analysisCts`,
 * `_analysisPaused` and `_coverBackfillCts`.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZalreDor.Analysis;
using ZalreDor.Audio.Engine;
using ZalreDor.Core.Models;
using ZalreDor.Library;
using ZalreDor.Recording;
using ZalreDor.Stems;

namespace ZalreDor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns when no scan is running or cancellation is already requested, so repeated clicks do
    /// nothing. Otherwise it clears the pause flag and restores the pause button label before
    /// cancelling, so the UI does not stay in the paused state while the scan unwinds.
    /// </summary>
    private void AnalysisCancel_Click(object sender, RoutedEventArgs e)
    {
        if (_analysisCts is null || _analysisCts.IsCancellationRequested)
        {
            return;
        }

        _analysisPaused = false;
        AnalysisPauseButton.Content = "⏸ Scan pausieren";
        AnalysisCancelButton.IsEnabled = false;
        StatusText.Text = "Bibliotheksscan wird abgebrochen · laufende FFmpeg-Analysen werden beendet …";
        _analysisCts.Cancel();
    }

    /// <summary>
    /// Polls the pause flag every 100 ms. Because the delay takes the token, a paused scan can
    /// still be cancelled: `Task.Delay` throws `OperationCanceledException` and the loop ends.
    /// After `ConfigureAwait(false)` the caller may resume off the UI thread.
    /// </summary>
    private async Task WaitWhileAnalysisPausedAsync(CancellationToken cancellationToken)
    {
        while (_analysisPaused)
        {
            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// True when anything audible is running: either deck, the preview, the drum bridge or a remix
    /// clip.
    /// </summary>
    private bool IsPlaybackActiveForInventory()
        => _audio.IsPlaying(DeckId.A)
            || _audio.IsPlaying(DeckId.B)
            || _audio.IsPreviewPlaying
            || _audio.IsDrumBridgePlaying
            || _audio.IsRemixClipPlaying;

    /// <summary>
    /// A narrower check than the playback test, except that it also includes a running AI
    /// transition, which the playback test does not cover.
    /// </summary>
    private bool IsTransitionResourceCritical() => _aiTransitionRunning || _audio.IsDrumBridgePlaying || _audio.IsRemixClipPlaying;

    /// <summary>
    /// Returns only once neither playback nor a critical transition is active. Each round first
    /// honours cancellation and the pause flag, then rechecks every 120 ms. The analysis phase
    /// calls it before each loudness and AI-feature step.
    /// </summary>
    private async Task WaitForInventorySafeWindowAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await WaitWhileAnalysisPausedAsync(cancellationToken).ConfigureAwait(false);
            if (!IsPlaybackActiveForInventory() && !IsTransitionResourceCritical()) return;
            await Task.Delay(120, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Watchdog that polls every 75 ms until `fileCancellation` is cancelled. When playback or a
    /// critical transition begins, it cancels `playbackStartedSignal` before `fileCancellation`. A
    /// caller that sees the file cancelled can therefore check the signal to tell a
    /// playback-triggered stop from other cancellations. Scan cancellation and the delay's own
    /// cancellation both end it quietly through the empty catch.
    /// </summary>
    private async Task CancelInventoryFileWhenPlaybackStartsAsync(
        CancellationTokenSource fileCancellation,
        CancellationTokenSource playbackStartedSignal,
        CancellationToken scanCancellation)
    {
        try
        {
            while (!fileCancellation.IsCancellationRequested)
            {
                scanCancellation.ThrowIfCancellationRequested();
                if (IsPlaybackActiveForInventory() || IsTransitionResourceCritical())
                {
                    playbackStartedSignal.Cancel();
                    fileCancellation.Cancel();
                    return;
                }

                await Task.Delay(75, scanCancellation).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Detaches both fields before cancelling, so a new backfill can be stored at once. This method
    /// does not dispose the source; the running task's `finally` disposes it. Exceptions from
    /// `Cancel`, such as on an already disposed source, are swallowed.
    /// </summary>
    private void CancelCoverBackfill()
    {
        var owner = _coverBackfillCts;
        _coverBackfillCts = null;
        _coverBackfillTask = null;
        if (owner is null) return;
        try { owner.Cancel(); } catch { }
    }

    /// <summary>
    /// A track qualifies when it has no cover path, its cover file is gone, or, while original MP3
    /// tags are written, it is any MP3. Tracks with an album sort first (key 0 before 1), then by
    /// artist, album and title, ignoring case. For example, an album track by "b" comes before an
    /// album-less track by "a".
    /// </summary>
    private void QueueMissingCoverBackfill()
    {
        if (_analyzer is null || _repository is null) return;
        var candidates = _tracks
            .Where(track =>
                string.IsNullOrWhiteSpace(track.CoverPath)
                || !File.Exists(track.CoverPath)
                || (_writeOriginalMp3Tags && Path.GetExtension(track.FilePath).Equals(".mp3", StringComparison.OrdinalIgnoreCase)))
            .OrderBy(track => string.IsNullOrWhiteSpace(track.Album) ? 1 : 0)
            .ThenBy(track => track.Artist, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(track => track.Album, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(track => track.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // With no candidates, any backfill already running is left untouched.
        if (candidates.Length == 0) return;

        // Stops the previous backfill before replacing it. The new source is linked to the window
        // lifetime token, so closing the window also stops this run.
        CancelCoverBackfill();
        var owner = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        _coverBackfillCts = owner;
        // The task is not awaited; the field only records which run is current.
        _coverBackfillTask = RunMissingCoverBackfillAsync(candidates, owner);
    }

    /// <summary>
    /// Handles candidates one at a time. For each, it waits out playback, asks the analyzer to
    /// complete inventory metadata, and writes back only when something relevant changed.
    /// </summary>
    private async Task RunMissingCoverBackfillAsync(
        IReadOnlyList<TrackMetadata> candidates,
        CancellationTokenSource owner)
    {
        if (_analyzer is null || _repository is null) return;
        var processed = 0;
        var found = 0;
        var token = owner.Token;
        try
        {
            foreach (var track in candidates)
            {
                token.ThrowIfCancellationRequested();
                // Waits in 400 ms steps for as long as playback or a critical transition is
                // active; the token ends the wait on cancellation.
                while (IsPlaybackActiveForInventory() || IsTransitionResourceCritical())
                {
                    await Task.Delay(400, token).ConfigureAwait(false);
                }

                // Tracks playing on a deck are skipped but still counted, so the progress total is
                // reached.
                if (IsTrackCurrentlyPlaying(track.Id))
                {
                    processed++;
                    continue;
                }

                var updated = await _analyzer.CompleteInventoryMetadataAsync(track, token).ConfigureAwait(false);
                // A write is needed only when the cover path changed (ignoring case), or the
                // fingerprint or the error text changed (exact comparison).
                if (!string.Equals(updated.CoverPath, track.CoverPath, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(updated.Fingerprint, track.Fingerprint, StringComparison.Ordinal)
                    || !string.Equals(updated.Error, track.Error, StringComparison.Ordinal))
                {
                    lock (_libraryLiveUpdateSync)
                    {
                        // A track removed from the library during the run is dropped. `continue`
                        // also skips the progress increment below, so such a track does not
                        // advance the processed count.
                        if (_removedLibraryTrackIds.Contains(track.Id)) continue;
                    }

                    // The upsert happens before the counter and the live update, so the grid only
                    // shows rows that were stored.
                    await _repository.UpsertAsync(updated).ConfigureAwait(false);
                    Interlocked.Increment(ref found);
                    QueueLibraryLiveUpdate(updated);
                }

                // Reports progress every 50 tracks and on the last one; 120 candidates report at
                // 50, 100 and 120.
                var done = Interlocked.Increment(ref processed);
                if (done == candidates.Count || done % 50 == 0)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // The status text is only written while neither deck is actively playing.
                        if (!IsDeckActivelyPlaying(DeckId.A) && !IsDeckActivelyPlaying(DeckId.B))
                        {
                            StatusText.Text = $"Metadaten-/Coverpflege im Hintergrund: {done} von {candidates.Count} geprüft · {found} aktualisiert · Audioanalyse läuft davon unabhängig.";
                        }
                    }, System.Windows.Threading.DispatcherPriority.Background);
                }
            }

            // Reapplies the folder filter once, after all candidates, so the grid reflects every
            // update.
            await Dispatcher.InvokeAsync(() =>
            {
                ApplyLibraryFolderFilter();
                if (!IsDeckActivelyPlaying(DeckId.A) && !IsDeckActivelyPlaying(DeckId.B))
                {
                    StatusText.Text = $"Metadaten-/Coverpflege abgeschlossen: {processed} Titel geprüft · {found} aktualisiert.";
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any failure other than cancellation ends the whole run with a status message; the
            // remaining candidates are not processed.
            await Dispatcher.InvokeAsync(() =>
            {
                StatusText.Text = "Metadaten-/Coverpflege wurde sicher pausiert: " + ex.Message;
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        finally
        {
            // The fields are cleared only if this run still owns `_coverBackfillCts`. A newer
            // backfill that replaced it keeps its entries, while this run's source is always
            // disposed.
            if (ReferenceEquals(Interlocked.CompareExchange(ref _coverBackfillCts, null, owner), owner))
            {
                _coverBackfillTask = null;
            }
            owner.Dispose();
        }
    }

    private async void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        // Single-folder picker; the scan starts only on a confirmed choice, with both modes off.
        var dialog = new OpenFolderDialog
        {
            Title = "Musikordner auswählen",
            Multiselect = false
        };

        if (dialog.ShowDialog(this) == true)
        {
            await AnalyzeFolderAsync(dialog.FolderName);
        }
    }

    /// <summary>
    /// The two mode flags change the status texts, and inventory mode also enables the genre/bio
    /// phase. Progress UI and `_analysisCts` belong to whichever call started last.
    /// </summary>
    private async Task AnalyzeFolderAsync(
        string folder,
        bool inventoryMode = false,
        bool normalizationMode = false)
    {
        // Returns quietly when the repository or analyzer is not ready or the folder does not
        // exist. The backfill is stopped so it does not compete with the scan.
        if (_repository is null || _analyzer is null || !Directory.Exists(folder)) return;
        CancelCoverBackfill();

        // A previous scan is cancelled but not disposed here; its own `finally` disposes its
        // source once it sees it is no longer current.
        _analysisCts?.Cancel();
        var scanCts = new CancellationTokenSource();
        _analysisCts = scanCts;
        var token = scanCts.Token;
        _analysisPaused = false;

        AnalysisProgress.Visibility = Visibility.Visible;
        AnalysisProgress.IsIndeterminate = true;
        AnalysisProgress.Value = 0;
        AnalysisPauseButton.Content = "⏸ Scan pausieren";
        AnalysisPauseButton.Visibility = Visibility.Visible;
        AnalysisPauseButton.IsEnabled = true;
        AnalysisCancelButton.Visibility = Visibility.Visible;
        AnalysisCancelButton.IsEnabled = true;
        StatusText.Text = inventoryMode
            ? "Inventarisierung: Suche alle Audiodateien in " + folder + " und den Unterordnern …"
            : normalizationMode
                ? "Normalisierung: Prüfe fehlende Lautheitswerte in " + folder + " und allen Unterordnern …"
                : "Vorscan: Suche Audiodateien in " + folder + " und allen Unterordnern …";

        try
        {
            // Scanning a folder explicitly lifts an exclusion on that folder itself; exclusions on
            // its subfolders still apply below.
            await _repository.RemoveFolderExclusionAsync(folder, token);
            // Enumeration runs on the thread pool and recurses while ignoring inaccessible
            // entries. `AttributesToSkip = 0` also includes hidden and system files, which the
            // default options would skip. The token passed to `Task.Run` only prevents the start,
            // hence the explicit check afterwards.
            var files = await Task.Run(() => Directory
                .EnumerateFiles(folder, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                .Where(AudioFileTypes.IsSupported)
                .OrderBy(path => path)
                .ToArray(), token);
            token.ThrowIfCancellationRequested();

            // User-managed exclusions are filtered on every scan. This is
            // important after a bulk subfolder scan that may have re-added an
            // excluded child folder.
            var excludedFolders = await _repository.GetExcludedFoldersAsync(token);
            // Filtering happens only when exclusions exist.
            if (excludedFolders.Count > 0)
            {
                files = files.Where(path => !FolderExclusions.IsExcluded(path, excludedFolders)).ToArray();
            }

            // With nothing to scan, the `finally` block still hides the progress controls.
            if (files.Length == 0)
            {
                await Dispatcher.InvokeAsync(() => StatusText.Text = "Im Ordner wurden keine unterstützten Audiodateien gefunden.");
                return;
            }

            var knownStates = await _repository.GetFileStatesAsync(token);

            // Keys ignore case, matching Windows paths. `ToDictionary` throws on two rows whose
            // paths differ only in case; the general catch then reports the scan as failed.
            var existingTracks = (await _repository.GetAllAsync())
                .ToDictionary(track => track.FilePath, StringComparer.OrdinalIgnoreCase);

            // Files that already have their persistent cover still need a
            // lightweight metadata probe when their tags changed.
            var metadataRefreshFiles = files
                .Where(path =>
                {
                    // Only files that already have a library row take part in this light phase;
                    // new files go through the analysis phase.
                    if (!existingTracks.TryGetValue(path, out var existing)) return false;
                    var drive = new DriveInfo(Path.GetPathRoot(path) ?? path);
                    // A file whose recalculation token cannot be obtained is left out of this
                    // phase.
                    if (!_analyzer.TryGetRecalculationToken(path, drive.RootDirectory.FullName, out var recalculationName))
                    {
                        return false;
                    }
                    var metadata = NormalizeMetadataForStorage(existing, recalculationName);
                    // A refresh is needed when the tags changed, or when MP3 tags are written and
                    // the stored metadata no longer matches the recalculation data.
                    return _analyzer.NeedsMetadataRefresh(existing.FilePath, metadata, false)
                           || (_writeOriginalMp3Tags
                               && Path.GetExtension(existing.FilePath).Equals(".mp3", StringComparison.OrdinalIgnoreCase)
                               && !_analyzer.MetadataMatchesRecalculation(path, metadata, recalculationName));
                })
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            bool IsPending(string path)
            {
                // A file is pending when there is no library row, or the row has neither cover
                // bytes nor a cover path. When the lookup fails, existing is null, so the
                // null-conditional CoverPath check is what returns true. The file is read for
                // embedded cover bytes only when the row has no cover path.
                var hasRow = existingTracks.TryGetValue(path, out var existing);
                if (string.IsNullOrWhiteSpace(existing?.CoverPath) && (!hasRow || EmbeddedCoverReader.TryRead(existing!.FilePath) is null))
                {
                    return true;
                }
                // A row that has a cover still needs a recalculation token; without one the file
                // is analysed again.
                var drive = new DriveInfo(Path.GetPathRoot(path) ?? path);
                if (!_analyzer.TryGetRecalculationToken(path, drive.RootDirectory.FullName, out var recalculationName))
                {
                    return true;
                }

                var metadata = NormalizeMetadataForStorage(existing, recalculationName);
                var metadataChangedWithoutAudioHash = _analyzer.NeedsMetadataRefresh(path, metadata, false);
                // A required user recalculation outranks everything else and makes the file
                // pending.
                if (_analyzer.NeedsUserRecalculation(path, metadata, drive.RootDirectory.FullName, false, knownStates))
                {
                    return true;
                }

                if (metadataChangedWithoutAudioHash)
                {
                    // Fast mode can apply tag/cover changes without paying the
                    // long rawhash cost.
                    return false;
                }

                // The last argument is true when there is no known file state or that state lacks
                // a complete analysis.
                return _analyzer.IsAnalysisStale(
                    metadata,
                    _analyzer.AnalysisRecipe,
                    _analyzer.AnalysisRecipeVersion,
                    !(knownStates.TryGetValue(AudioFileTypes.NormalizePath(path), out var known) && known.HasCompleteAnalysis));
            }

            // `false` sorts before `true`, so files that are not fast-skip candidates are analysed
            // first, then by path ignoring case.
            var pendingFiles = files.Where(path => IsPending(path))
                .OrderBy(IsPlaybackFastSkipCandidate)
                .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Only inventory mode revisits rows that lack a genre. Other modes use an empty
            // array, so that phase is skipped and subtracts nothing from the skip count.
            var inventoryMaintenanceFiles = inventoryMode
                ? files
                    .Where(path => !HasGenre(path))
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToArray()
                : Array.Empty<string>();
            // Also false when the file has no row at all, so new files count as missing a genre.
            bool HasGenre(string path) => existingTracks.TryGetValue(path, out var existing)
                    && !string.IsNullOrWhiteSpace(existing.Genre);
            // Counts files that are not pending, already carry an error, and whose size and
            // last-write ticks still match the stored state. These are previous failures that are
            // not retried.
            var failedUnchangedCount = files.Count(path =>
                !pendingFiles.Contains(path)
                && existingTracks.TryGetValue(path, out var existing)
                && !string.IsNullOrWhiteSpace(existing.Error)
                && knownStates.TryGetValue(AudioFileTypes.NormalizePath(path), out var state)
                && state.FileSize == new FileInfo(path).Length
                && state.LastWriteUtcTicks == File.GetLastWriteTimeUtc(path).Ticks);
            // For example, 100 files with 10 pending, 5 maintenance and 3 unchanged failures gives
            // 82. Because a pending file can also lack a genre, the sets can overlap, and
            // `Math.Max` keeps the result from going below zero.
            var completeSkippedCount = Math.Max(0, files.Length - pendingFiles.Length - inventoryMaintenanceFiles.Length - failedUnchangedCount);
            // The bar spins only when there is no metadata refresh whose progress could be
            // counted.
            AnalysisProgress.IsIndeterminate = metadataRefreshFiles.Length == 0;
            // The catalog update is already counted after each lightweight
            // metadata read. Keep the expensive waveform/AI progress at zero
            // until that phase finishes.
            AnalysisProgress.Value = 0;
            var prescanCompleted = 0;
            // AI/music decks consume the physical output; keeping analysis to
            // one serial worker prevents metadata/DB work and FFmpeg probes
            // from turning into stutter during long transition bridges.
            var prescanWorkers = IsPlaybackActiveForInventory()
                ? 1
                : Math.Max(1, Math.Min(8, Environment.ProcessorCount));
            // Shared by all three phases so that only one upsert or flush reaches the repository
            // at a time; disposed when the method ends.
            using var repositoryWriteGate = new SemaphoreSlim(1, 1);

            if (metadataRefreshFiles.Length > 0)
            {
                await Dispatcher.InvokeAsync(() =>
                    StatusText.Text = $"Vorscan: 0 von {metadataRefreshFiles.Length} geänderten Metadaten gelesen · 0 wurden geändert. Die Audioanalyse folgt danach.");
                await Parallel.ForEachAsync(metadataRefreshFiles, new ParallelOptions
                {
                    MaxDegreeOfParallelism = prescanWorkers,
                    CancellationToken = token
                }, async (filePath, cancellationToken) =>
                {
                    try
                    {
                        // The indexer cannot miss here, because this phase only contains files
                        // that have rows.
                        var existing = existingTracks[filePath];
                        var drive = new DriveInfo(Path.GetPathRoot(filePath) ?? filePath);
                        if (!_analyzer.TryGetRecalculationToken(
                                filePath,
                                drive.RootDirectory.FullName,
                                out var recalculationName))
                        {
                            return;
                        }

                        var metadata = NormalizeMetadataForStorage(existing, recalculationName);
                        var updated = await _analyzer.CompleteInventoryMetadataAsync(metadata, cancellationToken);
                        // The same reference coming back means nothing was written, so there is no
                        // upsert and no live update.
                        if (ReferenceEquals(updated, metadata)) return;

                        await repositoryWriteGate.WaitAsync(cancellationToken);
                        try
                        {
                            await _repository.UpsertAsync(updated);
                        }
                        finally
                        {
                            repositoryWriteGate.Release();
                        }
                        QueueLibraryLiveUpdate(updated);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so `Parallel.ForEachAsync` stops; all other
                        // errors are absorbed below.
                        throw;
                    }
                    catch
                    {
                        // An unreadable metadata block should not stop scanning.
                        // AnalyzeFileAsync will report a concrete file error.
                    }
                    finally
                    {
                        // Runs in `finally`, so skipped, unchanged and failed files are
                        // acknowledged just like updated ones.
                        AcknowledgePrescanFile(ref prescanCompleted, metadataRefreshFiles.Length);
                    }
                });
            }

            token.ThrowIfCancellationRequested();
            if (metadataRefreshFiles.Length > 0)
            {
                // Reloads only when the refresh phase ran, so later phases and the grid see its
                // changes; AI playlists are rebuilt only with AI play on.
                await LoadLibraryAsync();
                if (_aiPlayEnabled)
                {
                    await RebuildAiPlaylistsForLibraryGrowthAsync();
                }
            }

            var inventoryCompleted = 0;
            if (inventoryMaintenanceFiles.Length > 0)
            {
                AnalysisProgress.IsIndeterminate = false;
                AnalysisProgress.Value = 0;
                await Dispatcher.InvokeAsync(() =>
                    StatusText.Text = $"Erweiterte Metadaten und Bio werden nachgeholt: 0 von {inventoryMaintenanceFiles.Length} Titeln geprüft.");

                // Same rule as the prescan, but with a cap of 4 workers.
                var inventoryWorkers = IsPlaybackActiveForInventory()
                    ? 1
                    : Math.Max(1, Math.Min(4, Environment.ProcessorCount));
                await Parallel.ForEachAsync(inventoryMaintenanceFiles, new ParallelOptions
                {
                    MaxDegreeOfParallelism = inventoryWorkers,
                    CancellationToken = token
                }, async (filePath, cancellationToken) =>
                {
                    try
                    {
                        // Files without a library row reach this phase too, since `HasGenre` is
                        // false for them. The indexer then throws `KeyNotFoundException`, the
                        // empty catch absorbs it, and those files are only counted.
                        var existing = existingTracks[filePath];
                        var drive = new DriveInfo(Path.GetPathRoot(filePath) ?? filePath);
                        if (!_analyzer.TryGetRecalculationToken(filePath, drive.RootDirectory.FullName, out var recalculationName))
                        {
                            return;
                        }
                        var metadata = NormalizeMetadataForStorage(existing, recalculationName);
                        var updated = await _analyzer.CompleteInventoryMetadataAsync(metadata, cancellationToken);
                        if (ReferenceEquals(updated, metadata)) return;

                        await repositoryWriteGate.WaitAsync(cancellationToken);
                        try
                        {
                            await _repository.UpsertAsync(updated);
                        }
                        finally
                        {
                            repositoryWriteGate.Release();
                        }
                        QueueLibraryLiveUpdate(updated);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { }
                    finally
                    {
                        // Reports every 25 files and on the last; the increment runs for every
                        // file, whatever happened to it.
                        var done = Interlocked.Increment(ref inventoryCompleted);
                        if (done == inventoryMaintenanceFiles.Length || done % 25 == 0)
                        {
                            await Dispatcher.InvokeAsync(() =>
                                StatusText.Text = $"Erweiterte Metadaten und Bio werden nachgeholt: {done} von {inventoryMaintenanceFiles.Length} Titeln geprüft.");
                        }
                    }
                });
            }

            token.ThrowIfCancellationRequested();
            // Stores the folder before reloading, so the reload can use it.
            _selectedLibraryFolder = folder;
            await LoadLibraryAsync();
            // With nothing left to analyse, the scan ends here with a completion summary, then
            // starts the cover backfill.
            if (pendingFiles.Length == 0)
            {
                await Dispatcher.InvokeAsync(() => StatusText.Text = DescribeCompleteFolderScan(files.Length, _tracks.Count));
                QueueMissingCoverBackfill();
                return;
            }

            // Reread because the earlier phases may have updated rows, and the analysis below
            // passes each existing row's id.
            existingTracks = (await _repository.GetAllAsync())
                .ToDictionary(track => track.FilePath, StringComparer.OrdinalIgnoreCase);
            // Half the processors, clamped to 2..8: 4 cores give 2, 12 give 6, and 32 give 8.
            // Unlike the earlier phases this ignores playback; the individual steps wait through
            // `WaitForInventorySafeWindowAsync` instead.
            var workerCount = Math.Clamp(Environment.ProcessorCount / 2, 2, 8);
            var analysisBackend = _analyzer.AnalysisBackendName;
            // Reset so the timing totals shown below cover this run only.
            _analyzer.ResetRunDiagnostics();
            var completed = 0;
            var errors = 0;
            var normalizationNeeded = 0;
            var normalizationOk = 0;
            AnalysisProgress.IsIndeterminate = false;
            AnalysisProgress.Maximum = pendingFiles.Length;
            AnalysisProgress.Value = 0;
            await Dispatcher.InvokeAsync(() =>
                StatusText.Text = $"Audioanalyse startet: {pendingFiles.Length} Titel · {workerCount} parallele Arbeiter · {analysisBackend} · nur Dateien ohne erfolgreiche Analyse.");

            await Parallel.ForEachAsync(pendingFiles, new ParallelOptions
            {
                MaxDegreeOfParallelism = workerCount,
                CancellationToken = token
            }, async (filePath, cancellationToken) =>
            {
                await WaitWhileAnalysisPausedAsync(cancellationToken);
                TrackMetadata? metadata = null;
                try
                {
                    existingTracks.TryGetValue(filePath, out var existing);
                    // Passing the existing id keeps a reanalysed file on its existing library row;
                    // new files pass null.
                    metadata = await AnalyzeFilePlaybackSafeAsync(filePath, existing?.Id, cancellationToken);

                    // Runs only when original MP3 tags are written and the analysis produced a
                    // fingerprint.
                    if (_writeOriginalMp3Tags && !string.IsNullOrEmpty(metadata.Fingerprint))
                    {
                        await WaitForInventorySafeWindowAsync(cancellationToken).ConfigureAwait(false);
                        var enriched = await _analyzer.BuildLoudnessMetadataAsync(metadata, cancellationToken);
                        // Compares the formatted texts, so true-peak changes below the display
                        // precision count as unchanged. If the peak text stays the same, a present
                        // LUFS value with an empty enriched true-peak counts as needing
                        // normalization.
                        if (!string.Equals(FormatDbfs(enriched.TruePeakDbtp), FormatDbfs(metadata.TruePeakDbtp), StringComparison.Ordinal))
                        {
                            Interlocked.Increment(ref normalizationOk);
                        }
                        else if ((FormatLufs(metadata.IntegratedLufs) is not "") && FormatDbfs(enriched.TruePeakDbtp) == "")
                        {
                            Interlocked.Increment(ref normalizationNeeded);
                        }
                        metadata = enriched;
                    }
                    else if (FormatLufs(metadata.IntegratedLufs) == "")
                    {
                        Interlocked.Increment(ref normalizationNeeded);
                    }

                    // AI features are only built for AI play and only for metadata without an
                    // `AnalyzedAt` time.
                    if (_aiPlayEnabled && metadata.AnalyzedAt is null)
                    {
                        await WaitForInventorySafeWindowAsync(cancellationToken).ConfigureAwait(false);
                        var enriched = await _analyzer.BuildAiFeaturesMetadataAsync(metadata, cancellationToken);
                        if (!ReferenceEquals(enriched, metadata)) metadata = enriched;
                    }

                    await repositoryWriteGate.WaitAsync(cancellationToken);
                    try
                    {
                        await _repository.UpsertAsync(metadata);
                    }
                    finally
                    {
                        repositoryWriteGate.Release();
                    }
                    QueueLibraryLiveUpdate(metadata);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // The failure is stored as fallback metadata carrying the exception text, so
                    // the file has a row with an error. If building that fallback throws, the
                    // exception leaves the worker and ends the whole parallel loop.
                    Interlocked.Increment(ref errors);
                    metadata = await _analyzer.CreateFileFallbackMetadataAsync(filePath, null, cancellationToken);
                    metadata = metadata with { Error = ex.Message };
                    await repositoryWriteGate.WaitAsync(cancellationToken);
                    try
                    {
                        await _repository.UpsertAsync(metadata);
                    }
                    finally
                    {
                        repositoryWriteGate.Release();
                    }
                    QueueLibraryLiveUpdate(metadata);
                }
                finally
                {
                    // Runs for every file, whether it succeeded or failed.
                    ClearActiveAnalysisFile(filePath);
                    var done = Interlocked.Increment(ref completed);

                    // `metadata` stays null only when nothing was assigned, for example when the
                    // fallback itself failed.
                    if (metadata is not null)
                    {
                        UpdateAnalysisPlaceholder(metadata, done);
                    }

                    // At most six active files are listed: one file gets a single line, several
                    // get a bullet list, and none gives an empty string.
                    var activeFiles = GetActiveAnalysisFileLines(6);
                    var nowLine = activeFiles.Count == 1
                        ? "\n🔊 Analyse: " + activeFiles[0] + "\n"
                        : activeFiles.Count > 1
                            ? "\n🔊 Aktive Analysen:\n" + string.Join("\n", activeFiles.Select(line => "  • " + line)) + "\n"
                            : "";

                    // Flushes every 10 files and after the last; under the gate, so a flush never
                    // overlaps an upsert.
                    if (done == pendingFiles.Length || done % 10 == 0)
                    {
                        await repositoryWriteGate.WaitAsync(cancellationToken);
                        try
                        {
                            await _repository.FlushAsync();
                        }
                        finally
                        {
                            repositoryWriteGate.Release();
                        }
                    }

                    await Dispatcher.InvokeAsync(() =>
                    {
                        // On the last file, when no file was counted as needing normalization, the
                        // count is derived instead. For example, 40 pending with 2 errors and 30
                        // normalized gives 8.
                        if (done == pendingFiles.Length && normalizationNeeded == 0)
                        {
                            normalizationNeeded = Math.Max(0, pendingFiles.Length - errors - normalizationOk);
                        }
                        var diagnostics = _analyzer.GetRunDiagnostics();
                        // Total analysis time divided by finished files; 10 minutes over 20 files
                        // gives 30 seconds per track.
                        var averagePerFile = done > 0 ? TimeSpan.FromTicks(diagnostics.AnalysisTime.Ticks / done) : TimeSpan.Zero;
                        var normalizationPhase = _writeOriginalMp3Tags
                            ? $" · Normalisierung: {normalizationOk} neu geprüft/geschrieben · {normalizationNeeded} ohne Lufs"
                            : $" · Normalisierung: {normalizationNeeded} Titel brauchen ohne Schreiben Analyse";
                        // Reads the live `completed` field rather than `done`, so the count shown
                        // can already be ahead of this worker.
                        StatusText.Text = $"Prüfe, analysiere und importiere {completed} von {pendingFiles.Length} Titeln · {errors} Fehler{normalizationPhase} · E1 Decode {diagnostics.ProbeTime:mm\\:ss\\.f}/E2 Loudness {diagnostics.LoudnessTime:mm\\:ss\\.f}/E3 BPM {diagnostics.BpmTime:mm\\:ss\\.f}/pHash {diagnostics.PhashTime:mm\\:ss\\.f} · Mittel {averagePerFile.TotalSeconds:F1} Sek/Titel.{nowLine}";
                    });
                }
            });

            token.ThrowIfCancellationRequested();
            await LoadLibraryAsync();
            if (_aiPlayEnabled)
            {
                await RebuildAiPlaylistsForLibraryGrowthAsync();
            }
            // The note is added only when at least one file used the fallback decoder.
            var fallbackNote = _analyzer.FfmpegFallbackCount == 0
                ? string.Empty
                : $" · {_analyzer.FfmpegFallbackCount} Titel nutzten den NAudio-Fallback";
            await Dispatcher.InvokeAsync(() =>
            {
                // The error variant subtracts failed files from the analysed count.
                if (errors == 0)
                {
                    StatusText.Text = $"Vorhandene Dateien geprüft: {pendingFiles.Length} neue oder geänderte Titel analysiert · {completeSkippedCount} unverändert übersprungen · {inventoryMaintenanceFiles.Length} Inventareinträge abgeglichen · {failedUnchangedCount} nicht erneut getestet · {_tracks.Count} Titel in der Bibliothek{fallbackNote}.";
                }
                else
                {
                    StatusText.Text = $"Vorhandene Dateien geprüft: {pendingFiles.Length - errors} Titel analysiert, {errors} nicht lesbare Dateien ohne App-Absturz übersprungen · {completeSkippedCount} unverändert übersprungen · {inventoryMaintenanceFiles.Length} Inventareinträge abgeglichen · {failedUnchangedCount} nicht erneut getestet · {_tracks.Count} Titel in der Bibliothek{fallbackNote}.";
                }
            });
            QueueMissingCoverBackfill();
        }
        catch (OperationCanceledException)
        {
            // Stored rows stay; the reload shows what was already saved before the cancellation.
            await LoadLibraryAsync();
            StatusText.Text = "Bibliotheksscan abgebrochen · bereits erfasste und fertig analysierte Titel bleiben gespeichert.";
        }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() => StatusText.Text = "Bibliotheksscan fehlgeschlagen: " + ex.Message);
        }
        finally
        {
            // Only the scan that still owns `_analysisCts` clears it and hides the progress UI. A
            // scan superseded by a newer call disposes its own source but leaves the newer scan's
            // controls alone.
            var isCurrent = ReferenceEquals(_analysisCts, scanCts);
            if (isCurrent)
            {
                _analysisCts = null;
            }
            scanCts.Dispose();

            if (isCurrent)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    AnalysisProgress.Visibility = Visibility.Collapsed;
                    AnalysisPauseButton.Visibility = Visibility.Collapsed;
                    AnalysisCancelButton.Visibility = Visibility.Collapsed;
                    AnalysisPauseButton.IsEnabled = false;
                    AnalysisCancelButton.IsEnabled = false;
                    ClearActiveAnalysisFiles();
                    // Queue entries still marked as running are relabelled, since nothing will
                    // finish them.
                    foreach (var item in AnalysisQueue)
                    {
                        if (string.Equals(item.State, AnalysisRunningState, StringComparison.Ordinal))
                        {
                            item.State = "Abgebrochen";
                        }
                    }
                });
                // Stem work is queued only after the current scan ends, and only when the stem
                // runtime is ready and enabled. The AI stem source is created only if none exists.
                if (_stemRuntimeReady && _stemSeparationEnabled)
                {
                    QueueIdleLoadedDeckStems();
                    if (_aiPlayEnabled)
                    {
                        _aiStemCts ??= CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
                        QueueAiStemWarmup();
                    }
                }
            }
        }
    }

    private async void ReloadLibrary_Click(object sender, RoutedEventArgs e)
    {
        await LoadLibraryAsync();
    }

    private async Task RefreshAiPlaylistsAfterWishChangeAsync()
    {
        // Wishes are refreshed even with AI play off; the playlists are rebuilt only when it is
        // on.
        await RefreshActiveWishesAsync(immediateRequest: true);
        if (!_aiPlayEnabled) return;

        // AI-generated entries are removed from both decks before refilling, so refreshed wishes
        // can replace them.
        RemoveAiGeneratedItems(DeckAPlaylist);
        RemoveAiGeneratedItems(DeckBPlaylist);
        await FillAiPlaylistsAsync(targetCount: AiPlaylistTargetCount);
    }

    private void Wishes_Click(object sender, RoutedEventArgs e)
    {
        if (_wishRepository is null) return;
        // Non-modal window. Both a wish change and closing the window trigger the same refresh.
        var window = new WishWindow(_wishRepository, _tracks, _folders.WorkFolder) { Owner = this };
        window.WishesChanged += async (_, _) => await RefreshAiPlaylistsAfterWishChangeAsync();
        window.Closed += async (_, _) => await RefreshAiPlaylistsAfterWishChangeAsync();
        window.Show();
    }

    private async void AddSelectedWish_Click(object sender, RoutedEventArgs e)
    {
        // Acts only when a library row is selected. The track is added after the window is shown,
        // then wishes are refreshed once more right away.
        if (_wishRepository is not null && LibraryGrid.SelectedItem is LibraryRow row)
        {
            var window = new WishWindow(_wishRepository, _tracks, _folders.WorkFolder) { Owner = this };
            window.WishesChanged += async (_, _) => await RefreshAiPlaylistsAfterWishChangeAsync();
            window.Closed += async (_, _) => await RefreshAiPlaylistsAfterWishChangeAsync();
            window.Show();
            await window.AddTrackAsync(row.Id);
            await RefreshActiveWishesAsync(immediateRequest: true);
        }
    }

    private void UpdateLibraryMonitorCState()
    {
        foreach (var row in Library)
        {
            // Exactly the row whose id equals `_monitorCTrackId` is marked as loaded; all others
            // are cleared.
            row.SetMonitorCLoaded(_monitorCTrackId == row.Id);
        }
    }

    private async void LibraryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LibraryGrid.SelectedItem is not LibraryRow row)
        {
            return;
        }

        // Selecting a row loads that track into monitor C without an error dialog; rows that no
        // longer map to a track are ignored.
        var track = GetTrack(row.Id);
        if (track is null)
        {
            return;
        }

        await LoadMonitorCTrackAsync(track, showErrorDialog: false);
    }

    private void LibraryGrid_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Starts a drag while the left button is held over a selected row. The payload is the
        // track id as text under a custom format.
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || LibraryGrid.SelectedItem is not LibraryRow row)
            return;

        var data = new System.Windows.DataObject();
        data.SetData("ZalreDorTrackId", row.Id.ToString());
        System.Windows.DragDrop.DoDragDrop(LibraryGrid, data, System.Windows.DragDropEffects.Copy);
    }

    private async void LibraryGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Shift loads into deck B; otherwise deck A.
        var target = System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift)
            ? DeckId.B
            : DeckId.A;
        await LoadSelectedToDeckAsync(target);
    }

    private async void LoadDeckA_Click(object sender, RoutedEventArgs e)
    {
        await LoadSelectedToDeckAsync(DeckId.A);
    }

    private async void LoadDeckB_Click(object sender, RoutedEventArgs e)
    {
        await LoadSelectedToDeckAsync(DeckId.B);
    }

    private void Deck_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        // Only drags carrying the track id format are accepted, and only as a copy.
        e.Effects = e.Data.GetDataPresent("ZalreDorTrackId")
            ? System.Windows.DragDropEffects.Copy
            : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private async void DeckA_Drop(object sender, System.Windows.DragEventArgs e)
    {
        await LoadDroppedTrackAsync(e, DeckId.A);
    }

    private async void DeckB_Drop(object sender, System.Windows.DragEventArgs e)
    {
        await LoadDroppedTrackAsync(e, DeckId.B);
    }

    private async Task LoadDroppedTrackAsync(System.Windows.DragEventArgs e, DeckId deck)
    {
        var track = TrackFromDrop(e);
        // Drops that do not resolve to a known track are ignored.
        if (track is null) return;
        await LoadTrackToDeckAsync(deck, track, false);
    }

    private void Playlist_Drop(object sender, System.Windows.DragEventArgs e)
    {
        // The target element's `Tag` picks the deck: "A" means deck A, and any other string means
        // deck B.
        if (sender is not FrameworkElement { Tag: string deckText })
        {
            return;
        }

        var track = TrackFromDrop(e);
        if (track is null)
        {
            return;
        }

        AddToPlaylist(deckText == "A" ? DeckId.A : DeckId.B, track, false);
    }

    private TrackMetadata? TrackFromDrop(System.Windows.DragEventArgs e)
    {
        if (!e.Data.GetDataPresent("ZalreDorTrackId"))
        {
            return null;
        }

        // A value that is not a valid GUID, or an id with no matching track, yields null.
        var text = e.Data.GetData("ZalreDorTrackId")?.ToString();
        return Guid.TryParse(text, out var id) ? GetTrack(id) : null;
    }

    private void AddToPlaylist(DeckId deck, TrackMetadata track, bool aiSelected)
    {
        var target = deck == DeckId.A ? DeckAPlaylist : DeckBPlaylist;
        var opposite = deck == DeckId.A ? DeckBPlaylist : DeckAPlaylist;

        // A track can appear only once across both deck playlists; duplicates in either one are
        // refused with a status message.
        if (target.Any(item => item.TrackId == track.Id))
        {
            StatusText.Text = $"{track.Artist} – {track.Title} steht bereits in Playlist {deck}.";
            return;
        }

        if (opposite.Any(item => item.TrackId == track.Id))
        {
            var oppositeDeck = deck == DeckId.A ? DeckId.B : DeckId.A;
            StatusText.Text = $"{track.Artist} – {track.Title} steht bereits in Playlist {oppositeDeck} und wird nicht doppelt eingereiht.";
            return;
        }

        // Both library drops and AI selection add entries here, told apart by the flag.
        target.Add(DeckPlaylistItem.From(track, aiSelected));
        StatusText.Text = $"{track.Artist} – {track.Title} wurde zu Playlist {deck} hinzugefügt.";
    }

    private async void Playlist_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Needs a ListBox with a selected playlist item and a string `Tag`; "A" selects deck A and
        // anything else deck B.
        if (sender is not ListBox { SelectedItem: DeckPlaylistItem item, Tag: string deckText })
        {
            return;
        }

        var deck = deckText == "A" ? DeckId.A : DeckId.B;
        await LoadPlaylistItemAsync(deck, item, false);
    }
}
