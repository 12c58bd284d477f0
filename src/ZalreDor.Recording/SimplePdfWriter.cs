/*
 * Builds the text lines (a title, a blank line, then one numbered line per entry) and splits them
 * into page-sized chunks. It then assembles every PDF object as a byte array in memory and writes
 * them with a cross-reference table of their byte offsets. Each object's number is its list
 * position plus one, so the page tree's Kids references and each page's Contents reference depend
 * on the order in which objects are added. Reordering the additions breaks those references.
 */
using System.Globalization;
using System.Text;
using ZalreDor.Core.Models;

namespace ZalreDor.Recording;

/// <summary>
/// Writes play history entries as a plain PDF: landscape A4 pages in Helvetica, a title and one
/// line per entry, continued on as many pages as the entries need.
/// </summary>
public static class SimplePdfWriter
{
    private const double PageWidth = 842;
    private const double PageHeight = 595;
    private const double Margin = 40;
    private const double FontSize = 9;
    private const double Leading = 12;
    private static readonly Encoding WinAnsiEncoding = CreateWinAnsiEncoding();

    public static void Write(string path, PlayHistoryEntry[] entries)
    {
        var lines = new List<string> { "Gespielte Werke", string.Empty };
        for (var index = 0; index < entries.Length; index++)
        {
            var entry = entries[index];
            var line = $"{index + 1}. {entry.Artist} – {entry.Title} · {entry.StartedAt:dd.MM.yyyy HH:mm:ss} · {PlayHistoryLogger.FormatDuration(entry.AudibleDuration)} · {PlayHistoryLogger.FriendlyUse(entry.Use)}";
            if (!string.IsNullOrWhiteSpace(entry.Isrc)) line += " · ISRC " + entry.Isrc;
            if (!string.IsNullOrWhiteSpace(entry.StemUsage)) line += " · " + entry.StemUsage;
            lines.Add(line);
        }

        // (595 − 2·40) / 12 = 42.9, truncated to 42 lines per page. The title and blank line count
        // among them, so the first page holds 40 entries and later pages 42.
        var linesPerPage = (int)((PageHeight - 2 * Margin) / Leading);
        // The list always holds at least the two title lines, so an empty history still yields one
        // page.
        var pages = lines.Chunk(linesPerPage).ToArray();
        // Objects: 1 catalog, 2 page tree, 3 font, then a page and its content stream per page.
        var objects = new List<byte[]>
        {
            Latin("<< /Type /Catalog /Pages 2 0 R >>"),
            Latin($"<< /Type /Pages /Kids [{string.Join(' ', pages.Select((_, page) => $"{4 + 2 * page} 0 R"))}] /Count {pages.Length} >>"),
            Latin("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>")
        };
        // Page k (counted from 0) becomes object 4 + 2k and its content stream 5 + 2k, matching
        // the Kids list built above.
        foreach (var pageLines in pages)
        {
            var content = new MemoryStream();
            // Invariant culture keeps decimal points in the operators. Text starts at (40, 555),
            // the top-left margin, and TL makes each T* move down 12 points.
            content.Write(Latin(string.Create(CultureInfo.InvariantCulture, $"BT /F1 {FontSize} Tf {Leading} TL {Margin} {PageHeight - Margin} Td\n")));
            foreach (var line in pageLines)
            {
                content.Write(Latin("("));
                content.Write(WinAnsi(line));
                content.Write(Latin(") Tj T*\n"));
            }
            content.Write(Latin("ET"));
            // Before this Add, Count is n, so the page becomes object n + 1 and its content
            // stream, added next, becomes object n + 2.
            objects.Add(Latin($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PageWidth} {PageHeight}] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count + 2} 0 R >>"));
            // /Length counts only the content bytes, not the stream and endstream keywords around
            // them.
            objects.Add([.. Latin($"<< /Length {content.Length} >>\nstream\n"), .. content.ToArray(), .. Latin("\nendstream")]);
        }

        using var file = File.Create(path);
        file.Write(Latin("%PDF-1.4\n"));
        var offsets = new long[objects.Count];
        for (var index = 0; index < objects.Count; index++)
        {
            // The offset is taken before "N 0 obj" because each xref entry must point at the start
            // of its object.
            offsets[index] = file.Position;
            file.Write(Latin($"{index + 1} 0 obj\n"));
            file.Write(objects[index]);
            file.Write(Latin("\nendobj\n"));
        }

        var xref = file.Position;
        // Entry 0 is the free-list head the xref format requires, so /Size is the object count
        // plus one. Every entry is exactly 20 bytes, including the space before the newline.
        var trailer = new StringBuilder($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) trailer.Append($"{offset:D10} 00000 n \n");
        trailer.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        file.Write(Latin(trailer.ToString()));
    }

    /// <summary>
    /// Only ASCII structure text goes through here; Encoding.ASCII would turn any other character
    /// into '?'.
    /// </summary>
    private static byte[] Latin(string text) => Encoding.ASCII.GetBytes(text);

    /// <summary>
    /// Encodes a line for a PDF string in WinAnsi (Windows-1252), so umlauts and dashes show;
    /// backslashes and parentheses are escaped.
    /// </summary>
    private static byte[] WinAnsi(string text)
        => WinAnsiEncoding.GetBytes(text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)"));

    private static Encoding CreateWinAnsiEncoding()
    {
        // Code page 1252 is not built into .NET Core, so the code-pages provider must be
        // registered first. This runs once, through the static field initializer.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1252);
    }
}
