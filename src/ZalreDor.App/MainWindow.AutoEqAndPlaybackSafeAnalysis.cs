/*
 * Runs two kinds of background analysis for the main window. The deck refresh fetches an AutoEq
 * profile for a track and applies it only if the request was not cancelled and the deck still
 * holds that track; on error it stores and shows a flat profile carrying the message. The file
 * analysis loops: it waits for a safe window, then analyzes with a token linked to the scan plus a
 * watcher tied to playback. If only playback caused the cancellation, it waits and analyzes the
 * same file again.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZalreDor.Audio.Engine;
using ZalreDor.Core.Models;
namespace ZalreDor.App;

public partial class MainWindow : Window
{
    private async Task RefreshDeckAutoEqAsync(DeckId deck, TrackMetadata track, CancellationTokenSource ownerCts)
    {
        try
        {
            UpdateAutoEqTooltip(deck, AutoEqProfile.Flat("Analyse läuft …"));
            var service = _autoEqService;
            if (service is null) return;

            AutoEqProfile profile = await service.GetProfileAsync(track, CurrentAutoEqOptions, ownerCts.Token);
            // Checked again after the await, so a superseded request never applies its result even
            // if the service returned normally.
            ownerCts.Token.ThrowIfCancellationRequested();

            TrackMetadata? current = deck == DeckId.A ? _deckA.Track : _deckB.Track;
            // The deck may have loaded another track during the await; comparing Ids discards a
            // stale profile.
            if (current?.Id != track.Id) return;

            if (deck == DeckId.A) _deckAAutoEqProfile = profile;
            else _deckBAutoEqProfile = profile;

            _audio.SetDeckAutoEq(deck, profile, AutoEqCheckBox.IsChecked == true, _autoEqTransitionSeconds);
            UpdateAutoEqTooltip(deck, profile);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            AutoEqProfile failed = AutoEqProfile.Flat("Analysefehler: " + ex.Message);
            if (deck == DeckId.A) _deckAAutoEqProfile = failed;
            else _deckBAutoEqProfile = failed;

            // A failed profile is applied with the enabled flag false, and only while the engine
            // runs; it is stored either way.
            if (_audio.IsRunning)
                _audio.SetDeckAutoEq(deck, failed, false, _autoEqTransitionSeconds);
            UpdateAutoEqTooltip(deck, failed);
        }
        finally
        {
            // The field is cleared only if it still references this source, so a newer refresh
            // started meanwhile keeps its own; this method always disposes ownerCts.
            if (deck == DeckId.A && ReferenceEquals(_deckAAutoEqCts, ownerCts))
                _deckAAutoEqCts = null;
            else if (deck == DeckId.B && ReferenceEquals(_deckBAutoEqCts, ownerCts))
                _deckBAutoEqCts = null;
            ownerCts.Dispose();
        }
    }

    private async Task<TrackMetadata> AnalyzeFilePlaybackSafeAsync(string filePath, Guid? existingId, CancellationToken scanCancellation)
    {
        if (_analyzer is null) throw new InvalidOperationException("Die Audioanalyse ist nicht initialisiert.");

        // Repeats only after a playback-caused cancellation; success, a failure placeholder or a
        // cancelled scan all leave the loop.
        while (true)
        {
            await WaitForInventorySafeWindowAsync(scanCancellation).ConfigureAwait(false);
            using var fileCts = CancellationTokenSource.CreateLinkedTokenSource(scanCancellation);
            using var stopOnPlaybackCts = new CancellationTokenSource();
            // The first catch treats a cancellation as playback-caused only when stopOnPlaybackCts
            // is cancelled and the scan token is not.
            Task watcher = CancelInventoryFileWhenPlaybackStartsAsync(fileCts, stopOnPlaybackCts, scanCancellation);

            try
            {
                MarkActiveAnalysisFile(filePath);
                return await _analyzer.AnalyzeAsync(filePath, existingId, fileCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!scanCancellation.IsCancellationRequested && stopOnPlaybackCts.IsCancellationRequested)
            {
                // Wiedergabe hat Vorrang. Die Datei wird danach erneut analysiert.
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !scanCancellation.IsCancellationRequested)
            {
                // Any failure other than a playback pause or a cancelled scan yields a placeholder
                // record marked Failed with the error message, so the scan continues instead of
                // aborting; a cancelled scan's cancellation reaches the caller and stops the scan.
                return new TrackMetadata(
                    existingId ?? Guid.NewGuid(),
                    filePath,
                    Path.GetFileNameWithoutExtension(filePath),
                    "Unbekannt",
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    0d,
                    0d,
                    TrackStartType.Unknown,
                    TrackEndType.Unknown,
                    AnalysisState.Failed,
                    null,
                    null,
                    ex.Message,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null);
            }
            finally
            {
                // Cancelling fileCts, which the watcher was handed, comes before awaiting it, so
                // each pass finishes its watcher before both sources are disposed; the watcher's
                // own exceptions are ignored.
                fileCts.Cancel();
                try { await watcher.ConfigureAwait(false); } catch { }
            }
        }
    }
}
