/*
 * Enumerations shared by the core models for decks, analysis, track starts and ends, playback use,
 * stems, transitions, style targets and wishes. Each value takes its default ordinal, counting
 * from zero in declaration order.
 */
namespace ZalreDor.Core.Models;

public enum DeckId
{
    A,
    B
}

public enum DeckState
{
    /// <summary>
    /// Empty is the zero value, so an unset DeckState reads as Empty.
    /// </summary>
    Empty,
    Ready,
    Playing,
    Paused,
    Faulted
}

public enum AnalysisState
{
    Pending,
    ReadingTags,
    AnalyzingAudio,
    Ready,
    NeedsReview,
    Failed,
    InventoryOnly
}

public enum TrackStartType
{
    /// <summary>
    /// Unknown is the zero value and the default for an unset start type.
    /// </summary>
    Unknown,
    SoftStart,
    PowerStart,
    BeatStart,
    VocalStart,
    InstrumentalStart,
    AtmosphericStart,
    ColdStart
}

public enum TrackEndType
{
    Unknown,
    SoftEnd,
    QuickEnd,
    HardEnd,
    FadeOut,
    BeatEnd,
    VocalEnd,
    AbruptEnd,
    LongOutro
}

public enum PlaybackUse
{
    MainTrack,
    Teaser,
    Hook,
    Mashup,
    Sampler
}

public enum StemKind
{
    Vocals,
    Drums,
    Bass,
    Guitar,
    Piano,
    Other
}

public enum TransitionStrength
{
    Gentle,
    Noticeable,
    Clear,
    Radical
}

public enum StyleTarget
{
    Automatic,
    HigherTempo,
    LowerTempo,
    MoreVocals,
    LessVocals,
    MoreEnergy,
    Calmer,
    MoreGuitars,
    MoreElectronic,
    Modern,
    Classic,
    Surprise,
    Genre
}

/// <summary>
/// Underlying values run from Later = 0 to VeryHigh = 3, so numeric comparison follows this
/// declaration order.
/// </summary>
public enum WishPriority
{
    Later,
    Normal,
    High,
    VeryHigh
}

public enum WishTiming
{
    Flexible,
    Soon,
    Next15Minutes,
    Next30Minutes,
    AtStyleSwitch
}

public enum WishStatus
{
    Waiting,
    Suitable,
    BridgeRequired,
    Planned,
    Preparing,
    Playing,
    Played,
    Skipped,
    NotFound
}
