/*
 * Replays a short session through a playback tracker into a play-history logger writing under a
 * per-test temporary folder. It then checks the read-back entries, public/private corrections, the
 * CSV, text, Excel and PDF exports, the JSON session package and the hash-chained journal.
 * PlaySessionAsync is the shared input for most tests, and every read and export is keyed by the
 * tracker's session id. Dispose deletes the folder together with everything the logger and the
 * exports wrote into it.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ZalreDor.Core.Models;
using ZalreDor.Recording;

namespace ZalreDor.Tests.Recording;

public sealed class PlayHistoryTests : IDisposable
{
    /// <summary>
    /// A fixed start time with a fixed offset keeps the times printed in the exports predictable,
    /// as the exact PDF line checks.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 5, 1, 21, 0, 0, TimeSpan.FromHours(2));
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own unique temporary
    /// folder.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("zalredor-history-").FullName;
    /// <summary>
    /// Only this track carries an ISRC, so only its export lines show one.
    /// </summary>
    private readonly TrackMetadata _first = new(Guid.NewGuid(), "/music/atemlos.mp3", "Atemlos", "Helene Fischer", Isrc: "DEA621300245");
    private readonly TrackMetadata _second = new(Guid.NewGuid(), "/music/wolken.mp3", "Über den Wolken", "Reinhard Mey");
    private readonly PlayHistoryLogger _logger;
    private readonly PlaybackHistoryTracker _tracker;

    public PlayHistoryTests()
    {
        _logger = new PlayHistoryLogger(Path.Combine(_directory, "PlayHistory"));
        // Each tracker gets a fresh session id, which separates this test's journal from any
        // other.
        _tracker = new PlaybackHistoryTracker(_logger, Guid.NewGuid());
    }

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// Deck A plays 20 s sampled every 5 s (so checkpoints are written), deck B 6 s, then the remix
    /// engine adds an 8 s clip, as MainWindow logs it.
    /// </summary>
    private async Task PlaySessionAsync()
    {
        // Updates at 0, 5, 10, 15 and 20 s span the 20 s AudibleDuration asserted for this play.
        for (var second = 0; second <= 20; second += 5)
        {
            await _tracker.UpdateAsync(DeckId.A, _first, true, 0.8, false, timestamp: T0.AddSeconds(second));
        }
        // The stop update at the same 20 s timestamp closes the play without adding audible time.
        await _tracker.UpdateAsync(DeckId.A, _first, false, 0, false, timestamp: T0.AddSeconds(20));
        // Deck B's last flag differs from deck A's, and its play is read back with Use Teaser
        // instead of MainTrack.
        await _tracker.UpdateAsync(DeckId.B, _second, true, 1.0, true, timestamp: T0.AddSeconds(30));
        await _tracker.UpdateAsync(DeckId.B, _second, false, 0, true, timestamp: T0.AddSeconds(36));
        // The external clip is appended with explicit start, end and duration and becomes the
        // third entry, with Source "Remix-Engine".
        await _tracker.AppendExternalAsync(_second, PlaybackUse.Sampler, T0.AddSeconds(40), T0.AddSeconds(48), TimeSpan.FromSeconds(8), 0.5, 0.5, aiSelected: true, source: "Remix-Engine", stemUsage: "Drums: Hook");
    }

    /// <summary>
    /// The test never creates the Export folder, so each export has to create it.
    /// </summary>
    private string Target(string name) => Path.Combine(_directory, "Export", name);

    [Fact]
    public async Task SessionPlaysAreAppendedAndReadBackOncePerPlay()
    {
        await PlaySessionAsync();

        // Deck A's sampled updates collapse into a single final entry when read back.
        var entries = await _logger.ReadEntriesAsync(_tracker.SessionId);

        Assert.Equal(["Atemlos", "Über den Wolken", "Über den Wolken"], entries.Select(entry => entry.Title));
        Assert.Equal([PlaybackUse.MainTrack, PlaybackUse.Teaser, PlaybackUse.Sampler], entries.Select(entry => entry.Use));
        Assert.Equal(TimeSpan.FromSeconds(20), entries[0].AudibleDuration);
        Assert.Equal(DeckId.B, entries[1].Deck);
        Assert.Equal("Remix-Engine", entries[2].Source);
        Assert.All(entries, entry => Assert.True(entry.IsFinal));
    }

    [Fact]
    public async Task CorrectionHidesEntryFromExportsButKeepsItInJournal()
    {
        await PlaySessionAsync();
        var hidden = (await _logger.ReadEntriesAsync(_tracker.SessionId))[1];

        // Marking the entry non-public records a correction note and does not remove the entry.
        await _logger.SetPublicStatusAsync(_tracker.SessionId, hidden.EntryId, false, "Privat");

        var entries = await _logger.ReadEntriesAsync(_tracker.SessionId);
        // All three entries are still read back; only the flag and the note change.
        Assert.Equal(3, entries.Count);
        Assert.False(entries[1].IsPublic);
        Assert.Equal("Privat", entries[1].CorrectionNote);
        await _logger.ExportCsvAsync(_tracker.SessionId, Target("gema.csv"));
        var csv = await File.ReadAllTextAsync(Target("gema.csv"));
        Assert.DoesNotContain(hidden.EntryId.ToString(), csv);
        // Three non-empty lines means the header plus the two public entries.
        Assert.Equal(3, csv.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        // The hidden play's PLAYBACK record stays in the journal, and the correction is appended
        // as the last record.
        var journal = await HashJournal.ReadSnapshotAsync(_logger.GetJournalPath(_tracker.SessionId), default);
        Assert.Contains(journal, envelope => envelope.Type == "PLAYBACK" && envelope.PayloadJson.Contains(hidden.EntryId.ToString()));
        Assert.Equal("CORRECTION", journal[^1].Type);
    }

    [Fact]
    public async Task CsvExportHoldsOneRowPerEntry()
    {
        await PlaySessionAsync();

        await _logger.ExportCsvAsync(_tracker.SessionId, Target("gema.csv"));

        var lines = await File.ReadAllLinesAsync(Target("gema.csv"));
        // Four lines means the header plus one row per entry.
        Assert.Equal(4, lines.Length);
        Assert.StartsWith("Nr.;Titel;Interpret", lines[0]);
        // Rows are numbered from 1, separated by semicolons, and text fields are quoted.
        Assert.StartsWith("1;\"Atemlos\";\"Helene Fischer\"", lines[1]);
        // The MainTrack use is exported under the German label "Haupttitel".
        Assert.Contains("\"Haupttitel\"", lines[1]);
        Assert.StartsWith("3;\"Über den Wolken\";\"Reinhard Mey\"", lines[3]);
        Assert.Contains("\"Drums: Hook\"", lines[3]);
    }

    [Fact]
    public async Task TextExportListsEveryEntry()
    {
        await PlaySessionAsync();

        await _logger.ExportTextAsync(_tracker.SessionId, Target("gema.txt"));

        var text = await File.ReadAllTextAsync(Target("gema.txt"));
        Assert.Contains("1. Helene Fischer – Atemlos", text);
        Assert.Contains("2. Reinhard Mey – Über den Wolken", text);
        Assert.Contains("3. Reinhard Mey – Über den Wolken", text);
        Assert.Contains("ISRC DEA621300245", text);
    }

    [Fact]
    public async Task ExcelExportSheetHoldsTheCsvRows()
    {
        await PlaySessionAsync();

        await _logger.ExportExcelAsync(_tracker.SessionId, Target("gema.xlsx"));
        // The CSV is written next to the workbook as the reference for the sheet's cells.
        await _logger.ExportCsvAsync(_tracker.SessionId, Target("gema.csv"));

        // The .xlsx file is a zip package; the workbook and the first sheet are read from it as
        // XML.
        using var zip = ZipFile.OpenRead(Target("gema.xlsx"));
        Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
        Assert.NotNull(zip.GetEntry("xl/workbook.xml"));
        using var sheetStream = zip.GetEntry("xl/worksheets/sheet1.xml")!.Open();
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var rows = XDocument.Load(sheetStream).Descendants(ns + "row")
            .Select(row => row.Elements(ns + "c").Select(cell => cell.Value).ToArray()).ToArray();
        // Splitting on ';' and trimming quotes works here because no field contains a semicolon or
        // a quote.
        var csvRows = (await File.ReadAllLinesAsync(Target("gema.csv")))
            .Select(line => line.Split(';').Select(field => field.Trim('"')).ToArray()).ToArray();
        // The sheet must match the CSV row for row and cell for cell, header included.
        Assert.Equal(csvRows, rows);
    }

    [Fact]
    public async Task PdfExportIsAValidPdfWithOneLinePerEntryAcrossPages()
    {
        await PlaySessionAsync();
        // The 45 extra clips bring the session to 3 + 45 = 48 entries, which forces a second page.
        for (var clip = 0; clip < 45; clip++)
        {
            await _tracker.AppendExternalAsync(_first, PlaybackUse.Hook, T0.AddMinutes(1 + clip), T0.AddMinutes(1 + clip).AddSeconds(4), TimeSpan.FromSeconds(4), 0.5, 0.5, aiSelected: true, source: "Remix-Engine", stemUsage: $"Vocals: Hook {clip}");
        }

        await _logger.ExportPdfAsync(_tracker.SessionId, Target("gema.pdf"));

        // Latin-1 maps each byte to exactly one char, so string indices equal byte offsets and the
        // xref offsets can index the string directly.
        var pdf = Encoding.Latin1.GetString(await File.ReadAllBytesAsync(Target("gema.pdf")));
        Assert.StartsWith("%PDF-1.4\n", pdf);
        Assert.EndsWith("%%EOF\n", pdf);
        // startxref gives the byte offset of the cross-reference table.
        var xref = int.Parse(Regex.Match(pdf, @"startxref\n(\d+)\n").Groups[1].Value);
        Assert.StartsWith("xref\n0 ", pdf[xref..]);
        // Each in-use xref entry holds a 10-digit byte offset, and entry n must point at the
        // header of object n + 1.
        var offsets = Regex.Matches(pdf[xref..], @"(\d{10}) 00000 n ").Select(match => int.Parse(match.Groups[1].Value)).ToArray();
        for (var index = 0; index < offsets.Length; index++)
        {
            Assert.StartsWith($"{index + 1} 0 obj\n", pdf[offsets[index]..]);
        }
        // Each /Length must equal the exact byte count of its stream, so "\nendstream" follows
        // immediately after that many bytes.
        foreach (Match stream in Regex.Matches(pdf, @"/Length (\d+) >>\nstream\n"))
        {
            Assert.StartsWith("\nendstream", pdf[(stream.Index + stream.Length + int.Parse(stream.Groups[1].Value))..]);
        }
        Assert.Contains("/Count 2", pdf);
        // One line per entry holds number, artist, separator byte, title, start time, mm:ss
        // duration, use label and ISRC, joined by " · ".
        Assert.Contains("(1. Helene Fischer \u0096 Atemlos · 01.05.2026 21:00:00 · 00:20 · Haupttitel · ISRC DEA621300245) Tj", pdf);
        Assert.Contains("(2. Reinhard Mey \u0096 Über den Wolken", pdf);
        // Entry 48 is the last hook clip, so it shows that the entry numbering runs on across the
        // page break.
        Assert.Contains("(48. Helene Fischer \u0096 Atemlos", pdf);
    }

    [Fact]
    public async Task SessionPackageHoldsEveryEntry()
    {
        await PlaySessionAsync();
        var eventInfo = new SessionEventInfo("Sommerfest", T0, Venue: "Stadthalle");

        // Only the session id, the event name and the entry titles are checked; the recording path
        // is simply passed through.
        await _logger.ExportSessionPackageAsync(_tracker.SessionId, Target("session.json"), eventInfo, "/rec/master.wav");

        using var package = JsonDocument.Parse(await File.ReadAllTextAsync(Target("session.json")));
        var root = package.RootElement;
        Assert.Equal(_tracker.SessionId, root.GetProperty("SessionId").GetGuid());
        Assert.Equal("Sommerfest", root.GetProperty("Event").GetProperty("EventName").GetString());
        // The package lists the entries in the same order as ReadEntriesAsync.
        Assert.Equal(["Atemlos", "Über den Wolken", "Über den Wolken"], root.GetProperty("PlaybackEntries").EnumerateArray().Select(entry => entry.GetProperty("Title").GetString()));
    }

    [Fact]
    public async Task EveryJournalEntryCarriesTheHashOfTheOneBefore()
    {
        // Concurrent appends (tracker and corrections) must not fork or interleave the chain.
        var appends = Enumerable.Range(0, 20).Select(clip => _tracker.AppendExternalAsync(_first, PlaybackUse.Hook, T0.AddSeconds(clip), T0.AddSeconds(clip + 4), TimeSpan.FromSeconds(4), 0.5, 0.5, aiSelected: true, source: "Remix-Engine", stemUsage: null))
            .Append(_logger.SetPublicStatusAsync(_tracker.SessionId, Guid.NewGuid(), false, "Test"));
        // Twenty tracker appends and one correction run concurrently. The correction's entry id is
        // new and matches no entry, yet it still adds a journal record, which makes 21.
        await Task.WhenAll(appends);

        var journal = await HashJournal.ReadSnapshotAsync(_logger.GetJournalPath(_tracker.SessionId), default);

        Assert.Equal(21, journal.Count);
        var previous = new string('0', 64);
        foreach (var envelope in journal)
        {
            Assert.Equal(previous, envelope.PreviousHash);
            // Each hash is the upper-case hex SHA-256 of the UTF-8 text "previous hash, type,
            // payload" joined by newlines.
            var expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{previous}\n{envelope.Type}\n{envelope.PayloadJson}")));
            Assert.Equal(expected, envelope.Hash);
            // Chaining each record's hash into the next record's expected PreviousHash makes any
            // fork or interleaving fail the test.
            previous = envelope.Hash;
        }
    }
}
