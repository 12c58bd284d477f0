using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ZalreDor.Analysis;
using ZalreDor.Audio.Engine;
using ZalreDor.Core.Models;
using ZalreDor.Devices;
using ZalreDor.Decks;
using ZalreDor.Intelligence;
using ZalreDor.Library;
using ZalreDor.Mixer;
using ZalreDor.Recording;
using ZalreDor.Visuals;

namespace ZalreDor.App;

public partial class MainWindow : Window
{
    private async Task SavePlayerStateAsync()
    {
        // While a restore is running, saving would write a partly restored state over the file.
        if (_restoringPlayerState) return;

        try
        {
            // The first argument is the format version that restore branches on (7 and up for
            // AutoEQ, 8 and up for stem separation). A new field needs a higher number here and a
            // matching branch there. Played IDs are sorted so the same set always serializes in
            // the same order. Hot cues are cut to the four slots that restore reads back.
            var snapshot = new PlayerStateSnapshot(8, DateTime.UtcNow, DeckAPlaylist.Select(ToPlaylistState).ToList(), DeckBPlaylist.Select(ToPlaylistState).ToList(), CaptureDeckState(DeckId.A), CaptureDeckState(DeckId.B), new MixerStateSnapshot(CrossfaderSlider.Value, HeadphonesGainSlider.Value), _selectedLibraryFolder, GetSelectedTransitionBars(), GetSelectedTransitionStyle().ToString(), VocalSafeCheckBox.IsChecked == true, _playedTrackIds.OrderBy(id => id).ToList(), _writeOriginalMp3Tags, _hotCuesByTrackId.ToDictionary(pair => pair.Key, pair => pair.Value.Take(4).ToList()), DrumBridgeCheckBox.IsChecked == true, AutoEqCheckBox.IsChecked == true, _autoEqStrength.ToString(), _autoEqMaxCorrectionDb, _autoEqOnlyProblemTracks, _autoEqTransitionSeconds, _stemSeparationEnabled);
            await _playerStateStore.SaveAsync(_folders.WorkFolder, snapshot);
        }
        catch
        {
            // Best-effort autosave must never disturb playback or shutdown.
        }
    }

    private DeckStateSnapshot CaptureDeckState(DeckId deck)
    {
        var engine = deck == DeckId.A ? _deckA : _deckB;
        // While the audio engine runs, position and tempo come from it. Otherwise the position is
        // saved as 0 and the tempo falls back to the deck engine's own value.
        return new DeckStateSnapshot(engine.Track?.Id, _audio.IsRunning ? _audio.GetPosition(deck).TotalSeconds : 0, _audio.IsRunning ? _audio.GetTempoPercent(deck) : engine.TempoPercent, deck == DeckId.A ? DeckAKeyLock.IsChecked == true : DeckBKeyLock.IsChecked == true, deck == DeckId.A ? DeckAGainSlider.Value : DeckBGainSlider.Value, deck == DeckId.A ? _manualALowDb : _manualBLowDb, deck == DeckId.A ? _manualAMidDb : _manualBMidDb, deck == DeckId.A ? _manualAHighDb : _manualBHighDb);
    }

    private static PlaylistItemState ToPlaylistState(DeckPlaylistItem item) => new(item.TrackId, item.AiSelected, item.Score);

    private async Task RestorePlayerStateAsync()
    {
        // A null result means there is nothing to restore. Unlike saving, exceptions from loading
        // are not caught here and reach the caller.
        PlayerStateSnapshot? state = await _playerStateStore.LoadAsync(_folders.WorkFolder);
        if (state is null)
            return;

        // The flag is set before any control is touched and cleared in finally.
        // SavePlayerStateAsync therefore skips saving for the whole restore, even when the restore
        // throws.
        _restoringPlayerState = true;
        try
        {
            // Played IDs have to be restored before the playlists, because RestorePlaylist skips
            // every track that is in this set.
            _playedTrackIds.Clear();
            foreach (Guid id in state.PlayedTrackIds ?? [])
                _playedTrackIds.Add(id);
            UpdatePlayedResetButton();

            _hotCuesByTrackId.Clear();
            if (state.HotCues is not null)
                foreach (var pair in state.HotCues)
                {
                    // There are always four slots: extra stored cues are dropped, missing ones
                    // stay null and negative times become 0. For example, a stored [-2, 30]
                    // becomes [0, 30, null, null].
                    var values = new double?[4];
                    for (int i = 0; i < Math.Min(4, pair.Value.Count); i++)
                        values[i] = pair.Value[i] is { } seconds ? Math.Max(0, seconds) : null;
                    _hotCuesByTrackId[pair.Key] = values;
                }

            DeckAPlaylist.Clear();
            DeckBPlaylist.Clear();
            // This set is shared by both playlists, so a track appears at most once across A and
            // B. When both lists contain it, A keeps it.
            var usedTrackIds = new HashSet<Guid>();
            RestorePlaylist(DeckAPlaylist, state.PlaylistA, usedTrackIds);
            RestorePlaylist(DeckBPlaylist, state.PlaylistB, usedTrackIds);

            // ApplyLibraryFolderFilter reads this field, so it has to be assigned first.
            _selectedLibraryFolder = state.SelectedLibraryFolder;
            ApplyLibraryFolderFilter();

            SelectComboItemByTag(TransitionBarsCombo, state.TransitionBars.ToString(CultureInfo.InvariantCulture));
            SelectComboItemByTag(TransitionStyleCombo, state.TransitionStyle);
            VocalSafeCheckBox.IsChecked = state.VocalSafe;
            _writeOriginalMp3Tags = state.WriteOriginalMp3Tags;
            // _analyzer can be null here, but the field still carries the restored value.
            if (_analyzer is not null) _analyzer.WriteOriginalMp3Tags = _writeOriginalMp3Tags;
            _stemSeparationEnabled = state.Version >= 8 ? state.StemSeparationEnabled : true; // Files before v8 have no stem separation choice; enabled is the default.
            if (state.Version >= 7)
            {
                // A missing or unknown strength name falls back to Gentle instead of throwing. The
                // name is matched without regard to case.
                _autoEqStrength = Enum.TryParse<AutoEqStrength>(state.AutoEqStrength, true, out var storedStrength) ? storedStrength : AutoEqStrength.Gentle;
                // Stored values outside 1–5 dB of correction or 0.5–4 s of transition are pulled
                // to the nearest limit.
                _autoEqMaxCorrectionDb = Math.Clamp(state.AutoEqMaxCorrectionDb, 1, 5);
                _autoEqOnlyProblemTracks = state.AutoEqOnlyProblemTracks;
                _autoEqTransitionSeconds = Math.Clamp(state.AutoEqTransitionSeconds, 0.5, 4);
                AutoEqCheckBox.IsChecked = state.AutoEq;
            }
            else { _autoEqStrength = AutoEqStrength.Gentle; _autoEqMaxCorrectionDb = 3; _autoEqOnlyProblemTracks = true; _autoEqTransitionSeconds = 1.5; AutoEqCheckBox.IsChecked = false; } // v6 files predate AutoEQ; turn it off rather than applying a setting the user did not enable
            // The sliders are set first and the engine is then fed the slider values, so UI and
            // audio agree even when a stored value was clamped. For example, a stored crossfader
            // of 1.7 becomes 1.
            CrossfaderSlider.Value = Math.Clamp(state.Mixer.Crossfader, -1, 1);
            HeadphonesGainSlider.Value = Math.Clamp(state.Mixer.MonitorGain, 0, 1.5);
            _audio.SetCrossfader(CrossfaderSlider.Value);
            _audio.SetHeadphonesGain(HeadphonesGainSlider.Value);

            // The decks are restored one after the other, so deck B starts loading only after deck
            // A has finished.
            await RestoreDeckStateAsync(DeckId.A, state.DeckA);
            await RestoreDeckStateAsync(DeckId.B, state.DeckB);

            DrumBridgeCheckBox.IsChecked = state.DrumBridge;
            ApplyDrumBridgeSelection(showStatus: false);

            StatusText.Text = $"Letzter Player-Stand wiederhergestellt · Playlist A: {DeckAPlaylist.Count} · Playlist B: {DeckBPlaylist.Count}."; }
        finally
        {
            _restoringPlayerState = false;
        }
    }

    private void RestorePlaylist(ObservableCollection<DeckPlaylistItem> target, IEnumerable<PlaylistItemState>? items, HashSet<Guid> usedTrackIds)
    {
        if (items is null)
            return;

        foreach (var item in items)
        {
            // A track shown as recently played is no longer restored into a playlist, and
            // must not occupy that playlist's duplicate slot.
            if (_playedTrackIds.Contains(item.TrackId) || !usedTrackIds.Add(item.TrackId))
                continue;
            var track = GetTrack(item.TrackId);
            // A track that is missing from the library or whose file is gone is skipped, so a
            // restored playlist can be shorter than the saved one. Its ID has already been taken
            // in usedTrackIds at this point.
            if (track is not null && File.Exists(track.FilePath))
                target.Add(DeckPlaylistItem.From(track, item.AiSelected, item.Score));
        }
    }

    private async Task RestoreDeckStateAsync(DeckId deck, DeckStateSnapshot? state)
    {
        if (state is null)
            return;

        var track = state.TrackId is { } id ? GetTrack(id) : null;
        if (track is not null && File.Exists(track.FilePath))
        {
            // The saved position is only applied if loading succeeded. A negative position seeks
            // to 0.
            if (await LoadTrackToDeckAsync(deck, track, autoPlay: false))
                _audio.Seek(deck, TimeSpan.FromSeconds(Math.Max(0, state.PositionSeconds)));
        }

        if (deck == DeckId.A)
        {
            // Gain is clamped to 0–1.5 and each EQ band to −24…+6 dB, so stored values outside
            // these ranges never reach the sliders or the engine.
            DeckAGainSlider.Value = Math.Clamp(state.Gain, 0, 1.5);
            DeckAKeyLock.IsChecked = state.KeyLock;
            _manualALowDb = Math.Clamp(state.LowDb, -24, 6);
            _manualAMidDb = Math.Clamp(state.MidDb, -24, 6);
            _manualAHighDb = Math.Clamp(state.HighDb, -24, 6);
        }
        else
        {
            DeckBGainSlider.Value = Math.Clamp(state.Gain, 0, 1.5);
            DeckBKeyLock.IsChecked = state.KeyLock;
            _manualBLowDb = Math.Clamp(state.LowDb, -24, 6);
            _manualBMidDb = Math.Clamp(state.MidDb, -24, 6);
            _manualBHighDb = Math.Clamp(state.HighDb, -24, 6);
        }
        _audio.SetDeckGain(deck, Math.Clamp(state.Gain, 0, 1.5));
        _audio.SetKeyLock(deck, state.KeyLock);
        // Tempo is restricted to ±16 percent; engine, deck model and slider are set together.
        var tempo = Math.Clamp(state.TempoPercent, -16, 16);
        _audio.SetTempoPercent(deck, tempo);
        (deck == DeckId.A ? _deckA : _deckB).TempoPercent = tempo;
        SetTempoSlider(deck, tempo);
        ApplyManualEqToDeck(deck);
    }

    private static void SelectComboItemByTag(ComboBox comboBox, string tag)
    {
        // The first item whose tag matches, ignoring case, is selected. If none matches, the
        // current selection stays unchanged.
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                break;
            }
        }
    }

    private void BuildLibraryFolderTree()
    {
        LibraryFolders.Clear();

        var allTracks = new LibraryFolderNode("Alle Titel", null, _tracks.Count);
        LibraryFolders.Add(allTracks);

        // The real file-system tree is built lazily. This prevents even a
        // mistake above a selected folder (for example in a private or newly
        // connected drive) from trying to descend into the entire system.
        string musicFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        // If the user's music folder is empty or does not exist, the node is left out.
        if (!string.IsNullOrWhiteSpace(musicFolder) && Directory.Exists(musicFolder))
        {
            // Every count is a full pass over _tracks, so building the tree costs one pass for
            // each root node.
            var musicNode = new LibraryFolderNode("Musik", musicFolder, CountTracksInFolder(musicFolder), loadChildren: false);
            musicNode.EnableLazyLoading();
            LibraryFolders.Add(musicNode);
        }

        // DriveInfo members such as VolumeLabel can still throw for a drive that was reported
        // ready, and the catch absorbs that.
        foreach (var drive in DriveInfo.GetDrives().Where(drive => drive.IsReady).OrderBy(drive => drive.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            try
            {
                string label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? drive.Name : $"{drive.Name}  {drive.VolumeLabel}";
                var driveNode = new LibraryFolderNode(label, drive.RootDirectory.FullName, CountTracksInFolder(drive.RootDirectory.FullName));
                driveNode.EnableLazyLoading();
                LibraryFolders.Add(driveNode);
            }
            catch
            {
                // Ignore unavailable network/optical drives; the library can still scan local folders.
            }
        }
    }

    private int CountTracksInFolder(string folder)
    {
        return GetTracksInFolder(folder).Count();
    }

    private IEnumerable<TrackMetadata> GetTracksInFolder(string folder)
    {
        string? normalized = TryNormalizeFolderPath(folder);
        if (normalized is null)
            return [];

        // This is lazy: the filter runs again on every enumeration, against _tracks as it is at
        // that moment.
        return _tracks.Where(track => IsFileInFolder(track.FilePath, normalized));
    }

    private static string? TryNormalizeFolderPath(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return null;
        try
        {
            // Trailing separators are trimmed so that "D:\Music\" and "D:\Music" compare equal. A
            // drive root such as "C:\" becomes "C:", and IsFileInFolder still matches files below
            // it through the separator it appends.
            return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            // An invalid path yields null, which GetTracksInFolder treats as a folder with no
            // tracks.
            return null;
        }
    }

    /// The folder node for a track must be the track's own directory or a folder below it.
    /// Any mistake (or a malformed legacy row) therefore excludes rather than aggregates tracks.
    private static bool IsFileInFolder(string filePath, string normalizedFolder)
    {
        try
        {
            string? directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (string.IsNullOrWhiteSpace(directory))
                return false;
            directory = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A separator is appended before the prefix test so that "D:\Music" does not match
            // "D:\Music2". Both tests ignore case.
            return directory.Equals(normalizedFolder, StringComparison.OrdinalIgnoreCase)
                || directory.StartsWith(normalizedFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// True when the folder has at least one track that is not yet complete analysed.
    private bool FolderNeedsNormalization(string folder)
    {
        // An empty folder yields false. A duration of zero or less counts as incomplete, the same
        // as a missing one.
        return GetTracksInFolder(folder).ToArray().Any(track =>
            track.AnalysisState != AnalysisState.Ready
            || track.IntegratedLufs is null
            || track.TruePeakDbtp is null
            || track.Duration is null
            || track.Duration <= TimeSpan.Zero);
    }

    private void LibraryFolderContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        var node = LibraryFolderTree.SelectedItem as LibraryFolderNode;
        bool hasRealFolder = node is { IsPlaceholder: false } && !string.IsNullOrWhiteSpace(node.FullPath) && Directory.Exists(node.FullPath);
        // A running analysis is recognised by a non-null _analysisCts.
        bool idle = _analysisCts is null;
        int trackCount = hasRealFolder ? CountTracksInFolder(node!.FullPath!) : 0;

        // The menu entry is contextual: only folders that the library knows and
        // that still have unfinished tracks can be normalised. A folder whose
        // full pass already succeeded intentionally exposes no menu item at all.
        bool canNormalize = hasRealFolder
            && trackCount > 0
            && FolderNeedsNormalization(node!.FullPath!);
        // The normalize entry is hidden when there is nothing to do, but only disabled while a
        // scan is running. The remove entry is always shown and is only disabled.
        LibraryFolderNormalizeMenuItem.Visibility = canNormalize ? Visibility.Visible : Visibility.Collapsed;
        LibraryFolderNormalizeMenuItem.IsEnabled = canNormalize && idle;

        bool canRemove = hasRealFolder && trackCount > 0 && idle;
        LibraryFolderRemoveMenuItem.IsEnabled = canRemove;
        LibraryFolderRemoveMenuItem.ToolTip = idle
            ? "Entfernt alle Titel dieses Ordners und seiner Unterordner aus Bibliothek und KI-Auswahl. Die Musikdateien bleiben unverändert."
            : "Während eines laufenden Bibliotheksscans kann kein Ordner entfernt werden.";
    }

    private void LibraryFolderTreeItem_Expanded(object sender, RoutedEventArgs e)
    {
        // Children are loaded when a node expands. The same counter is passed in, so child counts
        // follow the same folder matching.
        if (e.OriginalSource is TreeViewItem item && item.DataContext is LibraryFolderNode node)
            node.LoadFileSystemChildren(CountTracksInFolder);
    }

    // Right-click must select the item under the pointer immediately, even for an
    // already highlighted subfolder. Keyboard focus then remains on the same row.
    private void LibraryFolderTreeItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TreeViewItem item)
            return;
        item.IsSelected = true;
        item.Focus();
    }

    private async void LibraryFolderAccessCheck_Click(object sender, RoutedEventArgs e)
    {
        if (LibraryFolderTree.SelectedItem is not LibraryFolderNode node || node.IsPlaceholder || string.IsNullOrWhiteSpace(node.FullPath) || !Directory.Exists(node.FullPath))
        {
            StatusText.Text = "Bitte zuerst einen vorhandenen Musikordner auswählen.";
            return;
        }

        // Nothing is selected, analysed, written or moved; this only checks that the
        // folder can be listed before the user starts a real scan.
        StatusText.Text = "Tastatur-Zugriff auf den Musikordner wird geprüft…";
        // The listing runs on the thread pool so that a slow drive cannot block the UI. Any
        // exception becomes the returned message instead of escaping, and null means the folder is
        // accessible.
        string? inaccessibleListing = await Task.Run(() =>
        {
            try
            {
                // Asking for the first entry is enough to open the listing, so the loop stops at
                // once.
                foreach (string _ in Directory.EnumerateFiles(node.FullPath!))
                    break;

                using var child = Directory.EnumerateDirectories(node.FullPath!).GetEnumerator();
                if (child.MoveNext())
                {
                    // Reading a relative entry name proves the complete directory-listing API works.
                    _ = child.Current;
                }
                // A folder without subfolders is accessible too: its listing opened without error.
                return (string?)null;
            }
            catch (Exception ex)
            {
                return $"[{ex.GetType().Name}] {ex.Message}\nOrdner: {node.FullPath}";
            }
        });

        // Only the first line goes into the status bar. The full text, including the folder path,
        // is shown in the dialog.
        StatusText.Text = inaccessibleListing is null
            ? "Musikordner ist zugänglich ✅"
            : inaccessibleListing.Split('\n')[0];
        if (inaccessibleListing is not null)
            MessageBox.Show(this, inaccessibleListing, "Musikordner nicht zugänglich", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async void LibraryFolderNormalize_Click(object sender, RoutedEventArgs e)
    {
        if (LibraryFolderTree.SelectedItem is not LibraryFolderNode node || node.IsPlaceholder || string.IsNullOrWhiteSpace(node.FullPath) || !Directory.Exists(node.FullPath))
        {
            StatusText.Text = "Bitte zuerst einen vorhandenen Musikordner auswählen.";
            return;
        }

        if (!FolderNeedsNormalization(node.FullPath))
        {
            // This call site is normally unreachable once the context menu has
            // hidden the action. Keep the guard for defensive clarity and to make
            // the "nothing to do" state explicit if the menu is reopened late.
            StatusText.Text = $"Für {node.Name} ist keine Normalisierung mehr nötig.";
            return;
        }

        StatusText.Text = $"Normalisierung startet: {node.FullPath}";
        await AnalyzeFolderAsync(node.FullPath, inventoryMode: false, normalizationMode: true);
    }

    private async void LibraryFolderRemove_Click(object sender, RoutedEventArgs e)
    {
        if (_repository is null || LibraryFolderTree.SelectedItem is not LibraryFolderNode node
            || node.IsPlaceholder || string.IsNullOrWhiteSpace(node.FullPath) || !Directory.Exists(node.FullPath))
        {
            StatusText.Text = "Bitte zuerst einen vorhandenen Bibliotheksordner auswählen.";
            return;
        }

        // Repository deletion is intentionally disabled while a library scan is running.
        // Otherwise an in-flight update could resurrect a row that the user has just removed.
        if (_analysisCts is not null)
        {
            StatusText.Text = "Bitte den laufenden Bibliotheksscan zuerst beenden.";
            return;
        }

        // The tracks are captured before the confirmation dialog, so the count shown and the IDs
        // removed come from the same snapshot.
        var affectedTracks = GetTracksInFolder(node.FullPath).ToArray();
        if (affectedTracks.Length == 0)
        {
            StatusText.Text = $"Der Ordner {node.Name} enthält keine Titel in der Bibliothek.";
            return;
        }

        MessageBoxResult confirmation = MessageBox.Show(
            this,
            $"Sollen {affectedTracks.Length} Titel aus \"{node.FullPath}\" und allen Unterordnern aus der Bibliothek entfernt werden?\n\n" +
            "Die Titel stehen danach auch der KI, den Empfehlungen und den Playlisten nicht mehr zur Verfügung.\n" +
            "Die Musikdateien selbst werden nicht gelöscht oder verändert. Der Ordner kann später erneut analysiert werden.",
            "Ordner aus Bibliothek entfernen",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (confirmation != MessageBoxResult.OK)
            return;

        var affectedIds = affectedTracks.Select(track => track.Id).ToHashSet();
        // The IDs are marked as removed before the repository delete starts, so from this point on
        // QueueLibraryLiveUpdate drops any scan update for these tracks.
        lock (_libraryLiveUpdateSync)
        {
            foreach (var id in affectedIds)
            {
                // Remove any queued live update for the same track as well, so an in-flight
                // scan cannot resurrect a row that the user explicitly removed.
                _removedLibraryTrackIds.Add(id);
                _pendingLibraryLiveUpdates.Remove(id);
            }
        }

        CancelCoverBackfill();

        int deleted;
        try
        {
            // This uses the window's lifetime token. A cancelled delete throws and also lands in
            // the catch below, which undoes the marks.
            deleted = await _repository.DeleteFolderAsync(node.FullPath, _lifetimeCts.Token);
        }
        catch (Exception ex)
        {
            // If the delete fails, the marks are taken back so that later scans may update these
            // tracks again. After a successful delete the IDs stay blocked from live updates.
            lock (_libraryLiveUpdateSync)
            {
                foreach (var id in affectedIds)
                    _removedLibraryTrackIds.Remove(id);
            }
            StatusText.Text = $"Der Ordner konnte nicht aus der Bibliothek entfernt werden: {ex.Message}";
            MessageBox.Show(this, StatusText.Text, "Ordner entfernen", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Remove the same tracks immediately from unsaved playlists, pending wishes, and
        // cue monitoring. The deck playback engine is untouched: a loaded track remains
        // audible, but its deleted identity cannot be suggested or reloaded afterwards.
        RemovePlaylistEntries(DeckAPlaylist, affectedIds);
        RemovePlaylistEntries(DeckBPlaylist, affectedIds);
        foreach (var id in affectedIds)
            _activeWishesByTrackId.Remove(id);

        // The cue preview is stopped only when its track belongs to the removed folder.
        if (_monitorCTrackId is { } cueTrackId && affectedIds.Contains(cueTrackId))
        {
            _audio.CuePreview();
            _monitorCTrackId = null;
            MonitorCTitle.Text = "Vorschau: kein Titel";
            MonitorCTime.Text = "00:00 / 00:00";
            UpdateLibraryMonitorCState();
        }

        // Reloading makes _tracks match the repository, so the removed tracks disappear from the
        // tree counts and the filter.
        await LoadLibraryAsync();
        RefreshNextTrackRecommendations();
        // This saves the shortened playlists.
        SchedulePlayerStateSave();
        StatusText.Text = $"{deleted} Titel aus {node.Name} dauerhaft entfernt · Ordner für spätere übergeordnete Scans ausgeschlossen · Musikdateien unverändert.";
    }

    private static void RemovePlaylistEntries(ObservableCollection<DeckPlaylistItem> playlist, IReadOnlySet<Guid> trackIds)
    {
        // Walking backwards keeps RemoveAt from shifting indices that have not been visited yet.
        for (int i = playlist.Count - 1; i >= 0; i--)
        {
            if (trackIds.Contains(playlist[i].TrackId))
                playlist.RemoveAt(i);
        }
    }

    private void ApplyLibraryFolderFilter()
    {
        Library.Clear();
        IEnumerable<TrackMetadata> source = _tracks;
        if (!string.IsNullOrWhiteSpace(_selectedLibraryFolder))
        {
            string folder = _selectedLibraryFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            source = source.Where(track =>
            {
                string? directory = Path.GetDirectoryName(track.FilePath);
                if (string.IsNullOrWhiteSpace(directory))
                    return false;
                directory = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return directory.Equals(folder, StringComparison.OrdinalIgnoreCase)
                       || directory.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            });
        }

        // Rows are ordered by artist, then title. The row matching _monitorCTrackId is flagged as
        // the current cue preview.
        foreach (var track in source.OrderBy(t => t.Artist).ThenBy(t => t.Title))
            Library.Add(LibraryRow.From(track, _monitorCTrackId == track.Id));
        RefreshNextTrackRecommendations();
    }

    // Called from scan worker threads; repeated status updates for the same track are
    // merged here, and updates for removed tracks are dropped.
    private void QueueLibraryLiveUpdate(TrackMetadata track)
    {
        lock (_libraryLiveUpdateSync)
        {
            if (_removedLibraryTrackIds.Contains(track.Id))
                return;
            // Updates are keyed by track ID, so a later update replaces an earlier one that has
            // not been applied yet.
            _pendingLibraryLiveUpdates[track.Id] = track;
        }
    }

    private void ClearPendingLibraryLiveUpdates()
    {
        // Only pending updates are cleared. The set of removed IDs stays intact.
        lock (_libraryLiveUpdateSync)
            _pendingLibraryLiveUpdates.Clear();
    }
}
