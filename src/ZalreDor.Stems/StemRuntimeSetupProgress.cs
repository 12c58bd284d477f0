/*
 * Immutable setup progress report per profile, with optional byte counts and completion or error
 * flags.
 */
namespace ZalreDor.Stems;

public sealed record StemRuntimeSetupProgress(
    string Profile,
    string Stage,
    double Percent,
    long? BytesReceived = null,
    long? TotalBytes = null,
    bool IsCompleted = false,
    bool IsError = false);
