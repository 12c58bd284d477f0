/*
 * Holds tracks in memory keyed by Id, so upserting a track whose Id is already present replaces
 * the stored track. Search matches a case-insensitive substring in the title or the artist.
 */
using ZalreDor.Core.Models;

namespace ZalreDor.Library;

public sealed class TrackLibrary
{
    private readonly Dictionary<Guid, TrackMetadata> _tracks = new();

    public IReadOnlyCollection<TrackMetadata> Tracks => _tracks.Values;

    public void Upsert(TrackMetadata track)
    {
        _tracks[track.Id] = track;
    }

    public IEnumerable<TrackMetadata> Search(string text)
    {
        return _tracks.Values.Where(x =>
            x.Title.Contains(text, StringComparison.OrdinalIgnoreCase) ||
            x.Artist.Contains(text, StringComparison.OrdinalIgnoreCase));
    }
}
