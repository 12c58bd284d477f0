/*
 * Runs one scenario against a wish repository that stores its data in a database file inside a
 * fresh test folder. The scenario first adds a wish and votes on it, then changes statuses and
 * priorities, and finally reads back the active list and the full list. It then checks that once a
 * wish is closed as not found, a new request for the same track starts a new wish instead of
 * adding a vote.
 */
using ZalreDor.Core.Models;
using ZalreDor.Library;

namespace ZalreDor.Tests.Library;

public class WishRepositoryTests
{
    [Fact]
    public async Task WishesAreVotedUpdatedAndListedInOrder()
    {
        var repository = new WishRepository(Path.Combine(TestAudio.NewFolder(), "wishes.db"));
        await repository.InitializeAsync();
        var first = new TrackMetadata(Guid.NewGuid(), "/music/1.mp3", "Eins", "Künstler");
        var second = new TrackMetadata(Guid.NewGuid(), "/music/2.mp3", "Zwei", "Künstler");
        var third = new TrackMetadata(Guid.NewGuid(), "/music/3.mp3", "Drei", "Künstler");

        var wish = await repository.AddOrVoteAsync(first, "Anna", WishPriority.Normal, WishTiming.Flexible);
        Assert.Equal(WishStatus.Waiting, wish.Status);
        // A second request for the same track with a blank requester adds a vote (2). It raises
        // the priority to High but keeps "Anna" and the first timing, Flexible.
        var voted = await repository.AddOrVoteAsync(first, " ", WishPriority.High, WishTiming.Soon);
        Assert.Equal((wish.Id, 2, WishPriority.High, "Anna", WishTiming.Flexible),
            (voted.Id, voted.Votes, voted.Priority, voted.RequestedBy, voted.Timing));

        var other = await repository.AddOrVoteAsync(second, null, WishPriority.High, WishTiming.Flexible);
        var played = await repository.AddOrVoteAsync(third, null, WishPriority.VeryHigh, WishTiming.Flexible);
        await repository.UpdateStatusAsync(played.Id, WishStatus.Played);
        // This targets the wish by its track's id rather than its own id, and here it hits the
        // same wish as `other`.
        await repository.UpdateStatusByTrackIdAsync(second.Id, WishStatus.Planned);
        await repository.UpdatePriorityAsync(other.Id, WishPriority.VeryHigh);

        var active = await repository.GetActiveAsync();
        // The played wish drops out of the active list, and `other` (VeryHigh, Planned) is
        // expected before `wish` (High).
        Assert.Equal(new[] { other.Id, wish.Id }, active.Select(item => item.Id));
        Assert.Equal(WishStatus.Planned, active[0].Status);
        var all = await repository.GetAllAsync();
        // The played wish is still returned by GetAllAsync, last in order, and setting its status
        // to Played gave it a PlayedAt.
        Assert.Equal(played.Id, all[^1].Id);
        Assert.NotNull(all[^1].PlayedAt);

        // A wish closed as not found is not voted up again: the new request is a new wish.
        await repository.UpdateStatusAsync(wish.Id, WishStatus.NotFound);
        var again = await repository.AddOrVoteAsync(first, null, WishPriority.Normal, WishTiming.Flexible);
        Assert.NotEqual(wish.Id, again.Id);
    }
}
