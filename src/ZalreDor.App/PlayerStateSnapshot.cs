/*
 * Immutable records hold a saved snapshot of the player: both playlists, both decks, the mixer,
 * the library folder and the transition and auto-EQ settings, tagged with a Version number.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalreDor.App;

/// <summary>
/// Every parameter from PlayedTrackIds on has a default, so callers can leave them out and still
/// build a snapshot.
/// </summary>
internal sealed record PlayerStateSnapshot(
    int Version,
    DateTime SavedAtUtc,
    List<PlaylistItemState> PlaylistA,
    List<PlaylistItemState> PlaylistB,
    DeckStateSnapshot DeckA,
    DeckStateSnapshot DeckB,
    MixerStateSnapshot Mixer,
    string SelectedLibraryFolder,
    int TransitionBars,
    string TransitionStyle,
    bool VocalSafe,
    List<Guid>? PlayedTrackIds = null,
    bool WriteOriginalMp3Tags = false,
    Dictionary<Guid, List<double?>>? HotCues = null,
    bool DrumBridge = false,
    bool AutoEq = false,
    string AutoEqStrength = "Gentle",
    double AutoEqMaxCorrectionDb = 3.0,
    bool AutoEqOnlyProblemTracks = true,
    double AutoEqTransitionSeconds = 1.5,
    bool StemSeparationEnabled = true);
/// <summary>
/// A playlist entry refers to its track only by id, and Score may be null.
/// </summary>
internal sealed record PlaylistItemState(Guid TrackId, bool AiSelected, double? Score);
/// <summary>
/// TrackId is nullable, so a deck snapshot can exist without any track.
/// </summary>
internal sealed record DeckStateSnapshot(
    Guid? TrackId,
    double PositionSeconds,
    double TempoPercent,
    bool KeyLock,
    double Gain,
    double LowDb,
    double MidDb,
    double HighDb);
/// <summary>
/// Crossfader position (−1 deck A … 1 deck B) and headphone monitor gain.
/// </summary>
internal sealed record MixerStateSnapshot(double Crossfader, double MonitorGain);
