/*
 * Contract for recording a session, started either from a plain name or from event details, and
 * exposing its id, directory and recording path.
 */
using ZalreDor.Core.Models;

namespace ZalreDor.Core.Contracts;

public interface ISessionRecorder
{
    bool IsRecording { get; }
    Guid SessionId { get; }
    string SessionDirectory { get; }
    string RecordingPath { get; }

    Task StartAsync(string sessionName, CancellationToken cancellationToken = default);
    Task StartAsync(SessionEventInfo session, CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}
