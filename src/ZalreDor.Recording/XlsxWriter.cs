/*
 * Builds the worksheet XML as one string: a header row, then a row per entry whose first cell is
 * its 1-based position, followed by the export cells. It then writes that sheet and four fixed
 * package parts into a new zip. The content types, package relationships, workbook and workbook
 * relationships link /xl/workbook.xml to sheet1.xml through relationship id rId1, so renaming any
 * part means changing its references in the others.
 */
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
    public static void Write(string path, PlayHistoryEntry[] entries)
    {
        var sheet = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        AppendRow(sheet, PlayHistoryLogger.ExportHeaders);
        for (var index = 0; index < entries.Length; index++)
        {
            // The position is written as text in invariant culture, and like every cell it is
            // stored as an inline string, not as a numeric cell.
            AppendRow(sheet, [(index + 1).ToString(CultureInfo.InvariantCulture), .. PlayHistoryLogger.ExportCells(entries[index])]);
        }
        sheet.Append("</sheetData></worksheet>");

        // File.Create replaces an earlier export at the same path.
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        AddPart(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        AddPart(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        AddPart(zip, "xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Gespielte Werke\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        AddPart(zip, "xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
        // ZipArchive writes its central directory only when disposed at the end of this method, so
        // the file is not a readable workbook until Write returns.
        AddPart(zip, "xl/worksheets/sheet1.xml", sheet.ToString());
    }

    /// <summary>
    /// Every cell is an inline string, so no shared-string table is needed.
    /// </summary>
    private static void AppendRow(StringBuilder sheet, string?[] values)
    {
        sheet.Append("<row>");
        foreach (var value in values)
        {
            // SecurityElement.Escape replaces <, >, &, quotes and apostrophes, and a null value
            // becomes an empty cell. xml:space="preserve" keeps leading and trailing spaces in the
            // text.
            sheet.Append("<c t=\"inlineStr\"><is><t xml:space=\"preserve\">").Append(SecurityElement.Escape(value ?? string.Empty)).Append("</t></is></c>");
        }
        sheet.Append("</row>");
    }

    private static void AddPart(ZipArchive zip, string name, string content)
    {
        // UTF8Encoding(false) writes no byte-order mark. The using disposes the writer and closes
        // the entry stream before the next CreateEntry, which a Create-mode ZipArchive needs
        // because it allows only one open entry at a time.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(content);
    }
}
