using ZalreDor.Core.Models;

namespace ZalreDor.App;

/// <summary>
/// An entry of a deck playlist; Display is the text the list shows. Score is the AI pick score
/// and null for manually added titles.
/// </summary>
public sealed record DeckPlaylistItem(Guid TrackId, bool AiSelected, double? Score, string Display)
{
    public static DeckPlaylistItem From(TrackMetadata track, bool aiSelected, double? score = null) =>
        new(track.Id, aiSelected, score, $"{(aiSelected ? "KI · " : string.Empty)}{track.Artist} – {track.Title}");
}
