/*
 * Keeps each session's play history as an append-only journal and rebuilds the current list from
 * it for reading and export. Playback entries and public/private corrections are both appended
 * through HashJournal to the one file that GetJournalPath gives for the session. ReadEntriesAsync
 * replays that journal, keeps the last version of each entry id, applies the last correction for
 * each entry and sorts the result. The CSV, text, Excel and PDF exports read through
 * ReadEntriesAsync and keep only public entries, while the session package keeps every entry. Each
 * export creates the target's folder before writing.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ZalreDor.Core.Contracts;
using ZalreDor.Core.Models;

namespace ZalreDor.Recording;

public sealed class PlayHistoryLogger : IPlayHistoryLogger
{
    private readonly string _root;

    /// <summary>
    /// A null or blank root falls back to a folder under the common application data directory; any
    /// other root is made absolute once, here, so a relative root is resolved against the current
    /// directory at construction.
    /// </summary>
    public PlayHistoryLogger(string? root = null) => _root = string.IsNullOrWhiteSpace(root) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DJ-Play 4.0", "Sessions", "PlayHistory") : Path.GetFullPath(root);

    /// <summary>
    /// The same EntryId may be appended many times, for example as interim checkpoints and then a
    /// final entry; the reader keeps only the last one.
    /// </summary>
    public Task AppendAsync(PlayHistoryEntry entry, CancellationToken cancellationToken = default) =>
        HashJournal.AppendAsync(GetJournalPath(entry.SessionId), "PLAYBACK", entry, cancellationToken);

    /// <summary>
    /// A correction never rewrites the stored entry: it is a separate record stamped with the local
    /// time. The entryId is not checked here, and the reader ignores corrections whose entry it
    /// cannot find.
    /// </summary>
    public Task SetPublicStatusAsync(Guid sessionId, Guid entryId, bool isPublic, string? note = null, CancellationToken cancellationToken = default) =>
        HashJournal.AppendAsync(GetJournalPath(sessionId), "CORRECTION", new PlayHistoryCorrection(entryId, sessionId, isPublic, note, DateTimeOffset.Now), cancellationToken);

    public async Task<IReadOnlyList<PlayHistoryEntry>> ReadEntriesAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        var path = GetJournalPath(sessionId);
        // With no journal yet the result is empty, though GetJournalPath has already created the
        // root folder.
        if (!File.Exists(path)) return [];

        var entries = new Dictionary<Guid, PlayHistoryEntry>();
        // Holds the journal position of the latest write of each entry, used to break ties between
        // equal StartedAt values.
        var order = new Dictionary<Guid, int>();
        var corrections = new Dictionary<Guid, PlayHistoryCorrection>();
        // Counts every envelope, corrections and unknown types included, so only the relative
        // order of the numbers matters.
        var sequence = 0;

        foreach (var envelope in await HashJournal.ReadSnapshotAsync(path, cancellationToken).ConfigureAwait(false))
        {
            sequence++;
            // Envelopes of any other type are skipped without error.
            if (envelope.Type == "PLAYBACK")
            {
                var entry = JsonSerializer.Deserialize<PlayHistoryEntry>(envelope.PayloadJson, JsonOptions.Compact);
                if (entry is not null)
                {
                    // Later versions overwrite earlier ones: a checkpoint at position 3 and a
                    // final write at position 7 leave the final entry, with order 7.
                    entries[entry.EntryId] = entry;
                    order[entry.EntryId] = sequence;
                }
            }
            else if (envelope.Type == "CORRECTION")
            {
                var correction = JsonSerializer.Deserialize<PlayHistoryCorrection>(envelope.PayloadJson, JsonOptions.Compact);
                // The last correction in the journal wins for each entry, wherever the entry
                // itself appears.
                if (correction is not null) corrections[correction.EntryId] = correction;
            }
        }

        // A correction applies to its target even if it was written later in the journal.
        foreach (var (entryId, correction) in corrections)
        {
            // Corrections for entry ids with no PLAYBACK record are dropped.
            if (entries.TryGetValue(entryId, out var entry))
            {
                // The record copy replaces the note even when the correction's note is null.
                entries[entryId] = entry with
                {
                    IsPublic = correction.IsPublic,
                    CorrectionNote = correction.Note
                };
            }
        }

        // Every entry has an order value, so the default of GetValueOrDefault is never used.
        return [.. entries.Values.OrderBy(entry => entry.StartedAt).ThenBy(entry => order.GetValueOrDefault(entry.EntryId))];
    }

    public async Task ExportCsvAsync(Guid sessionId, string targetPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        EnsureTargetDirectory(targetPath);
        // Hidden entries are removed before numbering, so the running numbers have no gaps.
        var entries = (await ReadEntriesAsync(sessionId, cancellationToken).ConfigureAwait(false)).Where(entry => entry.IsPublic).ToArray();
        var builder = new StringBuilder();
        builder.AppendLine(string.Join(';', ExportHeaders));

        for (var index = 0; index < entries.Length; index++)
        {
            // The number column is written unquoted; every other cell goes through Csv, and cells
            // are separated by semicolons.
            builder.Append(index + 1).Append(';').AppendJoin(';', ExportCells(entries[index]).Select(Csv)).AppendLine();
        }

        // UTF8Encoding(true) writes a byte order mark; an existing file is overwritten.
        await File.WriteAllTextAsync(targetPath, builder.ToString(), new UTF8Encoding(true), cancellationToken).ConfigureAwait(false);
    }

    public async Task ExportTextAsync(Guid sessionId, string targetPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        EnsureTargetDirectory(targetPath);
        var entries = (await ReadEntriesAsync(sessionId, cancellationToken).ConfigureAwait(false)).Where(entry => entry.IsPublic).ToArray();
        var builder = new StringBuilder();
        builder.AppendLine("DJ-PLAY 4.0 – GESPIELTE WERKE");
        builder.AppendLine(new string('=', 72));
        for (var index = 0; index < entries.Length; index++)
        {
            var entry = entries[index];
            builder.Append(index + 1).Append(". ").Append(entry.Artist).Append(" – ").AppendLine(entry.Title);
            // The date and duration formats here are fixed patterns, while the separator between
            // fields is a middle dot.
            builder.Append("   ").Append(entry.StartedAt.ToString("dd.MM.yyyy HH:mm:ss"))
                   .Append(" · ").Append(FormatDuration(entry.AudibleDuration))
                   .Append(" · ").Append(FriendlyUse(entry.Use));
            // ISRC and stem usage are added only when they are not blank, so lines vary in length.
            if (!string.IsNullOrWhiteSpace(entry.Isrc)) builder.Append(" · ISRC ").Append(entry.Isrc);
            if (!string.IsNullOrWhiteSpace(entry.StemUsage)) builder.Append(" · ").Append(entry.StemUsage);
            builder.AppendLine();
        }

        await File.WriteAllTextAsync(targetPath, builder.ToString(), new UTF8Encoding(true), cancellationToken).ConfigureAwait(false);
    }

    public async Task ExportExcelAsync(Guid sessionId, string targetPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        EnsureTargetDirectory(targetPath);
        var entries = (await ReadEntriesAsync(sessionId, cancellationToken).ConfigureAwait(false)).Where(entry => entry.IsPublic).ToArray();
        // XlsxWriter gets the same filtered, numbered-in-order public list as the CSV export.
        XlsxWriter.Write(targetPath, entries);
    }

    public async Task ExportPdfAsync(Guid sessionId, string targetPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        EnsureTargetDirectory(targetPath);
        var entries = (await ReadEntriesAsync(sessionId, cancellationToken).ConfigureAwait(false)).Where(entry => entry.IsPublic).ToArray();
        SimplePdfWriter.Write(targetPath, entries);
    }

    public async Task ExportSessionPackageAsync(Guid sessionId, string targetPath, SessionEventInfo eventInfo, string recordingPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        EnsureTargetDirectory(targetPath);
        // Unlike the other exports, the package keeps hidden entries, together with their IsPublic
        // flag and correction note.
        var entries = await ReadEntriesAsync(sessionId, cancellationToken).ConfigureAwait(false);
        // An anonymous object, serialized with JsonOptions.Pretty, which therefore decides how the
        // property names appear in the file.
        var package = new
        {
            Schema = "ZalreDor.Session/1.0",
            SessionId = sessionId,
            Event = eventInfo,
            RecordingPath = recordingPath,
            ExportedAt = DateTimeOffset.Now,
            IntegrityAlgorithm = "SHA-256 hash chain",
            PlaybackEntries = entries
        };
        await File.WriteAllTextAsync(targetPath, JsonSerializer.Serialize(package, JsonOptions.Pretty), new UTF8Encoding(true), cancellationToken).ConfigureAwait(false);
    }

    public string GetJournalPath(Guid sessionId)
    {
        // Creates the root folder on every call, reads included, so the returned path always has
        // an existing parent.
        Directory.CreateDirectory(_root);
        return Path.Combine(_root, $"{sessionId}.journal");
    }

    private static void EnsureTargetDirectory(string targetPath)
    {
        // GetFullPath resolves relative targets first; a path with no parent folder gives a null
        // or empty directory and nothing is created.
        var directory = Path.GetDirectoryName(Path.GetFullPath(targetPath));
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// Column headers of the CSV and Excel exports; the first column is the running number.
    /// </summary>
    internal static readonly string[] ExportHeaders = ["Nr.", "Titel", "Interpret", "Album", "Komponist", "Textdichter", "Bearbeiter", "Version", "Verlag", "Werknummer", "ISRC", "Datum", "Beginn", "Ende", "Spieldauer", "Verwendung", "Deck/Quelle", "Tempo %", "Tonhöhe %", "Stem/Hook", "KI-Auswahl", "Max. Masteranteil", "Datei", "Eintrag-ID", "Session-ID"];

    /// <summary>
    /// The values of one entry for the CSV and Excel exports, every column after the number.
    /// </summary>
    internal static string?[] ExportCells(PlayHistoryEntry entry) =>
    [
        entry.Title, entry.Artist, entry.Album, entry.Composer, entry.Lyricist, entry.Arranger, entry.Version, entry.Publisher, entry.WorkNumber, entry.Isrc,
        entry.StartedAt.ToString("yyyy-MM-dd"), entry.StartedAt.ToString("HH:mm:ss.fff"), entry.EndedAt.ToString("HH:mm:ss.fff"),
        FormatDuration(entry.AudibleDuration), FriendlyUse(entry.Use), entry.Deck?.ToString() ?? entry.Source,
        entry.TempoPercent.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture), entry.PitchPercent.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture),
        entry.StemUsage, entry.AiSelected ? "Ja" : "Nein", entry.MaxMasterGain.ToString("0.######", CultureInfo.InvariantCulture), entry.FilePath, entry.EntryId.ToString(), entry.SessionId.ToString()
    ];

    /// <summary>
    /// Any value outside the five named cases is written as its enum name.
    /// </summary>
    internal static string FriendlyUse(PlaybackUse use) => use switch
    {
        PlaybackUse.MainTrack => "Haupttitel",
        PlaybackUse.Teaser => "Teaser",
        PlaybackUse.Hook => "Hook",
        PlaybackUse.Mashup => "AI-Live-Mashup",
        PlaybackUse.Sampler => "Sampler",
        _ => use.ToString()
    };

    /// <summary>
    /// Durations under one hour drop the hour field: 3 min 5 s gives "03:05", while 1 h 2 min 3 s
    /// gives "01:02:03".
    /// </summary>
    internal static string FormatDuration(TimeSpan duration) => duration.TotalHours >= 1 ? duration.ToString(@"hh\:mm\:ss") : duration.ToString(@"mm\:ss");

    /// <summary>
    /// Wraps every value in quotes and doubles inner quotes, so He said "hi" becomes "He said
    /// ""hi""" and null becomes "".
    /// </summary>
    private static string Csv(string? value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
}
