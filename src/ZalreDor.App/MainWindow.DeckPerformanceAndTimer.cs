/*
 * Drives the live deck controls of a two-deck player: tempo sync with beat-phase alignment, four
 * hot cues per track, signed beat jumps and fixed-length beat loops. It also holds the recurring
 * timer handler that refreshes the displays, marks titles as played, advances playlists and holds
 * a power request. Hot cues sit in a dictionary keyed by track id, so they follow the track rather
 * than the deck. Loop state sits in a per-deck performance state object that the click handlers
 * write and ProcessDeckLoop reads. Buttons carry their deck and value in a "deck:value" Tag. Seeks
 * go through SeekDeck so that the audio engine and the deck model move together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ZalreDor.Audio;
using ZalreDor.Analysis;
using ZalreDor.Core.Models;
using ZalreDor.Devices;
using ZalreDor.Library;
using ZalreDor.Recording;
using ZalreDor.Stems;
using ZalreDor.Intelligence;
using ZalreDor.Remix;
using FrameworkBrushes = System.Windows.Media.Brushes;
using FrameworkButton = System.Windows.Controls.Button;
using FrameworkListBox = System.Windows.Controls.ListBox;
using FrameworkPanel = System.Windows.Controls.Panel;
using FrameworkOrientation = System.Windows.Controls.Orientation;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using ProcessWindowStyle = System.Diagnostics.ProcessWindowStyle;
using Clipboard = System.Windows.Clipboard;
using ZalreDor.Visuals;

namespace ZalreDor.App;

public partial class MainWindow
{
    private void SyncDeck_Click(object sender, RoutedEventArgs e)
    {
        // A Tag of exactly "A" targets deck A, and any other string targets deck B; the other deck
        // is always the source.
        if (sender is not FrameworkElement { Tag: string tag }) return;
        var target = tag == "A" ? DeckId.A : DeckId.B;
        var source = target == DeckId.A ? DeckId.B : DeckId.A;
        SyncDeckTo(target, source, false);
    }

    private void BeatStart_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string tag }) return;
        var target = tag == "A" ? DeckId.A : DeckId.B;
        var source = target == DeckId.A ? DeckId.B : DeckId.A;
        // Playback starts only when the sync succeeded, which requires a measured BPM on both
        // decks.
        if (SyncDeckTo(target, source, true))
        {
            StartDeckPlayback(target);
            UpdateDeckDisplays();
        }
    }

    private bool SyncDeckTo(DeckId target, DeckId source, bool startImmediately)
    {
        var targetTrack = target == DeckId.A ? _deckA.Track : _deckB.Track;
        var sourceTrack = source == DeckId.A ? _deckA.Track : _deckB.Track;
        // The pattern `is not > 0` rejects a missing track, a null BPM and a zero or negative BPM,
        // so the divisions below never divide by zero.
        if (targetTrack?.Bpm is not > 0 || sourceTrack?.Bpm is not > 0)
        {
            StatusText.Text = "SYNC benötigt auf beiden Decks eine gemessene BPM-Zahl.";
            return false;
        }

        // The source's effective BPM includes its tempo fader, so 120 BPM at +5 % gives 126 BPM.
        var sourceEffectiveBpm = sourceTrack.Bpm.Value * (1 + _audio.GetTempoPercent(source) / 100.0);
        // This is the percentage that brings the target's base BPM to the source's effective BPM.
        // For a 125 BPM target: (126 / 125 − 1) × 100 = +0.8 %.
        var desiredPercent = ((sourceEffectiveBpm / targetTrack.Bpm.Value) - 1.0) * 100.0;
        // The tempo range is ±16 %. A 100 BPM target against 126 BPM would need +26 % and gets +16
        // %.
        var appliedPercent = Math.Clamp(desiredPercent, -16.0, 16.0);
        _audio.SetTempoPercent(target, appliedPercent);
        (target == DeckId.A ? _deckA : _deckB).TempoPercent = appliedPercent;
        // SetTempoSlider raises _tempoUiUpdate while it moves the slider, so code that checks the
        // flag can tell the value came from code and not from the user.
        SetTempoSlider(target, appliedPercent);
        // Phase alignment uses base BPMs, not tempo-adjusted ones.
        AlignBeatPhase(target, source, targetTrack.Bpm.Value, sourceTrack.Bpm.Value);

        // The 0.05 tolerance keeps rounding noise from being reported as a clamped sync.
        var limited = Math.Abs(desiredPercent - appliedPercent) > 0.05;
        StatusText.Text = limited
            ? $"Deck {target}: maximal {appliedPercent:+0.0;-0.0;0.0} % gesetzt. Vollständiger BPM-Sync liegt außerhalb ±16 %."
            : $"Deck {target} ist auf {sourceEffectiveBpm:0.00} BPM und die Beatphase von Deck {source} synchronisiert{(startImmediately ? " und gestartet" : string.Empty)}.";
        return true;
    }

    /// <summary>
    /// Seeks the target so that its position inside its current beat matches the source's fraction
    /// of a beat. Example: a source at 120 BPM (0.5 s beats) sitting at 10.2 s has phase 0.4. A
    /// target at 100 BPM (0.6 s beats) at 7.0 s is in beat floor(11.67) = 11, so it moves to (11 +
    /// 0.4) × 0.6 = 6.84 s. The jump can go backwards by up to one beat.
    /// </summary>
    private void AlignBeatPhase(DeckId target, DeckId source, double targetBaseBpm, double sourceBaseBpm)
    {
        var sourcePosition = _audio.GetPosition(source).TotalSeconds;
        var targetPosition = _audio.GetPosition(target).TotalSeconds;
        var sourceBeat = 60.0 / sourceBaseBpm;
        var targetBeat = 60.0 / targetBaseBpm;
        var sourcePhase = (sourcePosition % sourceBeat) / sourceBeat;
        var alignedPosition = (Math.Floor(targetPosition / targetBeat) + sourcePhase) * targetBeat;
        _audio.Seek(target, TimeSpan.FromSeconds(Math.Max(0.0, alignedPosition)));
    }

    private void SetTempoSlider(DeckId deck, double percent)
    {
        // The flag brackets only the slider assignment.
        _tempoUiUpdate = true;
        if (deck == DeckId.A) DeckATempoSlider.Value = percent;
        else DeckBTempoSlider.Value = percent;
        _tempoUiUpdate = false;
        // The tempo text reads the engine's value, not the slider's.
        UpdateTempoText(deck);
    }

    private void UpdateTempoText(DeckId deck)
    {
        // While the engine is not running, the text shows 0.0 whatever the slider says. The three
        // format sections give "+0.8 %", "-2.0 %" and "0.0 %".
        var percent = _audio.IsRunning ? _audio.GetTempoPercent(deck) : 0.0;
        var text = $"{percent:+0.0;-0.0;0.0} %";
        if (deck == DeckId.A) DeckATempoText.Text = text;
        else DeckBTempoText.Text = text;
    }


    private void HotCue_Click(object sender, RoutedEventArgs e)
    {
        // Expects Tags such as "A:1" or "B:4". Slot numbers outside 1–4 are ignored.
        if (!TryParsePerformanceTag(sender, out var deck, out var slot) || slot is < 1 or > 4) return;
        var track = GetDeckTrack(deck);
        if (track is null)
        {
            StatusText.Text = $"Deck {deck}: Bitte zuerst einen Titel laden.";
            return;
        }

        // Passing create true always returns an array, which is why the null-forgiving operator is
        // used.
        var slots = GetHotCueSlots(track.Id, true)!;
        var index = slot - 1;
        // A filled slot jumps to its cue, and an empty slot stores the current position.
        if (slots[index] is double existing)
        {
            // The loop is cleared first so ProcessDeckLoop does not pull playback back into the
            // old loop after the jump.
            ClearDeckLoop(deck, false);
            SeekDeck(deck, existing);
            StatusText.Text = $"Deck {deck}: Hot Cue C{slot} bei {FormatPerformanceTime(existing)} aufgerufen.";
        }
        else
        {
            var position = _audio.GetPosition(deck).TotalSeconds;
            // Snaps to the nearest beat counted from zero. At 120 BPM, 10.3 s becomes round(20.6)
            // × 0.5 = 10.5 s.
            var quantized = QuantizeToNearestBeat(track, position);
            slots[index] = quantized;
            StatusText.Text = $"Deck {deck}: Hot Cue C{slot} bei {FormatPerformanceTime(quantized)} gespeichert.";
            // Only storing a cue changes persisted state; recalling one does not.
            SchedulePlayerStateSave();
        }

        UpdateHotCueButtons(deck);
        RefreshDeckWaveformMarkers(deck);
    }

    private void HotCue_Clear(object sender, MouseButtonEventArgs e)
    {
        if (!TryParsePerformanceTag(sender, out var deck, out var slot) || slot is < 1 or > 4) return;
        // The event is marked handled before the track checks, so it is consumed even when there
        // is nothing to clear.
        e.Handled = true;
        var track = GetDeckTrack(deck);
        if (track is null) return;
        // Uses create false so clearing never allocates an empty slot array for a track.
        var slots = GetHotCueSlots(track.Id, false);
        // The null-conditional covers both a track with no cue array and an empty slot.
        if (slots?[slot - 1] is null) return;

        slots[slot - 1] = null;
        UpdateHotCueButtons(deck);
        RefreshDeckWaveformMarkers(deck);
        SchedulePlayerStateSave();
        StatusText.Text = $"Deck {deck}: Hot Cue C{slot} gelöscht.";
    }

    private void BeatJump_Click(object sender, RoutedEventArgs e)
    {
        // The Tag value is a signed beat count, and zero is ignored.
        if (!TryParsePerformanceTag(sender, out var deck, out var beats) || beats == 0) return;
        var track = GetDeckTrack(deck);
        if (track?.Bpm is not > 0)
        {
            StatusText.Text = $"Deck {deck}: Beat Jump benötigt eine gemessene BPM-Zahl.";
            return;
        }

        var beatSeconds = 60.0 / track.Bpm.Value;
        // At 128 BPM a jump of −4 beats moves by −4 × 0.46875 = −1.875 s.
        var jumpSeconds = beats * beatSeconds;
        var duration = Math.Max(0.0, _audio.GetDuration(deck).TotalSeconds);
        var target = Math.Clamp(_audio.GetPosition(deck).TotalSeconds + jumpSeconds, 0.0, duration);
        var state = GetPerformanceState(deck);
        // During a loop, the loop window moves by the same amount. It is kept inside the track so
        // its end does not pass the duration. The new position is then clamped into the window,
        // stopping 0.01 s before its end. The Max keeps the upper bound at or above the start when
        // the loop is shorter than 0.01 s.
        if (state.LoopActive)
        {
            var loopLength = state.LoopBeats * beatSeconds;
            var loopMax = Math.Max(0.0, duration - loopLength);
            state.LoopStartSeconds = Math.Clamp(state.LoopStartSeconds + jumpSeconds, 0.0, loopMax);
            target = Math.Clamp(target, state.LoopStartSeconds, Math.Max(state.LoopStartSeconds, state.LoopStartSeconds + loopLength - 0.01));
            RefreshDeckWaveformMarkers(deck);
        }

        SeekDeck(deck, target);
        StatusText.Text = $"Deck {deck}: Beat Jump {(beats > 0 ? "+" : string.Empty)}{beats} Beats.";
    }

    private void Loop_Click(object sender, RoutedEventArgs e)
    {
        // Only 4-, 8-, 16- and 32-beat loops are accepted.
        if (!TryParsePerformanceTag(sender, out var deck, out var beats) || beats is not (4 or 8 or 16 or 32)) return;
        var track = GetDeckTrack(deck);
        if (track?.Bpm is not > 0)
        {
            // Without a BPM, any running loop is switched off as well.
            ClearDeckLoop(deck, false);
            StatusText.Text = $"Deck {deck}: Ein Beat-Loop benötigt eine gemessene BPM-Zahl.";
            return;
        }

        var state = GetPerformanceState(deck);
        // Pressing the active length again turns the loop off. A different length replaces the
        // loop.
        if (state.LoopActive && state.LoopBeats == beats)
        {
            ClearDeckLoop(deck, true);
            return;
        }

        var beatSeconds = 60.0 / track.Bpm.Value;
        var loopLength = beats * beatSeconds;
        var duration = Math.Max(0.0, _audio.GetDuration(deck).TotalSeconds);
        // The start snaps down to the beat grid counted from zero. At 120 BPM, a position of 10.3
        // s gives 10.0 s.
        var start = Math.Floor(Math.Max(0.0, _audio.GetPosition(deck).TotalSeconds) / beatSeconds) * beatSeconds;
        // A loop that would overrun the track is pulled back to end at the duration. An unknown
        // duration of zero skips this step.
        if (duration > 0 && start + loopLength > duration) start = Math.Max(0.0, duration - loopLength);

        state.LoopActive = true;
        state.LoopBeats = beats;
        state.LoopStartSeconds = start;
        // MinValue makes sure the first wrap is not held back by the 80 ms throttle in
        // ProcessDeckLoop.
        state.LastLoopSeekUtc = DateTime.MinValue;
        UpdateLoopButtons(deck);
        RefreshDeckWaveformMarkers(deck);
        StatusText.Text = $"Deck {deck}: {beats}-Beat-Loop aktiv ab {FormatPerformanceTime(start)}.";
    }

    /// <summary>
    /// Does nothing unless a loop is active and the deck is playing. If the track has lost its BPM,
    /// the loop is dropped.
    /// </summary>
    private void ProcessDeckLoop(DeckId deck)
    {
        var state = GetPerformanceState(deck);
        if (!state.LoopActive || !_audio.IsPlaying(deck)) return;
        var track = GetDeckTrack(deck);
        if (track?.Bpm is not > 0)
        {
            ClearDeckLoop(deck, false);
            return;
        }

        var beatSeconds = 60.0 / track.Bpm.Value;
        var loopEnd = state.LoopStartSeconds + (state.LoopBeats * beatSeconds);
        // Wraps 18 ms before the computed end. Example: an 8-beat loop at 120 BPM from 10 s ends
        // at 14 s and wraps once the position reaches 13.982 s.
        if (_audio.GetPosition(deck).TotalSeconds < loopEnd - 0.018) return;
        // Allows at most one wrap seek per 80 ms, so calls that arrive before the position
        // reflects the last seek do not seek again.
        if (DateTime.UtcNow - state.LastLoopSeekUtc < TimeSpan.FromMilliseconds(80)) return;
        state.LastLoopSeekUtc = DateTime.UtcNow;
        SeekDeck(deck, state.LoopStartSeconds);
    }

    private void ClearDeckLoop(DeckId deck, bool updateStatus)
    {
        var state = GetPerformanceState(deck);
        // Captured before clearing so the status message appears only when a loop was actually on.
        var wasActive = state.LoopActive;
        state.ClearLoop();
        UpdateLoopButtons(deck);
        RefreshDeckWaveformMarkers(deck);
        if (updateStatus && wasActive) StatusText.Text = $"Deck {deck}: Loop ausgeschaltet.";
    }

    private void UpdateHotCueButtons(DeckId deck)
    {
        // Skips the work until the window is loaded.
        if (!IsLoaded) return;
        var track = GetDeckTrack(deck);
        // Uses create false so refreshing the display never creates cue entries.
        var slots = track is null ? null : GetHotCueSlots(track.Id, false);
        var buttons = GetHotCueButtons(deck);
        var filled = deck == DeckId.A ? MediaColor.FromRgb(20, 119, 151) : MediaColor.FromRgb(105, 48, 139);
        var filledBorder = deck == DeckId.A ? MediaColor.FromRgb(91, 229, 255) : MediaColor.FromRgb(218, 156, 255);
        for (var index = 0; index < buttons.Length; index++)
        {
            var button = buttons[index];
            var value = slots?[index];
            // The buttons are disabled while the deck has no track. Empty slots use the dark
            // palette, and filled slots use the deck's colour.
            button.IsEnabled = track is not null;
            button.Background = new SolidColorBrush(value is null ? MediaColor.FromRgb(10, 23, 36) : filled);
            button.BorderBrush = new SolidColorBrush(value is null ? MediaColor.FromRgb(43, 76, 97) : filledBorder);
            button.Foreground = new SolidColorBrush(value is null ? MediaColor.FromRgb(150, 171, 184) : MediaColors.White);
            button.ToolTip = value is null
                ? $"C{index + 1}: Linksklick speichert die aktuelle Beat-Position"
                : $"C{index + 1}: {FormatPerformanceTime(value.Value)} · Linksklick springen · Rechtsklick löschen";
        }
    }

    private void UpdateLoopButtons(DeckId deck)
    {
        if (!IsLoaded) return;
        var state = GetPerformanceState(deck);
        foreach (var button in GetLoopButtons(deck))
        {
            // The loop length is read from the button's content text. Non-numeric content gives 0,
            // which never matches the 4–32 lengths that Loop_Click sets.
            var value = int.TryParse(button.Content?.ToString(), out var parsed) ? parsed : 0;
            button.IsChecked = state.LoopActive && state.LoopBeats == value;
        }
    }

    private void AddPerformanceMarkers(ICollection<WaveformTimelineMarker> markers, DeckId deck, Guid trackId, double durationSeconds)
    {
        var cues = GetHotCueSlots(trackId, false);
        if (cues is not null)
        {
            for (var index = 0; index < cues.Length; index++)
            {
                // Cues that lie beyond the given duration are skipped.
                if (cues[index] is not double value || value > durationSeconds) continue;
                markers.Add(WaveformTimelineMarker.Point(value, WaveformMarkerKind.HotCue, $"C{index + 1}"));
            }
        }

        var state = GetPerformanceState(deck);
        var track = GetDeckTrack(deck);
        // Loop state belongs to the deck, so the range is drawn only for the track that is
        // currently loaded there.
        if (!state.LoopActive || track?.Id != trackId || track.Bpm is not > 0) return;
        // The loop's end is cut off at the duration.
        var loopEnd = Math.Min(durationSeconds, state.LoopStartSeconds + ((state.LoopBeats * 60.0) / track.Bpm.Value));
        markers.Add(WaveformTimelineMarker.Range(state.LoopStartSeconds, loopEnd, WaveformMarkerKind.Loop, $"LOOP {state.LoopBeats}"));
    }

    /// <summary>
    /// Example: "B:-4" gives deck B and value −4. Any prefix other than "B" (in any case) means
    /// deck A. The defaults stay set when parsing fails.
    /// </summary>
    private static bool TryParsePerformanceTag(object sender, out DeckId deck, out int value)
    {
        deck = DeckId.A;
        value = 0;
        if (sender is not FrameworkElement { Tag: string tag }) return false;
        // The limit of 2 keeps any further colons in the value part, so int.TryParse then fails
        // and the method returns false.
        var parts = tag.Split(':', 2);
        if (parts.Length != 2 || !int.TryParse(parts[1], out value)) return false;
        deck = string.Equals(parts[0], "B", StringComparison.OrdinalIgnoreCase) ? DeckId.B : DeckId.A;
        return true;
    }

    private TrackMetadata? GetDeckTrack(DeckId deck) => deck == DeckId.A ? _deckA.Track : _deckB.Track;
    private DeckPerformanceState GetPerformanceState(DeckId deck) => deck == DeckId.A ? _deckAPerformance : _deckBPerformance;

    /// <summary>
    /// Each track gets one fixed four-slot array. The stored instance itself is returned, so
    /// callers change the saved cues in place.
    /// </summary>
    private double?[]? GetHotCueSlots(Guid trackId, bool create)
    {
        if (_hotCuesByTrackId.TryGetValue(trackId, out var slots)) return slots;
        if (!create) return null;
        slots = new double?[4];
        _hotCuesByTrackId[trackId] = slots;
        return slots;
    }

    private FrameworkButton[] GetHotCueButtons(DeckId deck) => deck == DeckId.A
        ? new[] { DeckAHotCue1, DeckAHotCue2, DeckAHotCue3, DeckAHotCue4 }
        : new[] { DeckBHotCue1, DeckBHotCue2, DeckBHotCue3, DeckBHotCue4 };

    private ToggleButton[] GetLoopButtons(DeckId deck) => deck == DeckId.A
        ? new[] { DeckALoop4, DeckALoop8, DeckALoop16, DeckALoop32 }
        : new[] { DeckBLoop4, DeckBLoop8, DeckBLoop16, DeckBLoop32 };

    private void SeekDeck(DeckId deck, double seconds)
    {
        var duration = Math.Max(0.0, _audio.GetDuration(deck).TotalSeconds);
        // With a known duration, the seek is clamped to [0, duration]. With a duration of 0, the
        // upper bound is the value itself, so only negative values are clamped.
        var clamped = TimeSpan.FromSeconds(Math.Clamp(seconds, 0.0, duration > 0 ? duration : Math.Max(0.0, seconds)));
        _audio.Seek(deck, clamped);
        (deck == DeckId.A ? _deckA : _deckB).Seek(clamped);
    }

    private static double QuantizeToNearestBeat(TrackMetadata track, double seconds)
    {
        // Without a BPM, the position is only kept non-negative.
        if (track.Bpm is not > 0) return Math.Max(0.0, seconds);
        var beat = 60.0 / track.Bpm.Value;
        return Math.Max(0.0, Math.Round(seconds / beat) * beat);
    }

    /// <summary>
    /// The format shows minutes, seconds and hundredths. Custom TimeSpan "mm" is the minutes
    /// component only, so whole hours are not shown.
    /// </summary>
    private static string FormatPerformanceTime(double seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"mm\:ss\.ff");

    private void Position_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Reacts only to user drags. UpdateDeckDisplays sets _positionUpdate during its own
        // updates, and mouse capture shows the slider is being dragged.
        if (!_positionUpdate && sender is Slider { IsMouseCaptureWithin: true })
        {
            var deck = sender == DeckAPosition ? DeckId.A : DeckId.B;
            // The loop is cleared so it does not pull playback back after the drag.
            ClearDeckLoop(deck, false);
            SeekDeck(deck, e.NewValue);
            SchedulePlayerStateSave();
        }
    }

    private void UpdatePlaybackPowerRequest()
    {
        // Any deck, preview, drum bridge, remix clip or recording counts as activity.
        var shouldRequest = _audio.IsPlaying(DeckId.A) || _audio.IsPlaying(DeckId.B) || _audio.IsPreviewPlaying || _audio.IsDrumBridgePlaying || _audio.IsRemixClipPlaying || _recorder.IsRecording;
        // The OS is called only when the wanted state changes.
        if (shouldRequest == _playbackPowerRequestActive) return;
        var state = ExecutionState.Continuous;
        // Continuous on its own clears an earlier request. Adding the flags keeps the system and
        // the display awake.
        if (shouldRequest) state |= ExecutionState.SystemRequired | ExecutionState.DisplayRequired;
        try
        {
            // The flag is stored only when the call does not return None, so a failed call is
            // tried again on a later tick. Exceptions are swallowed.
            if (SetThreadExecutionState(state) != ExecutionState.None) _playbackPowerRequestActive = shouldRequest;
        }
        catch
        {
        }
    }

    private void ReleasePlaybackPowerRequest()
    {
        if (!_playbackPowerRequestActive) return;
        // The flag is cleared even if the call throws.
        try { SetThreadExecutionState(ExecutionState.Continuous); }
        catch { }
        _playbackPowerRequestActive = false;
    }


    /// <summary>
    /// Displays and power state update first. Tracking, history and recording checks then run on
    /// every tick, even while a global pause is active.
    /// </summary>
    private async void DeckTimer_Tick(object? sender, EventArgs e)
    {
        UpdatePlaybackPowerRequest();
        UpdateDeckDisplays();
        UpdateMonitorCDisplay();
        await TrackPlayedTitlesAsync();
        await UpdatePlayHistoryAsync();
        await CheckRecordingHealthAsync();
        // During a global pause, the auto-advance, the was-playing flags, the marker refresh and
        // the periodic save are all skipped.
        if (_globalPauseActive) return;

        var deckAPlaying = _audio.IsPlaying(DeckId.A);
        var deckBPlaying = _audio.IsPlaying(DeckId.B);
        if (!_aiPlayEnabled)
        {
            // In manual mode, a playlist advances only on the transition from playing to stopped,
            // and only within 600 ms of the track's end.
            if (_deckAWasPlaying && !deckAPlaying && IsAtTrackEnd(DeckId.A)) await AutoAdvanceAsync(DeckId.A);
            if (_deckBWasPlaying && !deckBPlaying && IsAtTrackEnd(DeckId.B)) await AutoAdvanceAsync(DeckId.B);
        }

        // Read again after any advance, so a newly started track counts as playing on the next
        // tick.
        _deckAWasPlaying = _audio.IsPlaying(DeckId.A);
        _deckBWasPlaying = _audio.IsPlaying(DeckId.B);

        if (_aiPlayEnabled)
        {
            await UpdateAutomaticPlaybackAsync();
        }

        RefreshDeckWaveformMarkers(DeckId.A);
        RefreshDeckWaveformMarkers(DeckId.B);
        // Player state is saved at most every 5 s from here.
        if (DateTime.UtcNow - _lastPeriodicStateSaveUtc >= TimeSpan.FromSeconds(5))
        {
            _lastPeriodicStateSaveUtc = DateTime.UtcNow;
            SchedulePlayerStateSave();
        }
    }



    private async Task TrackPlayedTitlesAsync()
    {
        // The busy flag makes overlapping calls return at once instead of running the marking
        // twice.
        if (_playedTrackingBusy) return;
        _playedTrackingBusy = true;
        try
        {
            await TryMarkDeckTrackPlayedAsync(DeckId.A);
            await TryMarkDeckTrackPlayedAsync(DeckId.B);
        }
        finally
        {
            _playedTrackingBusy = false;
        }
    }

    private async Task TryMarkDeckTrackPlayedAsync(DeckId deck)
    {
        // A title counts as played after 15 s of playback, but only while the crossfader passes at
        // least 0.12 gain on its path.
        if (!_audio.IsPlaying(deck) || _audio.GetPosition(deck) < TimeSpan.FromSeconds(15)) return;
        if (GetCrossfadePathGain(deck, CrossfaderSlider.Value) < 0.12) return;

        var track = deck == DeckId.A ? _deckA.Track : _deckB.Track;
        // HashSet.Add returns false for an id that is already marked, so each track is processed
        // once until the played set is reset.
        if (track is null || !_playedTrackIds.Add(track.Id)) return;

        try
        {
            if (_wishRepository is not null) await _wishRepository.UpdateStatusByTrackIdAsync(track.Id, WishStatus.Played);
            await RefreshActiveWishesAsync(false);
        }
        catch
        {
            // Der Wunsch bleibt aktiv, wenn die Datenbank kurzzeitig nicht verfügbar ist.
        }
        // These steps run even if the wish update failed.
        RememberPlayedArtist(track);
        UpdatePlayedResetButton();
        RefreshNextTrackRecommendations();
        SchedulePlayerStateSave();

        if (_aiPlayEnabled && IsDeckAiSelected(deck)) await RegisterAiTitleForAutomaticStyleChangeAsync(track);
        if (_aiPlayEnabled && _activeAiStyleOptions is not null)
        {
            // The number of titles left until the style change is floored at 0.
            StatusText.Text = $"Als gespielt markiert: {track.Artist} – {track.Title} · aktiver Stil: {GetStyleTargetLabel(_activeAiStyleOptions.Target)} · automatischer Wechsel in {Math.Max(0, AutomaticStyleChangeIntervalTitles - _aiTitlesSinceStyleSwitch)} Titeln.";
        }
        else
        {
            StatusText.Text = $"Als gespielt markiert: {track.Artist} – {track.Title}. Der Titel wird bis zum Reset nicht erneut vorgeschlagen.";
        }
    }

    private bool IsAtTrackEnd(DeckId deck)
    {
        var duration = _audio.GetDuration(deck);
        // A track counts as ended within 600 ms of its duration. An unknown duration of zero never
        // counts as ended.
        return duration > TimeSpan.Zero && _audio.GetPosition(deck) >= duration - TimeSpan.FromMilliseconds(600);
    }

    private async Task AutoAdvanceAsync(DeckId deck)
    {
        // A per-deck flag blocks a second advance while one is still loading.
        if ((deck == DeckId.A && _autoAdvanceA) || (deck == DeckId.B && _autoAdvanceB)) return;
        var playlist = deck == DeckId.A ? DeckAPlaylist : DeckBPlaylist;
        if (playlist.Count == 0) return;
        if (deck == DeckId.A) _autoAdvanceA = true; else _autoAdvanceB = true;
        try
        {
            // Always loads the first playlist entry.
            await LoadPlaylistItemAsync(deck, playlist[0], true, false);
            StatusText.Text = $"Playlist {deck}: nächster Titel wurde automatisch gestartet.";
        }
        finally
        {
            // The finally block resets the flag even when loading throws.
            if (deck == DeckId.A) _autoAdvanceA = false; else _autoAdvanceB = false;
        }
    }

    private void UpdateDeckDisplays()
    {
        // _positionUpdate makes Position_ValueChanged ignore the slider changes made below.
        _positionUpdate = true;
        UpdateDeckDisplay(DeckId.A, DeckAPosition, DeckATime, DeckAPlayButton);
        UpdateDeckDisplay(DeckId.B, DeckBPosition, DeckBTime, DeckBPlayButton);
        _positionUpdate = false;
    }

    private void UpdateDeckDisplay(DeckId deck, Slider slider, TextBlock time, FrameworkButton playButton)
    {
        var position = _audio.GetPosition(deck);
        var duration = _audio.GetDuration(deck);
        // While the user drags the slider, its range and value are left alone.
        if (!slider.IsMouseCaptureWithin)
        {
            // Keeping the maximum at 1 or more gives an empty deck a valid slider range.
            slider.Maximum = Math.Max(1, duration.TotalSeconds);
            slider.Value = Math.Min(slider.Maximum, position.TotalSeconds);
        }
        time.Text = $"{position:mm\\:ss} / {duration:mm\\:ss}";
        playButton.Content = _audio.IsPlaying(deck) ? "⏸ PAUSE" : "▶ PLAY";
        UpdateHeaderWaveformProgress(deck, position, duration);
        UpdateBeatGrid(deck, position);
    }
}
