/*
 * Lets the DJ switch musical style mid-set. The click handler requires exactly one audible source
 * deck, asks for options in a dialog, picks a library track that moves in the requested direction,
 * and loads it onto the other deck with adjusted tempo. It then runs an automatic transition whose
 * length depends on the chosen strength, and afterwards eases the target deck back to its native
 * tempo. The same direction rules, in a looser scoring form, also filter and rank AI playlist
 * candidates while a style profile is active. A counter of AI titles triggers an automatic style
 * change after a fixed interval, and the flags _aiTransitionRunning, _aiPlayBusy and
 * _manualStyleTransition keep these runs from overlapping.
 */
using ZalreDor.Core.Models;
using ZalreDor.Audio.Engine;
using ZalreDor.Decks;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Threading;
using ZalreDor.Stems;
using System.Threading.Tasks;
using ZalreDor.Intelligence;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using DragEventArgs = System.Windows.DragEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Slider = System.Windows.Controls.Slider;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using Size = System.Windows.Size;

namespace ZalreDor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads the bar count from the Tag of the selected combo item; with no selection or a tag that
    /// is not an integer, 16 bars are used.
    /// </summary>
    private int GetSelectedTransitionBars()
    {
        if (TransitionBarsCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out var bars))
        {
            return bars;
        }

        return 16;
    }

    /// <summary>
    /// The Tag is parsed case-insensitively as a TransitionStyle name; Club is used when nothing is
    /// selected or the tag does not parse.
    /// </summary>
    private TransitionStyle GetSelectedTransitionStyle()
    {
        if (TransitionStyleCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item &&
            Enum.TryParse<TransitionStyle>(item.Tag?.ToString(), true, out var style))
        {
            return style;
        }

        return TransitionStyle.Club;
    }

    /// <summary>
    /// Gives the BPM as it is heard: native BPM scaled by the deck's tempo offset, e.g. 124 BPM at
    /// +2 % gives 124 × 1.02 = 126.48.
    /// </summary>
    private double GetEffectiveBpm(DeckId deck)
    {
        var track = (deck == DeckId.A ? _deckA : _deckB).Track;
        // The pattern covers a deck with no track, a track with no BPM, and a zero or negative
        // BPM; all of these fall back to 120.
        if (track?.Bpm is not > 0)
        {
            return 120d;
        }

        return track.Bpm.Value * (1d + (_audio.GetTempoPercent(deck) / 100d));
    }

    private void SetCrossfaderForDeck(DeckId deck)
    {
        // Moves the crossfader fully to the side the transition engine assigns to this deck.
        CrossfaderSlider.Value = AutomaticTransitionEngine.GetDeckSide(deck);
    }

    private async void StyleSwitch_Click(object sender, RoutedEventArgs e)
    {
        // Decks, playlists and the transition style combo are shared by these runs, so a second
        // one is refused with only a status message.
        if (_aiTransitionRunning || _aiPlayBusy || _manualStyleTransition)
        {
            StatusText.Text = "Ein Übergang oder eine Titelvorbereitung läuft bereits.";
            return;
        }

        var source = GetDominantPlayingDeck();
        if (source is null)
        {
            MessageBox.Show(this,
                "Für einen Stilwechsel muss zuerst ein Titel auf Deck A oder B laufen.",
                "DJ-Play 4.0", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // With both decks playing, the deck that would receive the target track is audible, so
        // loading there would cut it off.
        if (_audio.IsPlaying(DeckId.A) && _audio.IsPlaying(DeckId.B))
        {
            MessageBox.Show(this,
                "Bitte den laufenden manuellen Übergang zuerst beenden. So wird kein hörbares Deck durch den neuen Zieltitel ersetzt.",
                "DJ-Play 4.0", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new StyleSwitchWindow { Owner = this };
        // Cancelling the dialog or getting no Options ends without any message.
        if (dialog.ShowDialog() != true || dialog.Options is null)
        {
            return;
        }

        var options = dialog.Options;
        var current = source == DeckId.A ? _deckA.Track : _deckB.Track;
        if (current is null)
        {
            return;
        }

        // Set before the first await so a second click and
        // RegisterAiTitleForAutomaticStyleChangeAsync see it; the finally block clears it on every
        // path, including the early returns inside try.
        _manualStyleTransition = true;
        // Remembered because SetTransitionStyleForStrength changes this combo; the finally block
        // puts it back.
        var previousTransitionStyleIndex = TransitionStyleCombo.SelectedIndex;

        try
        {
            StatusText.Text = "Stilwechsel: passender Zieltitel wird gesucht …";
            var candidate = await FindStyleSwitchCandidateAsync(current, options);
            if (candidate is null)
            {
                MessageBox.Show(this,
                    "Für den gewünschten Stilwechsel wurde kein geeigneter, analysierter Titel gefunden.",
                    "DJ-Play 4.0", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var target = source == DeckId.A ? DeckId.B : DeckId.A;
            AiTransitionStatusText.Text = $"Stilwechsel: {candidate.Artist} – {candidate.Title} wird vorbereitet";

            // A cached stem set is used directly; otherwise stems are prepared, which can be
            // cancelled through the lifetime token. A null result makes the load fall back to the
            // plain track.
            var targetStems = _stemCache?.TryGetCached(candidate) ?? await PrepareStemSetAsync(candidate, _lifetimeCts.Token);
            // The load resets the tempo to 0; ApplyStyleTransitionTempo sets the tempo right after.
            var loaded = await LoadTrackToDeckAsync(target, candidate, autoPlay: false, preferStems: targetStems is not null, preparedStemSet: targetStems);
            // A failed load ends the switch here; the finally block still resets the flag and the
            // combo.
            if (!loaded)
            {
                return;
            }

            ApplyStyleTransitionTempo(source.Value, target, candidate);
            SetTransitionStyleForStrength(options.Strength);
            // Marks the target deck as prepared and restarts the automatic style-change count from
            // this manual switch.
            _aiPreparedDeck = target;
            _aiTitlesSinceStyleSwitch = 0;
            // Rebuilds the AI playlists around the new track with automatic set to false, before
            // the transition starts.
            await RebuildAiPlaylistsForStyleAsync(candidate, options, automatic: false);

            // The hook needs stems, so it is skipped when no stem set could be found or prepared.
            if (options.PlayHook && targetStems is not null)
            {
                await PlayStyleHookAsync(candidate, targetStems, options.Target, target);
            }

            // A stronger change uses a shorter blend: Gentle 32 bars, Radical 4; any other value falls
            // back to the bar count chosen in the UI.
            var bars = options.Strength switch
            {
                TransitionStrength.Gentle => 32,
                TransitionStrength.Noticeable => 16,
                TransitionStrength.Clear => 8,
                TransitionStrength.Radical => 4,
                _ => GetSelectedTransitionBars()
            };
            // The timing uses the source deck's effective BPM, tempo offset included, so the bar
            // count follows what is actually playing.
            var timing = _automaticTransition.CreateTiming(bars, GetEffectiveBpm(source.Value));
            AiTransitionStatusText.Text = $"Stilwechsel {current.Genre ?? "—"} → {candidate.Genre ?? "—"} · Übergang startet auf dem nächsten Beat";
            await StartAutomaticTransitionAsync(source.Value, target, timing);

            // Nach dem Übergang wird das Tempo des Zieldecks innerhalb weniger Sekunden langsam auf den nativen Wert zurückgeführt.
            if (_audio.IsPlaying(target))
            {
                // Uses the lifetime token, so closing the window cancels the easing and ends in
                // the OperationCanceledException branch below.
                await RestoreNativeTempoAfterStyleSwitchAsync(target, candidate, options.Target, _lifetimeCts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation during stem preparation, planning or tempo easing lands here with only
            // a status message; nothing is stopped.
            StatusText.Text = "Der Stilwechsel wurde abgebrochen.";
        }
        catch (Exception ex)
        {
            // Any other failure is shown to the user; this handler does not stop either deck, so
            // playback continues.
            MessageBox.Show(this,
                "Der Stilwechsel konnte nicht abgeschlossen werden.\n\n" + ex.Message,
                "DJ-Play 4.0", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusText.Text = "Stilwechsel sicher abgebrochen · normale Wiedergabe bleibt aktiv.";
        }
        finally
        {
            // An index of -1 means nothing was selected before, and then the selection is left as
            // the switch set it.
            if (previousTransitionStyleIndex >= 0)
            {
                TransitionStyleCombo.SelectedIndex = previousTransitionStyleIndex;
            }
            _manualStyleTransition = false;
        }
    }

    /// <summary>
    /// Eases the tempo offset to zero in 36 steps over 3 s, or 5 s for tempo targets. It uses
    /// ease-out, eased = 1 − (1 − p)², so most of the change happens early: starting at +6 %, step
    /// 18 (p = 0.5) gives eased 0.75 and a tempo of 1.5 %. Each step updates the engine, the deck
    /// model and the slider so the three agree.
    /// </summary>
    private async Task RestoreNativeTempoAfterStyleSwitchAsync(
        DeckId target,
        TrackMetadata targetTrack,
        StyleTarget styleTarget,
        CancellationToken cancellationToken)
    {
        var startPercent = _audio.GetTempoPercent(target);
        // An offset under 0.05 % counts as native already; the method returns without a status
        // message.
        if (Math.Abs(startPercent) < 0.05)
        {
            return;
        }

        const int steps = 36;
        var duration = TimeSpan.FromSeconds(styleTarget is StyleTarget.HigherTempo or StyleTarget.LowerTempo ? 5.0 : 3.0);
        for (var step = 1; step <= steps; step++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // If the deck stops mid-way, the method leaves the tempo at its last step and reports
            // nothing.
            if (!_audio.IsPlaying(target))
            {
                return;
            }

            var progress = (double)step / steps;
            var eased = 1.0 - Math.Pow(1.0 - progress, 2.0);
            var tempo = startPercent * (1.0 - eased);
            _audio.SetTempoPercent(target, tempo);
            (target == DeckId.A ? _deckA : _deckB).TempoPercent = tempo;
            SetTempoSlider(target, tempo);
            // Each wait is the duration divided by 36, about 83 ms for 3 s and 139 ms for 5 s.
            await Task.Delay(TimeSpan.FromTicks(duration.Ticks / steps), cancellationToken);
        }

        // Writes zero explicitly to all three places and reports the track's native BPM, or "—"
        // when it has none.
        _audio.SetTempoPercent(target, 0.0);
        (target == DeckId.A ? _deckA : _deckB).TempoPercent = 0.0;
        SetTempoSlider(target, 0.0);
        StatusText.Text = $"Stilwechsel abgeschlossen · {targetTrack.Artist} – {targetTrack.Title} läuft jetzt mit nativen {targetTrack.Bpm?.ToString("0.0") ?? "—"} BPM.";
    }

    /// <summary>
    /// Returns the only playing deck, or null when neither plays. When both play, the crossfader
    /// decides: a value at or below 0 counts as deck A, anything above as deck B.
    /// </summary>
    private DeckId? GetDominantPlayingDeck()
    {
        var aPlaying = _audio.IsPlaying(DeckId.A);
        var bPlaying = _audio.IsPlaying(DeckId.B);
        if (aPlaying && !bPlaying) return DeckId.A;
        if (bPlaying && !aPlaying) return DeckId.B;
        // After the two checks above, this only holds when neither deck is playing.
        if (!aPlaying || !bPlaying) return null;

        // Bei manueller Doppelwiedergabe den vom Zuhörer aktuell bevorzugten Sound als Quelle verwenden.
        return CrossfaderSlider.Value <= 0 ? DeckId.A : DeckId.B;
    }

    /// <summary>
    /// Filters the AI candidate pool by the hard direction rules, falling back to the whole library
    /// when the pool yields nothing. Each remaining track is planned one after another, and the
    /// highest score wins; on ties the earlier track stays. Example: plan 60 plus playlist 40 ×
    /// 0.25 gives 70, and an already played track drops to 52. The result is null when no track
    /// passes the filter.
    /// </summary>
    private async Task<TrackMetadata> FindStyleSwitchCandidateAsync(
        TrackMetadata current,
        StyleSwitchOptions options)
    {
        // Refreshes wishes first so _activeWishesByTrackId is current for the wish bonus and the
        // planned marking below.
        await RefreshActiveWishesAsync(false);

        var candidates = GetAiCandidatePool()
            .Where(track => track.Id != current.Id && IsAiSelectableTrack(track))
            .Where(track => MatchesRequiredStyleDirection(current, track, options))
            .DistinctBy(track => track.Id)
            .ToArray();
        if (candidates.Length == 0)
        {
            candidates = _tracks
                .Where(track => track.Id != current.Id && IsAiSelectableTrack(track))
                .Where(track => MatchesRequiredStyleDirection(current, track, options))
                .ToArray();
        }

        TrackMetadata best = null;
        var bestScore = double.MinValue;

        foreach (var candidate in candidates)
        {
            var plan = await _transitionPlanner.PlanAsync(
                new TransitionRequest(current, candidate, options.Strength, options.Target, options.TargetGenre),
                _lifetimeCts.Token);
            var score = plan.Score + CalculatePlaylistScore(current, candidate) * 0.25;
            // Wishes get 12 points plus their priority score, but only when the user asked to
            // prefer wishes.
            if (options.PreferWishes && _activeWishesByTrackId.TryGetValue(candidate.Id, out var wish))
            {
                score += 12d + GetWishPriorityScore(wish);
            }

            if (_playedTrackIds.Contains(candidate.Id))
            {
                score -= 18d;
            }

            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        // The chosen track is marked planned whenever it is an active wish, even if wishes were
        // not preferred.
        if (best is not null && _activeWishesByTrackId.ContainsKey(best.Id))
        {
            await MarkWishPlannedAsync(best.Id);
        }

        return best;
    }

    /// <summary>
    /// Hard filter for the style switch. Energy must change by at least 4, 8, 12 or 18 and BPM by
    /// 1, 3, 5 or 8, from Gentle to Radical. Example: Clear with HigherTempo from 120 BPM needs a
    /// candidate at 125 BPM or more. Tempo targets reject tracks where either BPM is missing or not
    /// positive.
    /// </summary>
    private static bool MatchesRequiredStyleDirection(
        TrackMetadata current,
        TrackMetadata candidate,
        StyleSwitchOptions options)
    {
        var minimumDelta = options.Strength switch
        {
            TransitionStrength.Gentle => 4d,
            TransitionStrength.Noticeable => 8d,
            TransitionStrength.Clear => 12d,
            TransitionStrength.Radical => 18d,
            _ => 8d
        };
        // VocalShare is treated as either a 0–1 fraction or a 0–100 percentage: when neither track
        // exceeds 1.5 the minimum is scaled by 0.01, so Noticeable asks for a rise of 0.08 instead of
        // 8.
        var vocalScale = Math.Max(current.VocalShare, candidate.VocalShare) <= 1.5 ? 0.01 : 1d;
        var vocalMinimumDelta = minimumDelta * vocalScale;
        var bpmMinimumDelta = options.Strength switch
        {
            TransitionStrength.Gentle => 1d,
            TransitionStrength.Noticeable => 3d,
            TransitionStrength.Clear => 5d,
            TransitionStrength.Radical => 8d,
            _ => 3d
        };

        // Without vocal analysis, vocal targets use instrumental markers in the text instead;
        // targets not listed here let every track pass.
        return options.Target switch
        {
            StyleTarget.HigherTempo => current.Bpm is > 0 && candidate.Bpm is > 0 && candidate.Bpm >= current.Bpm + bpmMinimumDelta,
            StyleTarget.LowerTempo => current.Bpm is > 0 && candidate.Bpm is > 0 && candidate.Bpm <= current.Bpm - bpmMinimumDelta,
            StyleTarget.MoreEnergy => candidate.Energy >= current.Energy + minimumDelta,
            StyleTarget.Calmer => candidate.Energy <= current.Energy - minimumDelta,
            StyleTarget.MoreVocals => HasUsefulVocalAnalysis(current, candidate)
                                  ? candidate.VocalShare >= current.VocalShare + vocalMinimumDelta
                                  : !ContainsInstrumentalMarker(candidate),
            StyleTarget.LessVocals => HasUsefulVocalAnalysis(current, candidate)
                                  ? candidate.VocalShare <= current.VocalShare - vocalMinimumDelta
                                  : ContainsInstrumentalMarker(candidate),
            StyleTarget.MoreGuitars => ContainsStyleKeyword(candidate, GuitarStyleKeywords),
            StyleTarget.MoreElectronic => ContainsStyleKeyword(candidate, ElectronicStyleKeywords),
            StyleTarget.Modern => ContainsStyleKeyword(candidate, ModernStyleKeywords),
            StyleTarget.Classic => ContainsStyleKeyword(candidate, ClassicStyleKeywords),
            StyleTarget.Genre => !string.IsNullOrWhiteSpace(options.TargetGenre)
                                     && ContainsText(candidate.Genre, options.TargetGenre),
            StyleTarget.Surprise => IsMeaningfullyDifferent(current, candidate),
            _ => true
        };
    }

    /// <summary>
    /// Soft score for the active AI style profile. A track that matches the profile gets +28,
    /// otherwise −24, plus a clamped directional bonus measured against the anchor, which is the
    /// style anchor or else the current track. Example: MoreEnergy with anchor energy 50 and
    /// candidate 70 gives 20 × 0.8 = 16, so 44 in total. Tempo bonuses are 0 when either BPM is
    /// missing.
    /// </summary>
    private double CalculateActiveStyleScore(TrackMetadata current, TrackMetadata candidate)
    {
        var options = _activeAiStyleOptions;
        if (options is null)
        {
            return 0d;
        }

        var anchor = _activeAiStyleAnchor ?? current;
        if (anchor is null)
        {
            return 0d;
        }

        var activeMatch = MatchesActiveStyleProfile(current, candidate) ? 28d : -24d;
        var directionalBonus = options.Target switch
        {
            StyleTarget.HigherTempo when anchor.Bpm is > 0 && candidate.Bpm is > 0 => Math.Clamp((candidate.Bpm.Value - anchor.Bpm.Value) * 1.2, -18d, 18d),
            StyleTarget.LowerTempo when anchor.Bpm is > 0 && candidate.Bpm is > 0 => Math.Clamp((anchor.Bpm.Value - candidate.Bpm.Value) * 1.2, -18d, 18d),
            StyleTarget.MoreEnergy => Math.Clamp((candidate.Energy - anchor.Energy) * 0.8, -18d, 20d),
            StyleTarget.Calmer => Math.Clamp((anchor.Energy - candidate.Energy) * 0.8, -18d, 20d),
            StyleTarget.MoreVocals => Math.Clamp(NormalizeVocalDelta(candidate.VocalShare - anchor.VocalShare, anchor, candidate) * 0.7, -16d, 18d),
            StyleTarget.LessVocals => Math.Clamp(NormalizeVocalDelta(anchor.VocalShare - candidate.VocalShare, anchor, candidate) * 0.7, -16d, 18d),
            StyleTarget.Surprise => IsMeaningfullyDifferent(anchor, candidate) ? 18d : -10d,
            _ => 0d
        };

        return activeMatch + directionalBonus;
    }

    /// <summary>
    /// Looser than the switch filter: a track may fall up to 3 BPM or 8 energy against the
    /// direction and still keep the profile. With no active profile every track matches.
    /// </summary>
    private bool MatchesActiveStyleProfile(TrackMetadata current, TrackMetadata candidate)
    {
        var options = _activeAiStyleOptions;
        if (options is null)
        {
            return true;
        }

        var anchor = _activeAiStyleAnchor ?? current;
        if (anchor is null)
        {
            return true;
        }

        return options.Target switch
        {
            StyleTarget.HigherTempo => candidate.Bpm is > 0 && anchor.Bpm is > 0 && candidate.Bpm >= anchor.Bpm - 3d,
            StyleTarget.LowerTempo => candidate.Bpm is > 0 && anchor.Bpm is > 0 && candidate.Bpm <= anchor.Bpm + 3d,
            StyleTarget.MoreEnergy => candidate.Energy >= anchor.Energy - 8d,
            StyleTarget.Calmer => candidate.Energy <= anchor.Energy + 8d,
            StyleTarget.MoreVocals => HasUsefulVocalAnalysis(anchor, candidate) ? candidate.VocalShare >= anchor.VocalShare - GetVocalTolerance(anchor, candidate) : !ContainsInstrumentalMarker(candidate),
            StyleTarget.LessVocals => HasUsefulVocalAnalysis(anchor, candidate) ? candidate.VocalShare <= anchor.VocalShare + GetVocalTolerance(anchor, candidate) : ContainsInstrumentalMarker(candidate),
            StyleTarget.MoreGuitars => ContainsStyleKeyword(candidate, GuitarStyleKeywords),
            StyleTarget.MoreElectronic => ContainsStyleKeyword(candidate, ElectronicStyleKeywords),
            StyleTarget.Modern => ContainsStyleKeyword(candidate, ModernStyleKeywords),
            StyleTarget.Classic => ContainsStyleKeyword(candidate, ClassicStyleKeywords),
            StyleTarget.Genre => !string.IsNullOrWhiteSpace(options.TargetGenre) && ContainsText(candidate.Genre, options.TargetGenre),
            StyleTarget.Surprise => IsMeaningfullyDifferent(anchor, candidate),
            _ => true
        };
    }

    /// <summary>
    /// A share above 0.001 on either track counts as analysed; both near zero means the values
    /// cannot be compared.
    /// </summary>
    private static bool HasUsefulVocalAnalysis(TrackMetadata first, TrackMetadata second)
    {
        return first.VocalShare > 0.001 || second.VocalShare > 0.001;
    }

    /// <summary>
    /// The same 0–1 or 0–100 rule as the switch filter: 0.08 as a fraction or 8 percent points.
    /// </summary>
    private static double GetVocalTolerance(TrackMetadata first, TrackMetadata second)
    {
        return Math.Max(first.VocalShare, second.VocalShare) <= 1.5 ? 0.08 : 8d;
    }

    private static double NormalizeVocalDelta(double delta, TrackMetadata first, TrackMetadata second)
    {
        // The delta follows the same fraction-or-percent rule as the tolerance: on a 0–1 scale it
        // is changed to percent points, so 0.1 becomes 10.
        return Math.Max(first.VocalShare, second.VocalShare) <= 1.5 ? delta * 100d : delta;
    }

    /// <summary>
    /// Requires both genres to be present and different, plus at least one of these: a BPM gap of 7
    /// or more, an energy gap of 14 or more, or a flip in the electronic, guitar or classic keyword
    /// families. A missing genre always yields false.
    /// </summary>
    private static bool IsMeaningfullyDifferent(TrackMetadata current, TrackMetadata candidate)
    {
        var genreChanged = !string.IsNullOrWhiteSpace(current.Genre)
                        && !string.IsNullOrWhiteSpace(candidate.Genre)
                        && !string.Equals(current.Genre, candidate.Genre, StringComparison.OrdinalIgnoreCase);
        var bpmChanged = current.Bpm is > 0 && candidate.Bpm is > 0
                      && Math.Abs(current.Bpm.Value - candidate.Bpm.Value) >= 7d;
        var energyChanged = Math.Abs(current.Energy - candidate.Energy) >= 14d;
        var styleChanged = ContainsStyleKeyword(current, ElectronicStyleKeywords) != ContainsStyleKeyword(candidate, ElectronicStyleKeywords)
                        || ContainsStyleKeyword(current, GuitarStyleKeywords) != ContainsStyleKeyword(candidate, GuitarStyleKeywords)
                        || ContainsStyleKeyword(current, ClassicStyleKeywords) != ContainsStyleKeyword(candidate, ClassicStyleKeywords);
        return genreChanged && (bpmChanged || energyChanged || styleChanged);
    }

    /// <summary>
    /// Searches genre, title, artist and album joined by spaces, using case-insensitive substring
    /// matching, so a keyword also matches inside longer words.
    /// </summary>
    private static bool ContainsStyleKeyword(TrackMetadata track, IReadOnlyList<string> keywords)
    {
        var text = string.Join(" ", track.Genre, track.Title, track.Artist, track.Album);
        return keywords.Any(keyword => text.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Unlike the style keywords, the artist is not searched here.
    /// </summary>
    private static bool ContainsInstrumentalMarker(TrackMetadata track)
    {
        return InstrumentalKeywords.Any(keyword => string.Join(" ", track.Genre, track.Title, track.Album)
            .Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns false when either text is empty or whitespace.
    /// </summary>
    private static bool ContainsText(string value, string search)
    {
        return !string.IsNullOrWhiteSpace(value)
            && !string.IsNullOrWhiteSpace(search)
            && value.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts AI titles and, once AutomaticStyleChangeIntervalTitles is reached, resets the count
    /// and builds options from the current track. While another run is busy, the options and the
    /// anchor are stored in the pending fields instead of being applied. The status text reports
    /// the change in both cases.
    /// </summary>
    private async Task RegisterAiTitleForAutomaticStyleChangeAsync(TrackMetadata current)
    {
        _aiTitlesSinceStyleSwitch++;
        if (_aiTitlesSinceStyleSwitch < AutomaticStyleChangeIntervalTitles)
        {
            return;
        }

        _aiTitlesSinceStyleSwitch = 0;
        var options = CreateAutomaticStyleOptions(current);
        if (_aiTransitionRunning || _aiPlayBusy || _manualStyleTransition)
        {
            // Eine laufende Titelvorbereitung oder ein laufender Übergang wird nicht unterbrochen;
            // das neue Stilprofil wird vorgemerkt und später angewendet.
            _pendingAutomaticStyleOptions = options;
            _pendingAutomaticStyleAnchor = current;
        }
        else
        {
            await RebuildAiPlaylistsForStyleAsync(current, options, automatic: true);
        }

        AiTransitionStatusText.Text = $"Automatischer Stilwechsel nach {AutomaticStyleChangeIntervalTitles} Titeln: {GetStyleTargetLabel(options.Target)} · nächste Titel werden neu ausgewählt";
    }
}
