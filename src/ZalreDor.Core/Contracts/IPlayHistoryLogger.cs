/*
 * Contract for a per-session play history: entries are appended, read back, flagged public or not
 * with an optional note, and exported to a target path as CSV, text, Excel or PDF. Every read,
 * flag and export is keyed by the session's Guid, and SetPublicStatusAsync also needs the entry's
 * Guid to pick one entry.
 */
using ZalreDor.Core.Models;

namespace ZalreDor.Core.Contracts;

public interface IPlayHistoryLogger
{
    Task AppendAsync(PlayHistoryEntry entry, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PlayHistoryEntry>> ReadEntriesAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);

    Task SetPublicStatusAsync(
        Guid sessionId,
        Guid entryId,
        bool isPublic,
        string? note = null,
        CancellationToken cancellationToken = default);

    Task ExportCsvAsync(
        Guid sessionId,
        string targetPath,
        CancellationToken cancellationToken = default);

    Task ExportTextAsync(
        Guid sessionId,
        string targetPath,
        CancellationToken cancellationToken = default);

    Task ExportExcelAsync(
        Guid sessionId,
        string targetPath,
        CancellationToken cancellationToken = default);

    Task ExportPdfAsync(
        Guid sessionId,
        string targetPath,
        CancellationToken cancellationToken = default);
}
