/*
 * Builds and maintains the two per-deck playlists and the next-track suggestion list, choosing
 * tracks by score, style match, listener wishes and artist variety. Both the AI fill and the
 * suggestion list share one path: a reference track is picked from the deck state, already queued,
 * loaded and played tracks are excluded, and SelectDiverseAiCandidates ranks what is left. Shared
 * state includes the two playlists, _playedTrackIds, _recentPlayedArtistKeys and
 * _activeWishesByTrackId, which RefreshActiveWishesAsync reloads before each fill so that wish
 * bonuses and labels are current. Wish entries chosen for a playlist are moved to Planned in the
 * wish repository.
 */
using ZalreDor.Analysis;
using ZalreDor.Audio.Engine;
using ZalreDor.Core.Models;
using ZalreDor.Decks;
using ZalreDor.Library;
using ZalreDor.Mixer;
using ZalreDor.Remix;
using ZalreDor.Recording;
using ZalreDor.Stems;
using ZalreDor.Visuals;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZalreDor.App;

public partial class MainWindow : Window
{
    private async Task<bool> LoadPlaylistItemAsync(DeckId deck, DeckPlaylistItem item, bool autoPlay, bool preferStems = false)
    {
        // A track id that no longer resolves leaves the item in the playlist and reports failure.
        var track = GetTrack(item.TrackId);
        if (track == null)
            return false;

        var loaded = await LoadTrackToDeckAsync(deck, track, autoPlay, preferStems, aiSelected: item.AiSelected);
        if (!loaded)
            return false;

        // The item is removed only after a successful load, so a failed load keeps it queued for
        // another try.
        var playlist = deck == DeckId.A ? DeckAPlaylist : DeckBPlaylist;
        playlist.Remove(item);
        return true;
    }

    private async void PlaylistLoadNext_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not string value)
            return;

        // Any tag other than "A" selects deck B.
        var deck = value == "A" ? DeckId.A : DeckId.B;
        var playlist = deck == DeckId.A ? DeckAPlaylist : DeckBPlaylist;
        if (playlist.Count == 0)
        {
            StatusText.Text = $"Playlist {deck} ist leer.";
            return;
        }

        // Loads the head of the playlist without starting playback; the returned success flag is
        // not used here.
        await LoadPlaylistItemAsync(deck, playlist[0], autoPlay: false);
    }

    private void PlaylistRemove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not string value)
            return;

        var deck = value == "A" ? DeckId.A : DeckId.B;
        // The list box is found by name, so the selection is read from the control that belongs to
        // the tagged deck.
        var listName = value == "A" ? "DeckAPlaylistList" : "DeckBPlaylistList";
        if (FindName(listName) is not ListBox list)
            return;

        var playlist = deck == DeckId.A ? DeckAPlaylist : DeckBPlaylist;
        if (list.SelectedItem is DeckPlaylistItem selected)
            playlist.Remove(selected);
    }

    private void PlaylistClear_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not string value)
            return;

        var deck = value == "A" ? DeckId.A : DeckId.B;
        var playlist = deck == DeckId.A ? DeckAPlaylist : DeckBPlaylist;
        playlist.Clear();
    }

    private async void PlaylistAiFill_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not string value)
            return;

        var deck = value == "A" ? DeckId.A : DeckId.B;
        // Wishes are reloaded first so that new votes already count in scoring and in the wish
        // labels.
        await RefreshActiveWishesAsync();
        var added = await FillAiPlaylistAsync(deck, AiPlaylistTargetCount);
        StatusText.Text = added == 0
            ? $"Für Playlist {deck} wurden keine weiteren ungespielten Titel gefunden."
            : $"KI hat Playlist {deck} mit {added} passenden Titeln ergänzt · Wünsche wurden bevorzugt.";
    }

    /// <summary>
    /// Fills deck A before deck B; because each fill excludes tracks queued on both playlists, B
    /// only receives tracks that A did not take.
    /// </summary>
    private async Task FillAiPlaylistsAsync(int targetCount)
    {
        await RefreshActiveWishesAsync();
        await FillAiPlaylistAsync(DeckId.A, targetCount);
        await FillAiPlaylistAsync(DeckId.B, targetCount);
        QueueAiStemWarmup();
    }

    private async Task<int> FillAiPlaylistAsync(DeckId deck, int targetCount)
    {
        var playlist = deck == DeckId.A ? DeckAPlaylist : DeckBPlaylist;
        // Only the shortfall is requested. Example: a target of 10 with 7 queued asks for 3; a
        // playlist already at or above the target returns 0 with no changes.
        var needed = Math.Max(0, targetCount - playlist.Count);
        if (needed == 0)
            return 0;

        // Without a playing or loaded reference track, the deck's own track is used, which may
        // also be null.
        var current = GetRecommendationReferenceTrack() ?? (deck == DeckId.A ? _deckA.Track : _deckB.Track);
        // Tracks queued on either deck, already played or loaded on a deck are never offered
        // again.
        var excluded = DeckAPlaylist.Select(item => item.TrackId)
            .Concat(DeckBPlaylist.Select(item => item.TrackId))
            .Concat(_playedTrackIds)
            .ToHashSet();

        if (_deckA.Track != null)
            excluded.Add(_deckA.Track.Id);
        if (_deckB.Track != null)
            excluded.Add(_deckB.Track.Id);

        var candidates = SelectDiverseAiCandidates(
            current,
            GetAiCandidatePool().Where(track => IsAiSelectableTrack(track) && !excluded.Contains(track.Id)),
            needed);

        foreach (var candidate in candidates)
        {
            playlist.Add(CreateAiPlaylistItem(candidate.Track, candidate.Score));
            excluded.Add(candidate.Track.Id);
            // Only wish tracks are marked as planned; the call refreshes the wish table again
            // after each status update.
            if (_activeWishesByTrackId.ContainsKey(candidate.Track.Id))
                await MarkWishPlannedAsync(candidate.Track.Id);
        }

        return candidates.Count;
    }

    /// <summary>
    /// Wish tracks are added even when they lie outside the selected folder, so wishes can always
    /// be chosen.
    /// </summary>
    private IEnumerable<TrackMetadata> GetAiCandidatePool()
    {
        var selectedFolderTracks = GetTracksFromSelectedFolder();
        var wishTracks = _activeWishesByTrackId.Keys
            .Select(GetTrack)
            .Where(track => track != null)
            .Cast<TrackMetadata>();

        return selectedFolderTracks
            .Concat(wishTracks)
            .DistinctBy(track => track.Id);
    }

    /// <summary>
    /// The score adds the playlist match, the active style bonus and any wish bonus, then subtracts
    /// the analysis penalty. Example: 50 + 10 + 45 = 105 is clamped to 99.
    /// </summary>
    private double CalculateAiCandidateScore(TrackMetadata current, TrackMetadata candidate)
    {
        var score = CalculatePlaylistScore(current, candidate);
        score += CalculateActiveStyleScore(current, candidate);

        if (_activeWishesByTrackId.TryGetValue(candidate.Id, out var wish))
            score += GetWishPriorityScore(wish);

        // Unanalysed tracks lose 12 points, tracks with only tempo lose 4, and
        // tracks with full structure lose nothing. Example: a raw score of 60 for a track with
        // tempo only becomes 56. The clamp keeps the result in 0..99.
        score -= candidate.AnalysisState switch
        {
            AnalysisState.Ready => 0,
            AnalysisState.NeedsReview => 4,
            _ => 12
        };

        return Math.Clamp(score, 0.0, 99.0);
    }

    private DeckPlaylistItem CreateAiPlaylistItem(TrackMetadata track, double score)
    {
        // The item is a record, so the wish display text is set on a copy made with a with
        // expression.
        var item = DeckPlaylistItem.From(track, aiSelected: true, score);
        return _activeWishesByTrackId.TryGetValue(track.Id, out var wish)
            ? item with { Display = $"♥ WUNSCH ×{wish.Votes} · {track.Artist} – {track.Title}" }
            : item;
    }

    /// <summary>
    /// Repository failures are swallowed so that one failed status update does not stop the
    /// playlist fill.
    /// </summary>
    private async Task MarkWishPlannedAsync(Guid trackId)
    {
        if (_wishRepository == null || !_activeWishesByTrackId.ContainsKey(trackId))
            return;
        try
        {
            await _wishRepository.UpdateStatusByTrackIdAsync(trackId, WishStatus.Planned);
            await RefreshActiveWishesAsync();
        }
        catch { }
    }

    /// <summary>
    /// Same flow as MarkWishPlannedAsync, but sets the wish to Playing.
    /// </summary>
    private async Task MarkWishPlayingAsync(Guid trackId)
    {
        if (_wishRepository == null || !_activeWishesByTrackId.ContainsKey(trackId))
            return;
        try
        {
            await _wishRepository.UpdateStatusByTrackIdAsync(trackId, WishStatus.Playing);
            await RefreshActiveWishesAsync();
        }
        catch { }
    }

    /// <summary>
    /// With no folder chosen, or when no track lies under it, the whole library is returned, so the
    /// pool is empty only if the library is empty.
    /// </summary>
    private IEnumerable<TrackMetadata> GetTracksFromSelectedFolder()
    {
        if (string.IsNullOrWhiteSpace(_selectedLibraryFolder))
            return _tracks;

        // Trailing separators are removed from both sides so that "C:\Music\" and "C:\Music"
        // compare equal.
        var folder = _selectedLibraryFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var matchingTracks = _tracks
            .Where(track =>
            {
                var directory = Path.GetDirectoryName(track.FilePath);
                if (string.IsNullOrWhiteSpace(directory))
                    return false;

                directory = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Requiring a separator after the folder name keeps "C:\Music2" from matching the
                // folder "C:\Music", while subfolders still match.
                return directory.Equals(folder, StringComparison.OrdinalIgnoreCase)
                    || directory.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            })
            .ToArray();

        return matchingTracks.Length == 0 ? _tracks : matchingTracks;
    }

    private static bool IsAiSelectableTrack(TrackMetadata track)
    {
        // File.Exists checks the disk for each candidate, so tracks whose file was moved or
        // deleted are left out.
        return track.AnalysisState != AnalysisState.Failed
            && !string.IsNullOrWhiteSpace(track.FilePath)
            && File.Exists(track.FilePath);
    }

    /// <summary>
    /// Follows the same order as the analysis penalty; it only decides ties where style match, wish
    /// and score are equal.
    /// </summary>
    private static int GetAiAnalysisRank(TrackMetadata track)
    {
        return track.AnalysisState switch
        {
            AnalysisState.Ready => 0,
            AnalysisState.NeedsReview => 1,
            _ => 2
        };
    }

    /// <summary>
    /// Picks up to count tracks one at a time. Each round filters the remaining pool in up to three
    /// steps, orders it and takes the best track. The loop ends when count is reached or the pool
    /// is empty, so fewer tracks may be returned.
    /// </summary>
    private List<AiCandidateRank> SelectDiverseAiCandidates(TrackMetadata? current, IEnumerable<TrackMetadata> tracks, int count)
    {
        if (count <= 0)
            return [];

        // Die Wichtung folgt dem Playlist-Score; danach wird pro Künstler
        // bevorzugt nur ein Titel ausgewählt und zuletzt gespielte Künstler
        // werden gemieden, solange noch Alternativen im Pool liegen.
        var ranked = tracks
            .DistinctBy(track => track.Id)
            .Select(track => new AiCandidateRank(
                track,
                CalculateAiCandidateScore(current!, track),
                MatchesActiveStyleProfile(current, track),
                _activeWishesByTrackId.ContainsKey(track.Id),
                GetAiAnalysisRank(track),
                GetAiSelectionTieBreaker(track)))
            .ToList();

        var blockedArtists = GetCurrentAiArtistBlocklist(current);
        var selectedArtists = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var selected = new List<AiCandidateRank>(Math.Min(count, ranked.Count));

        while (selected.Count < count && ranked.Count > 0)
        {
            // First step: no artist already chosen in this run, and no blocked artist unless the
            // track is a wish.
            var available = ranked
                .Where(candidate => !selectedArtists.Contains(GetArtistKey(candidate.Track))
                    && (!blockedArtists.Contains(GetArtistKey(candidate.Track)) || candidate.IsWish))
                .ToList();

            if (available.Count == 0)
            {
                // Second step: the blocklist is dropped, but each artist is still chosen only once
                // per run.
                available = ranked
                    .Where(candidate => !selectedArtists.Contains(GetArtistKey(candidate.Track)))
                    .ToList();
            }

            if (available.Count == 0)
                available = ranked;

            // A style match outranks a wish, and a wish outranks a higher score; analysis rank and
            // the tie-breaker settle the remaining ties.
            var next = available
                .OrderByDescending(candidate => candidate.StyleMatch)
                .ThenByDescending(candidate => candidate.IsWish)
                .ThenByDescending(candidate => candidate.Score)
                .ThenBy(candidate => candidate.AnalysisRank)
                .ThenBy(candidate => candidate.TieBreaker)
                .First();

            selected.Add(next);
            ranked.Remove(next);
            selectedArtists.Add(GetArtistKey(next.Track));
        }

        return selected;
    }

    /// <summary>
    /// Blocks artists heard recently, the reference track's artist, both loaded artists and every
    /// artist already queued on either playlist.
    /// </summary>
    private HashSet<string> GetCurrentAiArtistBlocklist(TrackMetadata? current)
    {
        var blocked = new HashSet<string>(_recentPlayedArtistKeys, StringComparer.OrdinalIgnoreCase);

        if (current != null)
            blocked.Add(GetArtistKey(current));

        if (_deckA.Track != null)
            blocked.Add(GetArtistKey(_deckA.Track));

        if (_deckB.Track != null)
            blocked.Add(GetArtistKey(_deckB.Track));

        foreach (var item in DeckAPlaylist.Concat(DeckBPlaylist))
        {
            var track = GetTrack(item.TrackId);
            if (track != null)
                blocked.Add(GetArtistKey(track));
        }

        return blocked;
    }

    /// <summary>
    /// Builds a comparison key for the main artist. Example: "Foo Bar feat. Baz" is cut at the
    /// first listed separator to "Foo Bar" and becomes "foobar".
    /// </summary>
    private static string GetArtistKey(TrackMetadata track)
    {
        var value = track.Artist?.Trim();
        // Tracks without an artist receive a key unique to the track id, so unknown artists never
        // block each other.
        if (string.IsNullOrWhiteSpace(value))
            return "unbekannt-" + track.Id.ToString("N");

        foreach (var separator in new[] { " feat. ", " featuring ", " ft. " })
        {
            var index = value.IndexOf(separator, StringComparison.OrdinalIgnoreCase);
            // A separator at index 0 is ignored, so an artist string that starts with it is not
            // cut to nothing.
            if (index > 0)
            {
                value = value[..index];
                break;
            }
        }

        // Only letters and digits are kept, so "A-Ha" and "a ha" give the same key "aha"; a name
        // made only of symbols falls back to the track-id key.
        var key = new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return string.IsNullOrWhiteSpace(key)
            ? "unbekannt-" + track.Id.ToString("N")
            : key;
    }

    private int GetAiSelectionTieBreaker(TrackMetadata track)
    {
        // Bei gleichem Score soll die Aufnahme in die Playlist abwechslungsreich
        // verteilt sein, ohne dabei am Anfang der Bibliothek zu bleiben.
        return HashCode.Combine(track.Id, _playedTrackIds.Count, _automaticStyleSequence);
    }

    /// <summary>
    /// Keeps a most-recent-first list with no duplicates. Example with a window of 3: [b, c, d] and
    /// playing c gives [c, b, d]; playing e then gives [e, c, b, d], trimmed to [e, c, b].
    /// </summary>
    private void RememberPlayedArtist(TrackMetadata track)
    {
        var key = GetArtistKey(track);
        _recentPlayedArtistKeys.RemoveAll(value => string.Equals(value, key, StringComparison.OrdinalIgnoreCase));
        _recentPlayedArtistKeys.Insert(0, key);
        if (_recentPlayedArtistKeys.Count > RecentArtistDiversityWindow)
            _recentPlayedArtistKeys.RemoveRange(RecentArtistDiversityWindow, _recentPlayedArtistKeys.Count - RecentArtistDiversityWindow);
    }

    private async Task RebuildAiPlaylistsForLibraryGrowthAsync()
    {
        // Skipped while AI play is off or while another library or style rebuild is running, so
        // two rebuilds never edit the playlists at once.
        if (!_aiPlayEnabled || _libraryPlaylistRefreshRunning || _stylePlaylistRefreshRunning)
            return;

        _libraryPlaylistRefreshRunning = true;
        try
        {
            // Beim Hinzufügen neuer Titel werden bestehende KI-Vorschläge neu
            // sortiert, um sofort Abwechslung aus dem gesamten erweiterten Pool
            // zu erreichen. Von Hand hinzugefügte Titel bleiben unverändert.
            RemoveAiGeneratedItems(DeckAPlaylist);
            RemoveAiGeneratedItems(DeckBPlaylist);

            await FillAiPlaylistsAsync(AiPlaylistTargetCount);
            RefreshNextTrackRecommendations();
            SchedulePlayerStateSave();
        }
        finally
        {
            // Resetting in finally lets later rebuilds run even if filling the playlists throws.
            _libraryPlaylistRefreshRunning = false;
        }
    }

    /// <summary>
    /// When both decks play, the crossfader decides: a value at or below 0 picks deck A. When
    /// neither plays, the loaded track of A, then B, is used; with no loaded track the result is
    /// null.
    /// </summary>
    private TrackMetadata? GetRecommendationReferenceTrack()
    {
        var deckAPlaying = _audio.IsPlaying(DeckId.A);
        var deckBPlaying = _audio.IsPlaying(DeckId.B);

        if (deckAPlaying && !deckBPlaying)
            return _deckA.Track;

        if (deckBPlaying && !deckAPlaying)
            return _deckB.Track;

        if (deckAPlaying && deckBPlaying)
            return CrossfaderSlider.Value <= 0 ? _deckA.Track : _deckB.Track;

        return _deckA.Track ?? _deckB.Track;
    }

    private void RefreshNextTrackRecommendations()
    {
        // Does nothing before the window has loaded.
        if (!IsLoaded)
            return;

        // The list is rebuilt from scratch each time instead of being updated in place.
        NextTrackRecommendations.Clear();

        var current = GetRecommendationReferenceTrack();
        var excluded = DeckAPlaylist.Select(item => item.TrackId)
            .Concat(DeckBPlaylist.Select(item => item.TrackId))
            .Concat(_playedTrackIds)
            .ToHashSet();

        if (_deckA.Track != null)
            excluded.Add(_deckA.Track.Id);

        if (_deckB.Track != null)
            excluded.Add(_deckB.Track.Id);

        var candidates = SelectDiverseAiCandidates(
            current,
            GetTracksFromSelectedFolder()
                .Where(track => IsAiSelectableTrack(track) && !excluded.Contains(track.Id)),
            30);

        foreach (var candidate in candidates)
            NextTrackRecommendations.Add(NextTrackRecommendation.From(
                candidate.Track,
                candidate.Score,
                BuildRecommendationReasonWithWish(current!, candidate.Track)));

        if (NextTrackHintText != null)
        {
            var scope = string.IsNullOrWhiteSpace(_selectedLibraryFolder)
                ? "der gesamten Bibliothek"
                : "dem ausgewählten Ordner";
            NextTrackHintText.Text = candidates.Count == 0
                ? $"Keine weiteren geeigneten Titel in {scope} gefunden."
                : $"{candidates.Count} Vorschläge aus {scope} · {_playedTrackIds.Count} gespielte Titel blockiert · Referenz: {(current == null ? "Energie und Analysewerte" : current.Artist + " – " + current.Title)}";
        }
    }

    private string BuildRecommendationReasonWithWish(TrackMetadata current, TrackMetadata candidate)
    {
        var reason = BuildRecommendationReason(current, candidate);
        // With an active style profile, its target label is placed before the reason text.
        if (_activeAiStyleOptions != null)
            reason = GetStyleTargetLabel(_activeAiStyleOptions.Target) + " · " + reason;

        return _activeWishesByTrackId.TryGetValue(candidate.Id, out var wish)
            ? $"WUNSCH ×{wish.Votes} · {reason}"
            : reason;
    }

    private static string BuildRecommendationReason(TrackMetadata current, TrackMetadata candidate)
    {
        // With no reference track, the reason depends only on the candidate's energy: 75 or more
        // counts as an energetic start.
        if (current == null)
            return candidate.Energy >= 75 ? "Energiegeladener Einstieg" : "Ausgewogener Einstieg";

        var parts = new List<string>();
        if (current.Bpm is > 0 && candidate.Bpm is > 0)
        {
            var delta = candidate.Bpm.Value - current.Bpm.Value;
            // Example: from 124 to 126 BPM the delta of 2 is within 3 and gives "Tempo passt"; 130
            // gives "Tempo steigt".
            parts.Add(Math.Abs(delta) <= 3 ? "Tempo passt" : delta > 0 ? "Tempo steigt" : "Tempo sinkt");
        }

        // A candidate without a genre adds no style part at all.
        if (!string.IsNullOrWhiteSpace(current.Genre) && string.Equals(current.Genre, candidate.Genre, StringComparison.OrdinalIgnoreCase))
            parts.Add("gleicher Stil");
        else if (!string.IsNullOrWhiteSpace(candidate.Genre))
            parts.Add("Stilwechsel möglich");

        var energyDelta = candidate.Energy - current.Energy;
        // Example: energy 60 to 70 is +10 and gives "mehr Energie"; a change between -7 and +7
        // gives "ähnliche Energie".
        if (energyDelta >= 8)
            parts.Add("mehr Energie");
        else if (energyDelta <= -8)
            parts.Add("ruhiger");
        else
            parts.Add("ähnliche Energie");

        return string.Join(" · ", parts.Take(3));
    }

    private void UpdatePlayedResetButton()
    {
        // The button is updated only when it exists.
        if (ResetPlayedButton != null)
            ResetPlayedButton.Content = $"↻ Gespielte freigeben ({_playedTrackIds.Count})";
    }

    private async void ResetPlayedTitles_Click(object sender, RoutedEventArgs e)
    {
        if (_playedTrackIds.Count == 0)
        {
            StatusText.Text = "Die Liste der gespielten Titel ist bereits leer.";
            return;
        }

        var result = MessageBox.Show(
            this,
            $"Sollen {_playedTrackIds.Count} gespielte Titel wieder für Vorschläge und KI-Playlisten freigegeben werden?",
            "Gespielte Titel zurücksetzen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        // Recent artists and the style counter are cleared together with the played list, so the
        // blocklist and style sequence also start fresh.
        _playedTrackIds.Clear();
        _recentPlayedArtistKeys.Clear();
        _aiTitlesSinceStyleSwitch = 0;
        UpdatePlayedResetButton();
        RefreshNextTrackRecommendations();

        // The playlists are refilled only while AI play is enabled; the suggestion list is
        // refreshed either way.
        if (_aiPlayEnabled)
            await FillAiPlaylistsAsync(AiPlaylistTargetCount);

        SchedulePlayerStateSave();
        StatusText.Text = "Gespielte Titel wurden zurückgesetzt und sind wieder für die KI freigegeben.";
    }

    private async void NextTrackList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (NextTrackList.SelectedItem is not NextTrackRecommendation recommendation)
            return;

        var track = GetTrack(recommendation.TrackId);
        if (track == null)
            return;

        // Returns null when no deck is free, and the track is then not loaded.
        var target = GetIdleDeckForRecommendation();
        if (target == null)
        {
            StatusText.Text = "Beide Decks laufen. Der Titel kann erst auf ein freies Deck geladen werden.";
            return;
        }

        // The track is taken out of both playlists before loading, whatever the outcome of the
        // load.
        var sourceA = DeckAPlaylist.FirstOrDefault(item => item.TrackId == track.Id);
        var sourceB = DeckBPlaylist.FirstOrDefault(item => item.TrackId == track.Id);
        if (sourceA != null)
            DeckAPlaylist.Remove(sourceA);
        if (sourceB != null)
            DeckBPlaylist.Remove(sourceB);

        // Loads without autoplay, so the track waits on the free deck as the next title.
        var loaded = await LoadTrackToDeckAsync(target.Value, track, false);
        if (loaded)
        {
            StatusText.Text = $"KI-Vorschlag {recommendation.ScoreText}: {track.Artist} – {track.Title} wurde auf das freie Deck {target} geladen und ist als nächster Titel bereit.";
            RefreshNextTrackRecommendations();
        }
    }
}
