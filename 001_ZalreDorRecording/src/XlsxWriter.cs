using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;
using ZalreDor.Core.Models;

namespace ZalreDor.Recording;

/// <summary>
/// Writes play history entries as an Excel workbook (SpreadsheetML in a zip) with one sheet, a
/// header row and one row per entry, in the columns of the CSV export.
/// </summary>
public static class XlsxWriter
{
    private static readonly string[] Headers = ["Nr.", "Titel", "Interpret", "Album", "Komponist", "Textdichter", "Bearbeiter", "Version", "Verlag", "Werknummer", "ISRC", "Datum", "Beginn", "Ende", "Spieldauer", "Verwendung", "Deck/Quelle", "Tempo %", "Tonhöhe %", "Stem/Hook", "KI-Auswahl", "Max. Masteranteil", "Datei", "Eintrag-ID", "Session-ID"];

    public static void Write(string path, PlayHistoryEntry[] entries)
    {
        var sheet = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        AppendRow(sheet, Headers);
        for (var index = 0; index < entries.Length; index++)
        {
            AppendRow(sheet, Cells(index + 1, entries[index]));
        }
        sheet.Append("</sheetData></worksheet>");

        // File.Create replaces an earlier export at the same path.
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        AddPart(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        AddPart(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        AddPart(zip, "xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Gespielte Werke\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        AddPart(zip, "xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
        AddPart(zip, "xl/worksheets/sheet1.xml", sheet.ToString());
    }

    /// <summary>
    /// The values of one entry, formatted as in the CSV export.
    /// </summary>
    private static string?[] Cells(int number, PlayHistoryEntry entry) =>
    [
        number.ToString(CultureInfo.InvariantCulture), entry.Title, entry.Artist, entry.Album, entry.Composer, entry.Lyricist, entry.Arranger, entry.Version, entry.Publisher, entry.WorkNumber, entry.Isrc,
        entry.StartedAt.ToString("yyyy-MM-dd"), entry.StartedAt.ToString("HH:mm:ss.fff"), entry.EndedAt.ToString("HH:mm:ss.fff"),
        PlayHistoryLogger.FormatDuration(entry.AudibleDuration), PlayHistoryLogger.FriendlyUse(entry.Use), entry.Deck?.ToString() ?? entry.Source,
        entry.TempoPercent.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture), entry.PitchPercent.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture),
        entry.StemUsage, entry.AiSelected ? "Ja" : "Nein", entry.MaxMasterGain.ToString("0.######", CultureInfo.InvariantCulture), entry.FilePath, entry.EntryId.ToString(), entry.SessionId.ToString()
    ];

    /// <summary>
    /// Every cell is an inline string, so no shared-string table is needed.
    /// </summary>
    private static void AppendRow(StringBuilder sheet, string?[] values)
    {
        sheet.Append("<row>");
        foreach (var value in values)
        {
            sheet.Append("<c t=\"inlineStr\"><is><t xml:space=\"preserve\">").Append(SecurityElement.Escape(value ?? string.Empty)).Append("</t></is></c>");
        }
        sheet.Append("</row>");
    }

    private static void AddPart(ZipArchive zip, string name, string content)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(content);
    }
}
