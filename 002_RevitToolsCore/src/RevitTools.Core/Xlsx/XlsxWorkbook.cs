/*
 * Opens an .xlsx from its bytes as a zip archive. Load reads the workbook relationships to map
 * each listed sheet to its part path, notes which sheets are hidden, and reads the shared string
 * table once. The bytes are kept so that ReadSheet can reopen the archive on every call and turn
 * one sheet part into cells, hidden rows, merges and extents. All archive and XML access goes
 * through Read, which turns a bad zip or bad XML into XlsxException. Each reader must finish its
 * work inside the callback, because the archive is disposed as soon as the callback returns.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace RevitTools.Core.Xlsx;

/// <summary>A workbook that could not be read as .xlsx.</summary>
public sealed class XlsxException : System.Exception
{
    public XlsxException(string message, System.Exception inner = null) : base(message, inner) { }
}

/// <summary>
/// An .xlsx read from its bytes: the sheets it lists, and each sheet's cells on demand.
/// Only text and numbers as stored are read; formulas give their cached value.
/// </summary>
public sealed class XlsxWorkbook
{
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// Kept so that each ReadSheet call can reopen the archive; no archive stays open between
    /// calls.
    /// </summary>
    private readonly byte[] _bytes;
    /// <summary>
    /// Shared strings in file order; a cell of type "s" stores an index into this list.
    /// </summary>
    private readonly List<string> _shared;

    private XlsxWorkbook(byte[] bytes, List<XlsxSheetInfo> sheets, List<string> shared)
    {
        _bytes = bytes;
        Sheets = sheets;
        _shared = shared;
    }

    public IReadOnlyList<XlsxSheetInfo> Sheets { get; }

    /// <summary>Reads the file, which may be open in Excel.</summary>
    public static XlsxWorkbook Open(string path) => Load(SafeFiles.ReadShared(path));

    /// <summary>Reads the workbook's sheet list and shared strings. Throws <see cref="XlsxException"/> when it is no .xlsx.</summary>
    public static XlsxWorkbook Load(byte[] bytes)
    {
        return Read(bytes, zip =>
        {
            var rels = Xml(zip, "xl/_rels/workbook.xml.rels")?.Root?.Elements(PackageRel + "Relationship")
                .ToDictionary(r => (string)r.Attribute("Id") ?? "", r => (string)r.Attribute("Target") ?? "")
                ?? new Dictionary<string, string>();
            var book = Xml(zip, "xl/workbook.xml") ?? throw new XlsxException("The file is not an .xlsx workbook (no xl/workbook.xml).");
            var sheets = new List<XlsxSheetInfo>();
            foreach (var s in book.Descendants(Main + "sheet"))
            {
                rels.TryGetValue((string)s.Attribute(Rel + "id") ?? "", out string target);
                // An absolute target loses its leading slash, and a relative one is resolved
                // against xl/, so "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml". A
                // sheet with no matching relationship gets "", and ReadSheet later fails on it
                // with "missing from the file".
                string part = target == null ? "" : target.StartsWith("/") ? target.Substring(1) : "xl/" + target;
                string state = (string)s.Attribute("state") ?? "";
                sheets.Add(new XlsxSheetInfo((string)s.Attribute("name") ?? "", part, state == "hidden" || state == "veryHidden"));
            }
            // Each si entry becomes the concatenation of its t texts, so rich-text runs join into
            // one string; t elements under rPh (phonetic runs) are left out.
            var shared = Xml(zip, "xl/sharedStrings.xml")?.Root?.Elements(Main + "si")
                .Select(si => string.Concat(si.Descendants(Main + "t").Where(t => t.Parent?.Name != Main + "rPh").Select(t => t.Value))).ToList()
                ?? new List<string>();
            return new XlsxWorkbook(bytes, sheets, shared);
        });
    }

    /// <summary>Reads one sheet by name. Throws <see cref="XlsxException"/> when the workbook has no such sheet.</summary>
    public XlsxSheet ReadSheet(string name)
    {
        var info = Sheets.FirstOrDefault(s => s.Name == name) ?? throw new XlsxException("The workbook has no sheet \"" + name + "\".");
        // Reopens the archive from the kept bytes, because the one opened by Load was disposed
        // when Load returned.
        return Read(_bytes, zip =>
        {
            var doc = Xml(zip, info.Part) ?? throw new XlsxException("The sheet \"" + name + "\" is missing from the file.");
            var cells = new Dictionary<long, string>();
            var hidden = new HashSet<int>();
            int maxRow = 0, maxColumn = 0, rowAt = 0;
            foreach (var row in doc.Descendants(Main + "row"))
            {
                // A row with no usable r attribute takes the number after the previous row, so the
                // first such row is row 1.
                rowAt = int.TryParse((string)row.Attribute("r"), out int r) ? r : rowAt + 1;
                if ((string)row.Attribute("hidden") is "1" or "true") hidden.Add(rowAt);
                int columnAt = 0;
                foreach (var c in row.Elements(Main + "c"))
                {
                    // A cell whose reference does not parse takes the column after the previous
                    // cell in the row; the counter restarts at 0 for each row.
                    columnAt = CellRef.TryParse((string)c.Attribute("r"), out _, out int column) ? column : columnAt + 1;
                    string type = (string)c.Attribute("t") ?? "";
                    string value = type == "inlineStr" ? string.Concat(c.Descendants(Main + "t").Select(t => t.Value)) : (string)c.Element(Main + "v") ?? "";
                    // A shared-string index that is not a number or is out of range gives "", so
                    // the cell is dropped by the next check.
                    if (type == "s") value = int.TryParse(value, out int i) && i >= 0 && i < _shared.Count ? _shared[i] : "";
                    else if (type == "b") value = value == "1" ? "TRUE" : "FALSE";
                    // Empty cells are not stored, so maxRow and maxColumn only grow for cells that
                    // hold a value; hidden rows are still recorded even when they have no values.
                    if (value.Length == 0) continue;
                    cells[XlsxSheet.Key(rowAt, columnAt)] = value;
                    maxRow = System.Math.Max(maxRow, rowAt);
                    maxColumn = System.Math.Max(maxColumn, columnAt);
                }
            }
            var merges = new List<XlsxMerge>();
            foreach (var m in doc.Descendants(Main + "mergeCell"))
            {
                var ends = ((string)m.Attribute("ref") ?? "").Split(':');
                // Only refs with two parseable ends become merges; a single-cell ref such as "A1"
                // is skipped.
                if (ends.Length == 2 && CellRef.TryParse(ends[0], out int r1, out int c1) && CellRef.TryParse(ends[1], out int r2, out int c2))
                    merges.Add(new XlsxMerge(r1, c1, r2, c2));
            }
            return new XlsxSheet(name, cells, hidden, merges, maxRow, maxColumn);
        });
    }

    private static T Read<T>(byte[] bytes, System.Func<ZipArchive, T> read)
    {
        if (bytes == null) throw new System.ArgumentNullException(nameof(bytes));
        try
        {
            // The stream is opened read-only over the caller's array, and the archive is disposed
            // when read returns.
            using var zip = new ZipArchive(new MemoryStream(bytes, false), ZipArchiveMode.Read);
            return read(zip);
        }
        catch (InvalidDataException ex) { throw new XlsxException("The file is not an .xlsx workbook: " + ex.Message, ex); }
        catch (System.Xml.XmlException ex) { throw new XlsxException("The workbook is damaged: " + ex.Message, ex); }
    }

    private static XDocument Xml(ZipArchive zip, string part)
    {
        var entry = zip.GetEntry(part);
        // A missing part returns null rather than throwing, so each caller decides whether to fail
        // or fall back to an empty default.
        if (entry == null) return null;
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }
}
