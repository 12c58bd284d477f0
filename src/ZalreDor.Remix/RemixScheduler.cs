/*
 * Orders clips by target sample and releases the earliest once playback reaches it; TryTake yields
 * at most one clip per call, so loop to drain several due clips.
 */
using System.Collections.Generic;

namespace ZalreDor.Remix;

public sealed class RemixScheduler
{
    private readonly PriorityQueue<RemixClip, long> _queue = new();

    public void Schedule(RemixClip clip, long targetSample)
    {
        _queue.Enqueue(clip, targetSample);
    }

    public bool TryTake(long sample, out RemixClip? clip)
    {
        if (_queue.TryPeek(out _, out var dueSample) && dueSample <= sample)
        {
            return _queue.TryDequeue(out clip, out _);
        }

        clip = null;
        return false;
    }
}
