/*
 * Keeps the library grid in step with batched track-metadata updates and the folder filter, loads
 * tracks onto decks A and B, and manages six-stem playback per deck. Pending updates collected
 * under a lock are applied in batches to the in-memory track list and to the grid, which keeps
 * artist/title order and the current selection. LoadTrackToDeckAsync chooses between a stem set
 * and the original file, resets tempo, records normalization and, for a stopped deck, queues a
 * background stem warmup. Each deck's warmup is tied to its own cancellation source, which is
 * cancelled when a different track is loaded. SwitchDeckToPreparedStemsAsync moves a deck that is
 * not playing onto a prepared set and keeps its position, tempo and key lock.
 */
using System.IO;
using System.Windows.Threading;
using System.Windows;
using Microsoft.Win32;
using ZalreDor.Analysis;
using ZalreDor.Audio;
using ZalreDor.Core.Models;
using ZalreDor.Decks;
using ZalreDor.Devices;
using ZalreDor.Library;
using ZalreDor.Mixer;
using ZalreDor.Recording;
using ZalreDor.Stems;
using ZalreDor.Visuals;
using ZalreDor.Intelligence;
using ZalreDor.Remix;
using System.Numerics;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace ZalreDor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each call takes at most 96 pending updates and removes them from the pending map inside the
    /// lock, so the grid work runs outside it. With 200 updates pending, 96 are applied now and 104
    /// wait for a later call.
    /// </summary>
    private void FlushLibraryLiveUpdates()
    {
        TrackMetadata[] updates;
        lock (_libraryLiveUpdateSync)
        {
            if (_pendingLibraryLiveUpdates.Count == 0) return;
            updates = _pendingLibraryLiveUpdates.Values.Take(96).ToArray();
            foreach (TrackMetadata update in updates) _pendingLibraryLiveUpdates.Remove(update.Id);
        }

        // The selected id is captured first because replacing a row with a new object can drop the
        // grid's selection.
        Guid? selectedId = (LibraryGrid.SelectedItem as LibraryRow)?.Id;
        bool selectionNeedsRestore = false;
        foreach (TrackMetadata update in updates)
        {
            // Unknown ids are appended to _tracks even when the current folder filter hides them
            // from the grid.
            int memoryIndex = _tracks.FindIndex(track => track.Id == update.Id);
            if (memoryIndex >= 0) _tracks[memoryIndex] = update;
            else _tracks.Add(update);

            int rowIndex = -1;
            for (int i = 0; i < Library.Count; i++)
            {
                if (Library[i].Id != update.Id) continue;
                rowIndex = i;
                break;
            }

            bool visibleInCurrentFolder = IsTrackVisibleInCurrentLibraryFolder(update);
            if (rowIndex >= 0)
            {
                if (visibleInCurrentFolder)
                {
                    // Replacing the row rebuilds it from the new metadata, including its monitor
                    // flag.
                    Library[rowIndex] = LibraryRow.From(update, _monitorCTrackId == update.Id);
                    // Selection is restored only when the selected row was replaced. A row that
                    // was removed stays unselected.
                    selectionNeedsRestore = selectionNeedsRestore || selectedId == update.Id;
                }
                else
                {
                    Library.RemoveAt(rowIndex);
                }
            }
            else if (visibleInCurrentFolder)
            {
                // A newly visible track is inserted at its sorted position instead of being
                // appended.
                Library.Insert(FindLibraryInsertIndex(update), LibraryRow.From(update, _monitorCTrackId == update.Id));
            }
        }

        if (selectionNeedsRestore && selectedId is { } restoredId)
        {
            LibraryRow? replacement = Library.FirstOrDefault(row => row.Id == restoredId);
            if (replacement is not null) LibraryGrid.SelectedItem = replacement;
        }
    }

    /// <summary>
    /// With no folder selected, every track is visible. Otherwise the track's folder must equal the
    /// selected folder or lie below it, compared case-insensitively after trailing separators are
    /// trimmed. For example, a selection of C:\Music\ becomes C:\Music, which matches
    /// C:\Music\House through the prefix C:\Music\ but not C:\Musicals.
    /// </summary>
    private bool IsTrackVisibleInCurrentLibraryFolder(TrackMetadata track)
    {
        if (string.IsNullOrWhiteSpace(_selectedLibraryFolder)) return true;
        var trackFolder = Path.GetDirectoryName(track.FilePath);
        // A path without a directory part is hidden while a folder filter is active.
        if (string.IsNullOrWhiteSpace(trackFolder)) return false;

        string normalizedFolder = _selectedLibraryFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        trackFolder = trackFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return trackFolder.Equals(normalizedFolder, StringComparison.OrdinalIgnoreCase) ||
               trackFolder.StartsWith(normalizedFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Linear scan that assumes Library is already sorted by artist, then title, using
    /// current-culture case-insensitive comparison. It returns the first row that sorts after the
    /// track, so a duplicate goes after existing equal rows. For rows (A,x), (B,a), (B,c), the new
    /// track (B,b) gets index 2.
    /// </summary>
    private int FindLibraryInsertIndex(TrackMetadata track)
    {
        var comparer = StringComparer.CurrentCultureIgnoreCase;
        for (int index = 0; index < Library.Count; index++)
        {
            int artistCompare = comparer.Compare(Library[index].Artist, track.Artist);
            if (artistCompare > 0) return index;
            if (artistCompare == 0 && comparer.Compare(Library[index].Title, track.Title) > 0) return index;
        }

        return Library.Count;
    }

    /// <summary>
    /// A node with a null path means all tracks. The status count is read after the filter has been
    /// reapplied.
    /// </summary>
    private void LibraryFolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is not LibraryFolderNode node) return;
        _selectedLibraryFolder = node.FullPath;
        ApplyLibraryFolderFilter();
        StatusText.Text = node.FullPath is null ? $"Alle {_tracks.Count} Titel werden angezeigt." : $"Ordner: {node.FullPath} · {Library.Count} Titel";
        SchedulePlayerStateSave();
    }

    private async void LibraryFolderTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Placeholder nodes, empty paths and folders that no longer exist are ignored. Only a real
        // folder marks the click as handled and starts analysis.
        if (LibraryFolderTree.SelectedItem is not LibraryFolderNode node ||
            node.IsPlaceholder ||
            string.IsNullOrWhiteSpace(node.FullPath) ||
            !Directory.Exists(node.FullPath)) return;
        e.Handled = true;
        await AnalyzeFolderAsync(node.FullPath, false, false);
    }

    private TrackMetadata? GetSelectedTrack()
    {
        // The row is resolved back to its metadata through the id in _tracks, so callers get the
        // current metadata and not the row copy.
        if (LibraryGrid.SelectedItem is not LibraryRow row) return null;
        return _tracks.FirstOrDefault(t => t.Id == row.Id);
    }

    private TrackMetadata? GetTrack(Guid id) => _tracks.FirstOrDefault(t => t.Id == id);

    private async Task LoadSelectedToDeckAsync(DeckId deck)
    {
        var track = GetSelectedTrack();
        if (track is null)
        {
            StatusText.Text = "Bitte zuerst einen Titel in der Bibliothek auswählen.";
            return;
        }

        await LoadTrackToDeckAsync(deck, track, false);
    }

    /// <summary>
    /// Returns false for a missing file, a cancellation or any other failure, and only the failure
    /// case shows a message box. The stem set comes from preparedStemSet first, then from the cache
    /// only when preferStems is set, and otherwise the original file is loaded with its
    /// normalization gain.
    /// </summary>
    private async Task<bool> LoadTrackToDeckAsync(
        DeckId deck,
        TrackMetadata track,
        bool autoPlay,
        bool preferStems = false,
        StemPlaybackSet? preparedStemSet = null,
        bool? aiSelected = null)
    {
        if (!File.Exists(track.FilePath))
        {
            MessageBox.Show("Die Audiodatei wurde nicht gefunden:\n" + track.FilePath, "DJ-Play 4.0");
            return false;
        }

        var engine = deck == DeckId.A ? _deckA : _deckB;
        // This is also true when the deck is empty, because a null id never equals the track id.
        bool isDifferentTrack = engine.Track?.Id != track.Id;
        if (isDifferentTrack)
        {
            // Eine Lade-Vorbereitung darf eine aktuell abspielbare Streamkopie desselben Decks nicht stören.
            // Sobald ein neuer Titel in dieses Deck geladen wird, ist diese alte Zuordnung aber nicht mehr aktuell.
            CancelLoadedDeckStemWarmup(deck);
            // The previous track's play history is flushed before it is replaced.
            await FlushPlayHistoryDeckAsync(deck);
        }

        try
        {
            // The embedded cover is read only when there is no usable cover file.
            byte[]? embeddedCoverBytes = string.IsNullOrWhiteSpace(track.CoverPath) || !File.Exists(track.CoverPath)
                ? EmbeddedCoverReader.TryRead(track.FilePath)
                : null;

            // The AI stem token is used only for stem-preferring loads while AI play runs, so
            // cancelling AI play also cancels these loads. All other loads end only with the app
            // lifetime.
            CancellationToken operationToken = preferStems && _aiPlayEnabled && _aiStemCts is not null
                ? _aiStemCts.Token
                : _lifetimeCts.Token;

            double gain = _normalization.CalculateLinearGain(track, -14, 1);

            StemPlaybackSet? stemSet = preparedStemSet;
            stemSet ??= preferStems ? _stemCache?.TryGetCached(track) : null;

            if (stemSet is not null)
            {
                await _audio.LoadDeckStemsAsync(deck, stemSet, 1, operationToken);
            }
            else
            {
                await _audio.LoadDeckAsync(deck, track, gain, operationToken);
            }

            // The stem set is stored, or cleared with null, for every load, so an earlier track's
            // set never stays attached to the deck.
            SetDeckStemSet(deck, stemSet);
            await engine.LoadAsync(track);
            // An explicit AI flag always wins. Without one, the flag is cleared only for a
            // different track, so reloading the same track, as a stem switch does, keeps it.
            if (aiSelected.HasValue)
            {
                SetDeckAiSelected(deck, aiSelected.Value);
            }
            else if (isDifferentTrack)
            {
                SetDeckAiSelected(deck, false);
            }

            // Tempo is reset to 0 on every load, and SwitchDeckToPreparedStemsAsync restores it
            // afterwards.
            _audio.SetTempoPercent(deck, 0);
            engine.TempoPercent = 0;
            SetTempoSlider(deck, 0);

            if (deck == DeckId.A)
            {
                _deckANormalizationDb = ToDb(gain);
            }
            else
            {
                _deckBNormalizationDb = ToDb(gain);
            }

            UpdateNormalizationDisplay(deck, deck == DeckId.A ? _deckANormalizationDb : _deckBNormalizationDb);

            UpdateLoadedTrack(deck, track, embeddedCoverBytes);
            QueueAutoEqAnalysis(deck, track);

            if (autoPlay)
            {
                // If the token is cancelled while waiting for the global pause, the track stays
                // loaded but the method returns false through the cancellation handler.
                await WaitWhileGlobalPausedAsync(operationToken);
                StartDeckPlayback(deck);
                await MarkWishPlayingAsync(track.Id);
            }

            string modeText = stemSet is null ? "Original" : "6-Stem";
            var firstVocal = stemSet?.FirstVocal;
            string firstVocalText = firstVocal is TimeSpan vocalPosition
                ? $" · erster Gesang {vocalPosition:mm\\:ss}"
                : string.Empty;
            // The gain format always shows a sign, for example +2.5 dB or -3.0 dB, and 0.0 dB for
            // no change.
            StatusText.Text = $"{track.Artist} – {track.Title} wurde auf Deck {deck} geladen · {modeText} · Normalisierung {ToDb(gain):+0.0;-0.0;0.0} dB{firstVocalText}.";
            AiTransitionProgress.Value = 0;
            UpdateDeckDisplays();
            SchedulePlayerStateSave();
            // A stopped deck loads the original file first; stem separation is then queued in the background.
            if (!autoPlay && stemSet is null && !_audio.IsPlaying(deck))
            {
                // Stem switches pass a prepared set, so they never queue a second warmup here.
                QueueLoadedDeckStemWarmup(deck, track);
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception exception)
        {
            MessageBox.Show($"Der Titel konnte nicht auf Deck {deck} geladen werden.\n\n{exception.Message}", "DJ-Play 4.0", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Returns null when separation is off, when there is no cache, or on cancellation or error, so
    /// the caller falls back to the original file. Progress&lt;T&gt; posts reports to the
    /// synchronization context captured at construction, so a call made on the UI thread can update
    /// controls from the handler.
    /// </summary>
    private async Task<StemPlaybackSet?> PrepareStemSetAsync(
        TrackMetadata track,
        CancellationToken cancellationToken = default)
    {
        if (!_stemSeparationEnabled || _stemCache is null) return null;
        var progress = new Progress<StemPreparationProgress>(update =>
        {
            StatusText.Text = $"{track.Artist} – {track.Title}: {update.Stage}";
            AiTransitionStatusText.Text = update.Percent is { } percent ? $"Stem-Vorbereitung {percent:0}% · {update.Stage}" : update.Stage;
            if (update.Percent is { } value) AiTransitionProgress.Value = value;
        });

        try
        {
            UpdateStemIndicatorsForTrack(track.Id, StemIndicatorState.Preparing, "Streams in Bearbeitung");
            StemPlaybackSet result = await _stemCache.GetOrCreateAsync(
                track,
                progress,
                cancellationToken.CanBeCanceled ? cancellationToken : _lifetimeCts.Token);
            UpdateStemIndicatorsForTrack(track.Id, StemIndicatorState.Ready, "Streams bereit");
            RefreshStemAccelerationStatusAsync();
            return result;
        }
        catch (OperationCanceledException)
        {
            // The indicator is updated by track id, so every deck holding this track shows the
            // cancellation.
            UpdateStemIndicatorsForTrack(track.Id, StemIndicatorState.NotReady, "Streams nicht bereit");
            AiTransitionProgress.Value = 0;
            AiTransitionStatusText.Text = "Stem-Vorbereitung abgebrochen · Player bleibt stabil";
            StatusText.Text = "Stem-Vorbereitung wurde abgebrochen. Die normale Wiedergabe bleibt verfügbar.";
            RefreshStemAccelerationStatusAsync();
            return null;
        }
        catch (Exception exception)
        {
            UpdateStemIndicatorsForTrack(track.Id, StemIndicatorState.NotReady, "Streams nicht bereit");
            StatusText.Text = $"Stem-Trennung nicht verfügbar · Originaldatei wird verwendet: {exception.Message}";
            AiTransitionStatusText.Text = "Stem-Trennung abgebrochen · normale Wiedergabe";
            RefreshStemAccelerationStatusAsync();
            return null;
        }
    }

    private StemPlaybackSet? GetDeckStemSet(DeckId deck)
    {
        return deck == DeckId.A ? _deckAStemSet : _deckBStemSet;
    }

    /// <summary>
    /// This can run off the UI thread, so the waveform marker refresh is marshalled to the
    /// dispatcher when needed.
    /// </summary>
    private void SetDeckStemSet(DeckId deck, StemPlaybackSet? stemSet)
    {
        if (deck == DeckId.A) _deckAStemSet = stemSet;
        else _deckBStemSet = stemSet;

        if (Dispatcher.CheckAccess()) RefreshDeckWaveformMarkers(deck);
        else Dispatcher.BeginInvoke(() => RefreshDeckWaveformMarkers(deck));
    }

    /// <summary>
    /// The indicator states are checked in a fixed order: active stems, then a complete cached set,
    /// then separation turned off, then the warmup queue. A cached set still shows as ready when
    /// separation is off.
    /// </summary>
    private void UpdateDeckStemIndicator(DeckId deck)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => UpdateDeckStemIndicator(deck));
            return;
        }

        var track = deck == DeckId.A ? _deckA.Track : _deckB.Track;
        if (track is null)
        {
            SetDeckStemIndicator(deck, _stemSeparationEnabled ? StemIndicatorState.NotReady : StemIndicatorState.Disabled, _stemSeparationEnabled ? "Streams nicht bereit" : "Stem-Trennung aus");
            return;
        }

        StemPlaybackSet? activeSet = GetDeckStemSet(deck);
        StemPlaybackSet? cachedSet = _stemCache?.TryGetCached(track);
        // Stems count as active only when the stored set belongs to the loaded track, so a set
        // left from an earlier track is not reported as active.
        bool activeStems = _audio.HasStemPlayback(deck) && activeSet?.TrackId == track.Id;

        if (activeStems)
        {
            SetDeckStemIndicator(deck, StemIndicatorState.Ready, "Streams aktiv");
        }
        else if (cachedSet?.HasAllSixStems == true)
        {
            SetDeckStemIndicator(deck, StemIndicatorState.Ready, _stemSeparationEnabled ? "Streams bereit" : "Streams bereit (Cache)");
        }
        else if (!_stemSeparationEnabled)
        {
            SetDeckStemIndicator(deck, StemIndicatorState.Disabled, "Stem-Trennung aus");
        }
        else
        {
            bool queued;
            // The warmup queue is shared with the warmup code, so it is read under the same lock.
            lock (_stemWarmupSync) queued = _stemWarmupQueued.Contains(track.Id);
            SetDeckStemIndicator(
                deck,
                queued ? StemIndicatorState.Preparing : StemIndicatorState.NotReady,
                queued ? "Streams in Bearbeitung" : "Streams nicht bereit");
        }
    }

    /// <summary>
    /// Only decks whose loaded track has this id change, and a track loaded on both decks updates
    /// both.
    /// </summary>
    private void UpdateStemIndicatorsForTrack(Guid trackId, StemIndicatorState state, string text)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => UpdateStemIndicatorsForTrack(trackId, state, text));
            return;
        }

        if (_deckA.Track?.Id == trackId) SetDeckStemIndicator(DeckId.A, state, text);
        if (_deckB.Track?.Id == trackId) SetDeckStemIndicator(DeckId.B, state, text);
    }

    /// <summary>
    /// This touches WPF controls, so it must run on the UI thread. The callers in this class
    /// marshal to it or already run there.
    /// </summary>
    private void SetDeckStemIndicator(DeckId deck, StemIndicatorState state, string text)
    {
        Ellipse led = deck == DeckId.A ? DeckAStemLed : DeckBStemLed;
        TextBlock label = deck == DeckId.A ? DeckAStemText : DeckBStemText;

        var fill = state switch
        {
            StemIndicatorState.Ready => Color.FromRgb(31, 122, 70),
            StemIndicatorState.Preparing => Color.FromRgb(177, 132, 31),
            StemIndicatorState.Disabled => Color.FromRgb(74, 83, 92),
            _ => Color.FromRgb(139, 46, 46)
        };

        var foreground = state switch
        {
            StemIndicatorState.Ready => Color.FromRgb(151, 225, 178),
            StemIndicatorState.Preparing => Color.FromRgb(235, 207, 123),
            StemIndicatorState.Disabled => Color.FromRgb(155, 170, 182),
            _ => Color.FromRgb(213, 137, 137)
        };

        led.Fill = new SolidColorBrush(fill);
        // The outline is the fill lightened by 70 per channel, capped at 255. For example, the
        // ready fill (31,122,70) gets the outline (101,192,140).
        led.Stroke = new SolidColorBrush(Color.FromRgb((byte)Math.Min(255, fill.R + 70), (byte)Math.Min(255, fill.G + 70), (byte)Math.Min(255, fill.B + 70)));
        label.Text = text;
        label.Foreground = new SolidColorBrush(foreground);
        string tooltip = state switch
        {
            StemIndicatorState.Ready => "Grün: Die sechs Streams sind vorbereitet.",
            StemIndicatorState.Preparing => "Gelb: Die sechs Streams werden gerade getrennt.",
            StemIndicatorState.Disabled => "Grau: Neue Stem-Trennung ist in den Einstellungen deaktiviert.",
            _ => "Rot: Für diesen Titel sind noch keine sechs Streams verfügbar."
        };
        led.ToolTip = tooltip;
        label.ToolTip = tooltip;
    }

    /// <summary>
    /// Uses only a set that is already cached and never starts a new separation. Returns false when
    /// the deck is empty or nothing is cached.
    /// </summary>
    private async Task<bool> EnsureDeckUsesStemsAsync(DeckId deck)
    {
        if (_audio.HasStemPlayback(deck) && GetDeckStemSet(deck) is not null) return true;
        var track = deck == DeckId.A ? _deckA.Track : _deckB.Track;
        if (track is null || _stemCache is null) return false;

        StemPlaybackSet? stemSet = _stemCache.TryGetCached(track);
        if (stemSet is null) return false;

        return await SwitchDeckToPreparedStemsAsync(deck, track, stemSet);
    }

    private async Task<bool> SwitchDeckToPreparedStemsAsync(DeckId deck, TrackMetadata track, StemPlaybackSet stemSet)
    {
        var engine = deck == DeckId.A ? _deckA : _deckB;
        // A set prepared for a track that is no longer loaded is not applied.
        if (engine.Track?.Id != track.Id) return false;

        // A preparation may finish while the deck is already playing. Replacing the
        // audio source at that moment would stop active playback, so the current
        // original-file playback is left untouched.
        if (IsDeckActivelyPlaying(deck)) return false;

        if (deck == DeckId.A)
        {
            // The per-deck flag stops a second switch on the same deck from starting while one is
            // running.
            if (_deckAStemSwitchInProgress) return false;
            _deckAStemSwitchInProgress = true;
        }
        else
        {
            if (_deckBStemSwitchInProgress) return false;
            _deckBStemSwitchInProgress = true;
        }

        try
        {
            // This check sits inside the try so that the finally clears the flags on this exit
            // too.
            if (engine.Track?.Id != track.Id || IsDeckActivelyPlaying(deck)) return false;

            // Position, tempo and key lock are captured first because the reload replaces the
            // audio source and resets tempo to 0.
            TimeSpan position = _audio.GetPosition(deck);
            double tempo = _audio.GetTempoPercent(deck);
            bool keyLock = _audio.GetKeyLock(deck);

            bool loaded = await LoadTrackToDeckAsync(deck, track, autoPlay: false, preferStems: true, preparedStemSet: stemSet);
            // The switch succeeds only if stem playback is really active and the same track is
            // still loaded.
            if (!loaded || !_audio.HasStemPlayback(deck) || engine.Track?.Id != track.Id) return false;

            _audio.SetKeyLock(deck, keyLock);
            _audio.SetTempoPercent(deck, tempo);
            engine.TempoPercent = tempo;
            SetTempoSlider(deck, tempo);
            _audio.Seek(deck, position);
            UpdateDeckStemIndicator(deck);
            return true;
        }
        finally
        {
            // The play-after-switch flag is read and cleared with the in-progress flag on every
            // exit, whether the switch succeeded or not. A play request made during the switch
            // therefore starts playback once, provided the track is unchanged and the deck is not
            // already playing.
            bool shouldStartPlayback = deck == DeckId.A ? _deckAPlayAfterStemSwitch : _deckBPlayAfterStemSwitch;
            if (deck == DeckId.A)
            {
                _deckAStemSwitchInProgress = false;
                _deckAPlayAfterStemSwitch = false;
            }
            else
            {
                _deckBStemSwitchInProgress = false;
                _deckBPlayAfterStemSwitch = false;
            }

            if (shouldStartPlayback && engine.Track?.Id == track.Id && !IsDeckActivelyPlaying(deck))
            {
                StartDeckPlayback(deck);
                UpdateDeckDisplays();
            }
        }
    }

    /// <summary>
    /// When exactly one deck plays, the other deck is the target. For example, with A playing and B
    /// stopped, B is warmed up. Otherwise the AI-prepared deck is used, and if there is none
    /// nothing is queued.
    /// </summary>
    private void QueueAiStemWarmup()
    {
        if (!_stemSeparationEnabled || !_aiPlayEnabled || _stemCache is null || _aiStemCts is null) return;

        bool playingA = IsDeckActivelyPlaying(DeckId.A);
        bool playingB = IsDeckActivelyPlaying(DeckId.B);
        DeckId targetDeck;
        if (playingA && !playingB) targetDeck = DeckId.B;
        else if (playingB && !playingA) targetDeck = DeckId.A;
        else if (_aiPreparedDeck is { } transitionTarget) targetDeck = transitionTarget;
        else return;

        QueueNextDeckStemWarmup(targetDeck);
    }

    private void QueueNextDeckStemWarmup(DeckId deck)
    {
        // A playing deck is skipped, so the warmup never competes with active playback on that
        // deck.
        if (_audio.IsPlaying(deck) || _aiStemCts is null) return;
        var loadedTrack = deck == DeckId.A ? _deckA.Track : _deckB.Track;
        if (loadedTrack is not null)
        {
            // A loaded target is queued directly, even if it is not in the deck playlist.
            QueueStemWarmup(loadedTrack, deck, _aiStemCts.Token, requireAiPlay: true);
            return;
        }

        var playlist = deck == DeckId.A ? DeckAPlaylist : DeckBPlaylist;
        if (playlist.Count == 0) return;
        // For an empty deck only the first playlist entry is warmed up, and it is queued without a
        // deck because nothing is loaded yet.
        var track = GetTrack(playlist[0].TrackId);
        if (track is not null) QueueStemWarmup(track, null, _aiStemCts.Token, requireAiPlay: true);
    }

    private void QueueLoadedDeckStemWarmup(DeckId deck, TrackMetadata track)
    {
        if (!_stemSeparationEnabled || _stemCache is null || _audio.IsPlaying(deck)) return;

        // Cancel the deck's previous load preparation so a stale token cannot
        // replace the stem set of the newly loaded track.
        CancelLoadedDeckStemWarmup(deck);

        // The linked source ends with the app lifetime. It is stored per deck so that loading
        // another track can cancel it.
        CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        if (deck == DeckId.A) _deckAStemWarmupCts = linked;
        else _deckBStemWarmupCts = linked;
        SetDeckStemIndicator(deck, StemIndicatorState.Preparing, "Streams werden vorbereitet");
        // Started without awaiting, so loading returns right away while the warmup waits in the
        // background.
        _ = QueueLoadedDeckStemWarmupWhenReadyAsync(deck, track, linked.Token);
    }

    private async Task QueueLoadedDeckStemWarmupWhenReadyAsync(
        DeckId deck,
        TrackMetadata track,
        CancellationToken cancellationToken)
    {
        try
        {
            // Waits in 500 ms steps while a library analysis runs or playback is globally paused,
            // and keeps the indicator showing why.
            while ((_analysisCts is not null || _globalPauseActive) && !cancellationToken.IsCancellationRequested)
            {
                SetDeckStemIndicator(deck, StemIndicatorState.Preparing, _globalPauseActive ? "Streams warten auf Fortsetzen" : "Streams warten auf Bibliotheksscan");
                await Task.Delay(500, cancellationToken);
            }

            // The track or the play state may have changed during the wait, so both are checked
            // again before queuing.
            if ((deck == DeckId.A ? _deckA : _deckB).Track?.Id != track.Id || _audio.IsPlaying(deck)) return;
            QueueStemWarmup(track, deck, cancellationToken, requireAiPlay: false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void CancelLoadedDeckStemWarmup(DeckId deck)
    {
        CancellationTokenSource? cts = deck == DeckId.A ? _deckAStemWarmupCts : _deckBStemWarmupCts;
        if (cts is null) return;
        // Exceptions from Cancel are ignored so that disposal and clearing of the field still
        // happen.
        try { cts.Cancel(); } catch { }
        cts.Dispose();
        if (deck == DeckId.A) _deckAStemWarmupCts = null;
        else _deckBStemWarmupCts = null;
    }

    /// <summary>
    /// Queues a fresh warmup for each deck that has a track loaded and is stopped. Each call first
    /// cancels that deck's previous warmup.
    /// </summary>
    private void QueueIdleLoadedDeckStems()
    {
        if (!_stemSeparationEnabled) return;
        TrackMetadata? trackA = _deckA.Track;
        if (trackA is not null && !_audio.IsPlaying(DeckId.A)) QueueLoadedDeckStemWarmup(DeckId.A, trackA);
        TrackMetadata? trackB = _deckB.Track;
        if (trackB is not null && !_audio.IsPlaying(DeckId.B)) QueueLoadedDeckStemWarmup(DeckId.B, trackB);
    }

    private async Task RequeueIdleLoadedDeckStemsAsync()
    {
        try
        {
            // The 500 ms delay uses the lifetime token, so closing the app ends this silently
            // before anything is queued.
            await Task.Delay(500, _lifetimeCts.Token);
            QueueIdleLoadedDeckStems();
        }
        catch (OperationCanceledException)
        {
        }
    }
}
