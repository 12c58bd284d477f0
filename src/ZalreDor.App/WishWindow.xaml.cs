/*
 * Manages a list of requested tracks: the user finds a library track by search, picks priority and
 * timing and stores it through WishRepository, or imports every already-inventoried track whose
 * file lies under a chosen folder. The track list passed to the constructor is indexed by Id and
 * is the only source for both the search list and the folder match; the folder is never scanned on
 * disk, only the file paths of known tracks are compared against it. After each successful change
 * the grid is reloaded from the repository and WishesChanged is raised so an owner can refresh.
 * The chosen folder is kept in a text file under the work folder and restored when the window
 * loads.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using ZalreDor.Core.Models;
using ZalreDor.Library;
using Microsoft.Win32;

namespace ZalreDor.App;

public partial class WishWindow : Window
{
    private readonly WishRepository _repository;
    /// <summary>
    /// Filled once in the constructor; a later track with the same Id overwrites the earlier one,
    /// so each Id maps to exactly one track.
    /// </summary>
    private readonly Dictionary<Guid, TrackMetadata> _tracksById = new();
    private readonly string _wishFolderConfigPath;
    /// <summary>
    /// Null when no folder is chosen, when the saved path no longer exists, or when reading it
    /// failed.
    /// </summary>
    private string? _selectedWishFolder;
    /// <summary>
    /// Set for the whole run of ImportSelectedWishFolderAsync so that a second click on either
    /// folder button cannot start an overlapping import.
    /// </summary>
    private bool _folderImportRunning;

    /// <summary>
    /// Raised after wishes are added, edited or deleted here, but not after a folder import that
    /// added nothing.
    /// </summary>
    public event EventHandler? WishesChanged;

    /// <summary>
    /// Every library track, sorted by Artist then Title; FilteredTracks is rebuilt from it on each
    /// search change and is what the track combo box lists.
    /// </summary>
    public ObservableCollection<TrackChoice> Tracks { get; } = new();
    public ObservableCollection<TrackChoice> FilteredTracks { get; } = new();
    public ObservableCollection<WishRow> Wishes { get; } = new();
    /// <summary>
    /// Array order is the order shown in the combo box; only the Value of the chosen entry is
    /// passed on to the repository.
    /// </summary>
    public IReadOnlyList<Choice<WishPriority>> Priorities { get; } = new[]
    {
        new Choice<WishPriority>(WishPriority.Later, "Später"),
        new Choice<WishPriority>(WishPriority.Normal, "Normal"),
        new Choice<WishPriority>(WishPriority.High, "Hoch"),
        new Choice<WishPriority>(WishPriority.VeryHigh, "Sehr hoch")
    };
    public IReadOnlyList<Choice<WishTiming>> Timings { get; } = new[]
    {
        new Choice<WishTiming>(WishTiming.Flexible, "Flexibel"),
        new Choice<WishTiming>(WishTiming.Soon, "So bald wie möglich"),
        new Choice<WishTiming>(WishTiming.Next15Minutes, "In 15 Minuten"),
        new Choice<WishTiming>(WishTiming.Next30Minutes, "In 30 Minuten"),
        new Choice<WishTiming>(WishTiming.AtStyleSwitch, "Beim Stilwechsel")
    };

    public WishWindow(WishRepository repository, IReadOnlyList<TrackMetadata> tracks, string workFolder)
    {
        _repository = repository;
        _wishFolderConfigPath = Path.Combine(workFolder, "Config", "WishFolder.txt");
        BuildTrackIndexes(tracks);
        InitializeComponent();
        DataContext = this;
        // Sorts with the default comparer, while the folder import sorts case-insensitively, so
        // the two orders can differ.
        foreach (var track in tracks.OrderBy(t => t.Artist).ThenBy(t => t.Title))
            Tracks.Add(new TrackChoice(track.Id, $"{track.Artist} – {track.Title}"));
        // Runs after Tracks is filled so that, with an empty search box, FilteredTracks starts out
        // holding every track.
        ApplyTrackFilter();
        // The saved folder and the wish list are loaded only once the window is shown, when all
        // named controls exist.
        Loaded += async (_, _) =>
        {
            LoadSavedWishFolder();
            await LoadWishesAsync();
        };
    }

    private void BuildTrackIndexes(IEnumerable<TrackMetadata> tracks)
    {
        foreach (var track in tracks)
            _tracksById[track.Id] = track;
    }

    /// <summary>
    /// A saved path that is missing on disk, or any read error, leaves no folder selected; both
    /// branches end in UpdateWishFolderDisplay so the label and reload button match the state.
    /// </summary>
    private void LoadSavedWishFolder()
    {
        try
        {
            if (!File.Exists(_wishFolderConfigPath))
            {
                UpdateWishFolderDisplay();
                return;
            }

            var path = File.ReadAllText(_wishFolderConfigPath).Trim();
            _selectedWishFolder = Directory.Exists(path) ? path : null;
        }
        catch
        {
            _selectedWishFolder = null;
        }

        UpdateWishFolderDisplay();
    }

    /// <summary>
    /// Choosing a folder saves it and imports it straight away; the dialog opens in the current
    /// folder if it still exists, otherwise in the user's Music folder.
    /// </summary>
    private async void ChooseWishFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_folderImportRunning)
            return;

        var dialog = new OpenFolderDialog
        {
            Title = "Ordner mit Wunschtiteln auswählen",
            InitialDirectory = Directory.Exists(_selectedWishFolder)
                ? _selectedWishFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)
        };

        // ShowDialog returns bool?, so cancelling or closing gives false or null and keeps the
        // previous folder unchanged.
        if (dialog.ShowDialog(this) != true)
            return;

        _selectedWishFolder = dialog.FolderName;
        SaveWishFolder();
        UpdateWishFolderDisplay();
        await ImportSelectedWishFolderAsync();
    }

    private async void ReloadWishFolder_Click(object sender, RoutedEventArgs e)
    {
        await ImportSelectedWishFolderAsync();
    }

    /// <summary>
    /// Adds one Normal, Flexible wish for each inventoried track under the selected folder that is
    /// not already an active wish, then reports counts of added, already present and failed tracks.
    /// </summary>
    private async Task ImportSelectedWishFolderAsync()
    {
        if (_folderImportRunning)
            return;

        if (string.IsNullOrWhiteSpace(_selectedWishFolder) || !Directory.Exists(_selectedWishFolder))
        {
            MessageBox.Show(this, "Bitte zuerst einen vorhandenen Wunschordner auswählen.",
                "Gewünschte Titel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _folderImportRunning = true;
        WishFolderChooseButton.IsEnabled = false;
        WishFolderReloadButton.IsEnabled = false;

        try
        {
            StatusText.Text = "Wunschordner wird mit dem vorhandenen Inventar abgeglichen …";
            var inventoryTracks = FindInventoryTracksInFolder(_selectedWishFolder);

            if (inventoryTracks.Count == 0)
            {
                StatusText.Text = "In diesem Ordner wurden keine bereits inventarisierten Titel gefunden. Die Musikbibliothek wurde nicht verändert.";
                return;
            }

            var existingWishes = await _repository.GetActiveAsync();
            // Only active wishes are checked, so a track whose wish is no longer active gets a new
            // wish.
            var existingTrackIds = existingWishes.Select(wish => wish.TrackId).ToHashSet();
            var added = 0;
            var alreadyPresent = 0;
            var failed = 0;
            // Trailing separators are trimmed so that a path like "D:\Music\Party\" yields "Party"
            // for the note; if no name part is left, as for a drive root, the full path is used
            // instead.
            var folderName = Path.GetFileName(_selectedWishFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(folderName))
                folderName = _selectedWishFolder;

            foreach (var track in inventoryTracks)
            {
                // HashSet.Add returns false for an Id already present; on success it also records
                // the Id, so a repeated Id later in the list counts as already present.
                if (!existingTrackIds.Add(track.Id))
                {
                    alreadyPresent++;
                    continue;
                }

                // A failing track is only counted, so one bad entry does not stop the rest of the
                // import.
                try
                {
                    await _repository.AddOrVoteAsync(
                        track,
                        requestedBy: "Wunschordner",
                        priority: WishPriority.Normal,
                        timing: WishTiming.Flexible,
                        note: $"Automatisch aus: {folderName}");
                    added++;
                }
                catch
                {
                    failed++;
                }
            }

            // LoadWishesAsync writes its own status text, so the import summary below has to be
            // set after it.
            await LoadWishesAsync();
            if (added > 0)
                WishesChanged?.Invoke(this, EventArgs.Empty);

            // Example status: 12 tracks found, 3 already active, 1 failing, gives "8 neue Titel ·
            // 3 bereits vorhanden · 1 …".
            StatusText.Text = failed == 0
                ? $"Wunschordner übernommen: {added} neue Titel · {alreadyPresent} bereits vorhanden."
                : $"Wunschordner übernommen: {added} neue Titel · {alreadyPresent} bereits vorhanden · {failed} konnten nicht eingetragen werden.";
        }
        catch (Exception exception)
        {
            StatusText.Text = "Der Wunschordner konnte nicht übernommen werden: " + exception.Message;
            MessageBox.Show(this, "Der Wunschordner konnte nicht übernommen werden.\n\n" + exception.Message,
                "Gewünschte Titel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The reload button is enabled again only if the folder still exists, matching
            // UpdateWishFolderDisplay.
            _folderImportRunning = false;
            WishFolderChooseButton.IsEnabled = true;
            WishFolderReloadButton.IsEnabled = !string.IsNullOrWhiteSpace(_selectedWishFolder) && Directory.Exists(_selectedWishFolder);
        }
    }

    /// <summary>
    /// Returns the known tracks whose file sits in the folder or any subfolder, one per Id, sorted
    /// by artist then title ignoring case, which is also the order in which wishes are added; an
    /// unusable folder path gives an empty result.
    /// </summary>
    private IReadOnlyList<TrackMetadata> FindInventoryTracksInFolder(string folder)
    {
        var normalizedFolder = TryNormalizeDirectory(folder);
        if (normalizedFolder == null)
            return Array.Empty<TrackMetadata>();

        return _tracksById.Values
            .Where(track => IsTrackInFolder(track.FilePath, normalizedFolder))
            .GroupBy(track => track.Id)
            .Select(group => group.First())
            .OrderBy(track => track.Artist, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(track => track.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Example with folder "D:\Music": "D:\Music\a.mp3" matches because its directory is equal,
    /// "D:\Music\Rock\b.mp3" matches through the prefix "D:\Music\", and "D:\Music2\c.mp3" does
    /// not, because the appended separator prevents a match on part of a name. Case is ignored, and
    /// a path that GetFullPath rejects counts as not in the folder.
    /// </summary>
    private static bool IsTrackInFolder(string? filePath, string normalizedFolder)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return false;

        try
        {
            // A relative file path is resolved against the process's current directory before
            // comparing.
            var trackDirectory = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (string.IsNullOrWhiteSpace(trackDirectory))
                return false;

            var normalizedTrackDirectory = trackDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(normalizedTrackDirectory, normalizedFolder, StringComparison.OrdinalIgnoreCase)
                || normalizedTrackDirectory.StartsWith(normalizedFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removing trailing separators makes "D:\Music\" and "D:\Music" compare the same; a root such
    /// as "D:\" becomes "D:", which the prefix check in IsTrackInFolder still handles because it
    /// appends the separator again.
    /// </summary>
    private static string? TryNormalizeDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the Config folder if needed; if writing fails the error is swallowed, so the folder
    /// is still used in this session but not remembered.
    /// </summary>
    private void SaveWishFolder()
    {
        if (string.IsNullOrWhiteSpace(_selectedWishFolder))
            return;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_wishFolderConfigPath)!);
            File.WriteAllText(_wishFolderConfigPath, _selectedWishFolder);
        }
        catch
        {
        }
    }

    private void UpdateWishFolderDisplay()
    {
        // Does nothing while the named controls are not created yet.
        if (WishFolderPathText == null)
            return;

        WishFolderPathText.Text = string.IsNullOrWhiteSpace(_selectedWishFolder)
            ? "Noch kein Wunschordner ausgewählt"
            : _selectedWishFolder;
        WishFolderReloadButton.IsEnabled = !string.IsNullOrWhiteSpace(_selectedWishFolder) && Directory.Exists(_selectedWishFolder);
    }

    /// <summary>
    /// Selects the track in the UI by writing its display name into the search box, filtering and
    /// selecting it, then adds it exactly like the add button, so the current requester, priority,
    /// timing and note fields apply. An Id that is unknown or not in Tracks is ignored.
    /// </summary>
    public async Task AddTrackAsync(Guid trackId)
    {
        if (!_tracksById.TryGetValue(trackId, out _))
            return;

        var choice = Tracks.FirstOrDefault(t => t.Id == trackId);
        if (choice == null)
            return;

        TrackSearchText.Text = choice.DisplayName;
        ApplyTrackFilter();
        TrackCombo.SelectedItem = FilteredTracks.FirstOrDefault(t => t.Id == trackId);
        await AddSelectedTrackAsync();
    }

    private void TrackSearchText_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyTrackFilter();
    }

    /// <summary>
    /// Rebuilds FilteredTracks from Tracks by case-insensitive substring match on the display name;
    /// the null checks cover calls made before the controls exist. A previous selection is restored
    /// only if it survives the filter, so selecting "A – B" and then typing "xyz" leaves nothing
    /// selected.
    /// </summary>
    private void ApplyTrackFilter()
    {
        if (FilteredTracks == null)
            return;

        var query = TrackSearchText?.Text?.Trim() ?? string.Empty;
        var selectedId = (TrackCombo?.SelectedItem as TrackChoice)?.Id;

        FilteredTracks.Clear();
        foreach (var choice in Tracks.Where(choice =>
                     string.IsNullOrWhiteSpace(query)
                     || choice.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
        {
            FilteredTracks.Add(choice);
        }

        if (selectedId.HasValue && TrackCombo != null)
            TrackCombo.SelectedItem = FilteredTracks.FirstOrDefault(choice => choice.Id == selectedId.Value);
    }

    private async void AddWish_Click(object sender, RoutedEventArgs e) => await AddSelectedTrackAsync();

    private async Task AddSelectedTrackAsync()
    {
        // Requires a combo selection that is still a known track; otherwise the user is asked to
        // pick one and nothing is stored.
        if (TrackCombo.SelectedItem is not TrackChoice choice || !_tracksById.TryGetValue(choice.Id, out var track))
        {
            MessageBox.Show(this, "Bitte zuerst einen Titel aus der Bibliothek auswählen.", "Gewünschte Titel");
            return;
        }

        // A priority or timing with no selection falls back to Normal or Flexible.
        var priority = (PriorityCombo.SelectedItem as Choice<WishPriority>)?.Value ?? WishPriority.Normal;
        var timing = (TimingCombo.SelectedItem as Choice<WishTiming>)?.Value ?? WishTiming.Flexible;

        try
        {
            // The repository either creates a wish or adds a vote to an existing one; a Votes
            // count above 1 in the result is shown as a repeated request.
            var result = await _repository.AddOrVoteAsync(track, RequestedByText.Text, priority, timing, NoteText.Text);
            await LoadWishesAsync();
            StatusText.Text = result.Votes > 1 ? $"Mehrfachwunsch erkannt: {result.Artist} – {result.Title} ({result.Votes} Wünsche)" : "Wunsch eingetragen: " + result.Artist + " – " + result.Title;
            // Track, search and note are reset for the next entry, while requester, priority and
            // timing stay as they were.
            TrackCombo.SelectedItem = null;
            TrackSearchText.Clear();
            NoteText.Clear();
            WishesChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            StatusText.Text = "Wunsch konnte nicht gespeichert werden: " + exception.Message;
            MessageBox.Show(this, "Der Wunsch konnte nicht gespeichert werden.\n\n" + exception.Message,
                "Gewünschte Titel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Loads wishes in every status, unlike the import, which checks only active ones, and replaces
    /// the status line with the entry count.
    /// </summary>
    private async Task LoadWishesAsync()
    {
        Wishes.Clear();
        foreach (var wish in await _repository.GetAllAsync())
            Wishes.Add(WishRow.From(wish));
        StatusText.Text = $"{Wishes.Count} Einträge · Mehrfachwünsche erhöhen automatisch die Priorität innerhalb derselben Stufe.";
    }

    private WishRow? Selected => WishGrid.SelectedItem as WishRow;

    /// <summary>
    /// Priority editing is enabled only with a selected row, and the combo is preset to that row's
    /// current priority.
    /// </summary>
    private void WishGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var selected = Selected;
        var hasSelection = selected != null;
        SelectedPriorityCombo.IsEnabled = hasSelection;
        ApplyPriorityButton.IsEnabled = hasSelection;
        SelectedPriorityCombo.SelectedItem = hasSelection
            ? Priorities.FirstOrDefault(choice => choice.Value == selected!.PriorityValue)
            : null;
    }

    /// <summary>
    /// Needs both a selected row and a chosen priority, otherwise does nothing.
    /// </summary>
    private async void ChangePriority_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row || SelectedPriorityCombo.SelectedItem is not Choice<WishPriority> priority)
            return;

        try
        {
            await _repository.UpdatePriorityAsync(row.Id, priority.Value);
            await LoadWishesAsync();
            // Reloading creates new WishRow objects, so the row is found again by Id and
            // reselected; without this the selection would be lost after each change.
            var refreshedRow = Wishes.FirstOrDefault(wish => wish.Id == row.Id);
            if (refreshedRow != null)
                WishGrid.SelectedItem = refreshedRow;
            StatusText.Text = $"Priorität geändert: {row.Artist} – {row.Title} → {priority.Label}";
            WishesChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            StatusText.Text = "Priorität konnte nicht gespeichert werden: " + exception.Message;
            MessageBox.Show(this, "Die Priorität konnte nicht gespeichert werden.\n\n" + exception.Message,
                "Gewünschte Titel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Shared by the four mark buttons; does nothing without a selected row.
    /// </summary>
    private async Task SetStatusAsync(WishStatus status)
    {
        if (Selected is not { } row)
            return;

        await _repository.UpdateStatusAsync(row.Id, status);
        await LoadWishesAsync();
        WishesChanged?.Invoke(this, EventArgs.Empty);
    }

    private async void MarkPlanned_Click(object sender, RoutedEventArgs e) => await SetStatusAsync(WishStatus.Planned);
    private async void MarkPlaying_Click(object sender, RoutedEventArgs e) => await SetStatusAsync(WishStatus.Playing);
    private async void MarkPlayed_Click(object sender, RoutedEventArgs e) => await SetStatusAsync(WishStatus.Played);
    private async void MarkSkipped_Click(object sender, RoutedEventArgs e) => await SetStatusAsync(WishStatus.Skipped);

    private async void DeleteWish_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row)
            return;
        // Deleting asks for confirmation first; any answer other than Yes leaves the wish in
        // place.
        var result = MessageBox.Show(this, $"Wunsch '{row.Artist} – {row.Title}' entfernen?", "Gewünschte Titel", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
            return;
        await _repository.DeleteAsync(row.Id);
        await LoadWishesAsync();
        WishesChanged?.Invoke(this, EventArgs.Empty);
    }

    private async void ClearAllWishes_Click(object sender, RoutedEventArgs e)
    {
        // The count comes from the loaded grid, while the message after deletion shows the count
        // the repository reports.
        if (Wishes.Count == 0)
        {
            StatusText.Text = "Die Wunschliste ist bereits leer.";
            return;
        }

        var result = MessageBox.Show(this,
            $"Wirklich alle {Wishes.Count} Einträge der Wunschliste löschen?",
            "Gewünschte Titel",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
            return;

        var deleted = await _repository.DeleteAllAsync();
        await LoadWishesAsync();
        StatusText.Text = $"Wunschliste geleert: {deleted} Einträge wurden gelöscht.";
        WishesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only drags carrying the custom track-id format get a copy cursor; Handled stops WPF from
        // replacing the chosen effect.
        e.Effects = e.Data.GetDataPresent("ZalreDorTrackId") ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        // The dropped data must be a Guid string; anything else is ignored.
        var raw = e.Data.GetData("ZalreDorTrackId") as string;
        if (raw != null && Guid.TryParse(raw, out var trackId))
            await AddTrackAsync(trackId);
    }

    public sealed record TrackChoice(Guid Id, string DisplayName);
    public sealed record Choice<T>(T Value, string Label)
    {
        /// <summary>
        /// Returning Label lets combo boxes without a display template show the readable text.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Flattened display row for the grid; Priority holds the label text and PriorityValue the
    /// enum, which is used to preset the priority combo.
    /// </summary>
    public sealed record WishRow(Guid Id, string Title, string Artist, string RequestedBy, string Priority, WishPriority PriorityValue, string Timing, int Votes, string Compatibility, string Status, string Note)
    {
        /// <summary>
        /// Null requester or note becomes "—", a missing compatibility score becomes "noch offen",
        /// and a score is shown without decimals, so 87.6 gives "88 %".
        /// </summary>
        public static WishRow From(TrackWish wish) => new(wish.Id, wish.Title, wish.Artist, wish.RequestedBy ?? "—", Friendly(wish.Priority), wish.Priority, Friendly(wish.Timing), wish.Votes, wish.CompatibilityScore is { } score ? $"{score:0} %" : "noch offen", Friendly(wish.Status), wish.Note ?? "—");
        /// <summary>
        /// Matches on the enum member name as a string, so one table serves priority, timing and
        /// status values; any name not listed is shown as it is.
        /// </summary>
        private static string Friendly(object value) => value.ToString() switch
        {
            "VeryHigh" => "Sehr hoch",
            "High" => "Hoch",
            "Normal" => "Normal",
            "Later" => "Später",
            "Flexible" => "Flexibel",
            "Soon" => "Bald",
            "Next15Minutes" => "In 15 Min.",
            "Next30Minutes" => "In 30 Min.",
            "AtStyleSwitch" => "Beim Stilwechsel",
            "Waiting" => "Wartet",
            "Suitable" => "Geeignet",
            "BridgeRequired" => "Brückentitel nötig",
            "Planned" => "Geplant",
            "Preparing" => "Wird vorbereitet",
            "Playing" => "Wird gespielt",
            "Played" => "Gespielt",
            "Skipped" => "Übersprungen",
            "NotFound" => "Nicht gefunden",
            _ => value.ToString() ?? "—"
        };
    }
}
