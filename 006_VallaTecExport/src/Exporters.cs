/*
 * Writes tabular results to CSV, XLSX or JSON from one ordered form. The by-name writers turn each
 * dictionary row into a value list in column order through ByName and then delegate to the ordered
 * writers, so all three formats share the same code path. A key missing from a row becomes null,
 * which CSV and XLSX write as an empty cell and JSON writes as a JSON null. Each writer produces
 * the whole file in one call.
 */
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;

namespace VallaTec.Export;

/// <summary>
/// Writes the results table to CSV (UTF-8 with BOM, so Excel keeps Korean text), XLSX and JSON (an array of objects).
/// The <c>…Ordered</c> writers take headers that may repeat and rows as value lists in the same order; the others take
/// column names and rows read by those names.
/// </summary>
public static class Exporters
{
    public static void WriteCsvOrdered(string path, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string?>> rows)
    {
        var sb = new StringBuilder();
        // The header line goes through the same quoting rules as the data rows.
        AppendCsvLine(sb, headers);
        foreach (var row in rows)
            AppendCsvLine(sb, row);
        // File.WriteAllText replaces any existing file at path.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    public static void WriteXlsxOrdered(string path, string sheetName, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string?>> rows)
    {
        using var book = new XLWorkbook();
        var sheet = book.Worksheets.Add(sheetName);
        // ClosedXML cells are 1-based: headers go in row 1 and data starts at row 2.
        for (var c = 0; c < headers.Count; c++)
            sheet.Cell(1, c + 1).Value = headers[c];
        for (var r = 0; r < rows.Count; r++)
        {
            // Each row uses its own length, so a short row leaves trailing cells blank and a long
            // row writes past the last header column.
            for (var c = 0; c < rows[r].Count; c++)
                sheet.Cell(r + 2, c + 1).Value = rows[r][c] ?? string.Empty;
        }
        book.SaveAs(path);
    }

    /// <summary>A repeated header becomes «name (2)», «name (3)» … so no value is lost in the JSON objects.</summary>
    public static void WriteJsonOrdered(string path, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string?>> rows)
    {
        var used = new Dictionary<string, int>(StringComparer.Ordinal);
        // Headers [Name, Price, Name, Name] become keys [Name, Price, Name (2), Name (3)]; the
        // first occurrence keeps its plain name.
        var keys = headers.Select(h =>
        {
            var n = used[h] = used.GetValueOrDefault(h) + 1;
            return n == 1 ? h : $"{h} ({n})";
        }).ToList();
        using var stream = File.Create(path);
        using var json = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        });
        json.WriteStartArray();
        foreach (var row in rows)
        {
            json.WriteStartObject();
            for (var i = 0; i < keys.Count; i++)
            {
                // A row shorter than the headers gets null for the missing keys; values beyond the
                // last header are not written.
                var value = i < row.Count ? row[i] : null;
                if (value is null)
                    json.WriteNull(keys[i]);
                else
                    json.WriteString(keys[i], value);
            }
            json.WriteEndObject();
        }
        json.WriteEndArray();
    }

    public static void WriteCsv(string path, IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyDictionary<string, string>> rows) =>
        WriteCsvOrdered(path, columns, ByName(columns, rows));

    public static void WriteXlsx(string path, string sheetName, IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyDictionary<string, string>> rows) =>
        WriteXlsxOrdered(path, sheetName, columns, ByName(columns, rows));

    public static void WriteJson(string path, IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyDictionary<string, string>> rows) =>
        WriteJsonOrdered(path, columns, ByName(columns, rows));

    private static List<IReadOnlyList<string?>> ByName(IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyDictionary<string, string>> rows) =>
        rows.Select(r => (IReadOnlyList<string?>)columns.Select(c => r.TryGetValue(c, out var v) ? v : null).ToList()).ToList();

    private static void AppendCsvLine(StringBuilder sb, IEnumerable<string?> cells)
    {
        var first = true;
        foreach (var cell in cells)
        {
            if (!first)
                sb.Append(',');
            first = false;
            var v = cell ?? string.Empty;
            // A cell is quoted only when it contains a comma, a quote or a line break, and inner
            // quotes are doubled: a"b,c becomes "a""b,c".
            if (v.IndexOfAny([',', '"', '\r', '\n']) >= 0)
                sb.Append('"').Append(v.Replace("\"", "\"\"")).Append('"');
            else
                sb.Append(v);
        }
        // Every line, the last included, ends in CRLF.
        sb.Append("\r\n");
    }
}
