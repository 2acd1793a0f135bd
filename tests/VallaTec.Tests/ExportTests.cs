/*
 * Checks the exporters against one another. CSV, XLSX and JSON written from the same rows must
 * read back to the same cells, including a value with a comma, quotes and a line break. The
 * ordered writers take headers and rows as lists, so two headers of the same name stay apart.
 * ImageAssetExporter downloads image URLs found in rows into a folder beside the output file.
 * ReadCsv and ReadXlsx are small readers that exist only to compare results.
 */
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using VallaTec.Export;
using Xunit;

namespace VallaTec.Tests;

public class ExportTests
{
    private static readonly string[] Columns = ["제목", "설명"];
    /// <summary>
    /// A comma, doubled quotes and a newline each force CSV quoting; a naive split would produce
    /// extra cells or rows.
    /// </summary>
    private const string Tricky = "쉼표, \"따옴표\"\n줄바꿈";

    private static List<Dictionary<string, string>> Rows() =>
    [
        new() { ["제목"] = "상품 하나", ["설명"] = Tricky },
        new() { ["제목"] = "상품 둘", ["설명"] = "보통" },
    ];

    private static List<List<string>> ReadCsv(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // The CSV must start with the UTF-8 byte-order mark (EF BB BF); those 3 bytes are skipped
        // before decoding.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var text = Encoding.UTF8.GetString(bytes[3..]);
        var rows = new List<List<string>> { new() };
        var cell = new StringBuilder();
        var quoted = false;
        // Inside quotes, a doubled quote becomes one quote, and commas or newlines are cell text.
        // Outside quotes, a comma ends a cell, LF ends a row and CR is ignored, so both CRLF and
        // LF endings parse.
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else cell.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { rows[^1].Add(cell.ToString()); cell.Clear(); }
            else if (ch == '\r') { }
            else if (ch == '\n') { rows[^1].Add(cell.ToString()); cell.Clear(); rows.Add(new()); }
            else cell.Append(ch);
        }
        // The final line break opens an empty row that is dropped here, so this reader expects the
        // file to end with a line break.
        rows.RemoveAt(rows.Count - 1);
        return rows;
    }

    private static List<List<string>> ReadXlsx(string path)
    {
        using var book = new XLWorkbook(path);
        // The sheet name must match the "data" passed to WriteXlsx; RangeUsed covers only cells
        // with content.
        return book.Worksheet("data").RangeUsed()!.Rows()
            .Select(r => r.Cells().Select(c => c.GetString()).ToList()).ToList();
    }

    [Fact]
    public void Csv_xlsx_and_json_hold_the_same_cells_under_the_same_headers()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        List<List<string>> expected = [Columns.ToList(), ["상품 하나", Tricky], ["상품 둘", "보통"]];

        Exporters.WriteCsv(Path.Combine(dir, "a.csv"), Columns, Rows());
        Assert.Equal(expected, ReadCsv(Path.Combine(dir, "a.csv")));

        Exporters.WriteXlsx(Path.Combine(dir, "a.xlsx"), "data", Columns, Rows());
        Assert.Equal(expected, ReadXlsx(Path.Combine(dir, "a.xlsx")));

        Exporters.WriteJson(Path.Combine(dir, "a.json"), Columns, Rows());
        var json = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(Path.Combine(dir, "a.json")));
        // Compared as dictionaries, so key order in the JSON does not matter.
        Assert.Equal(Rows(), json);
    }

    [Fact]
    public void Ordered_writers_keep_two_columns_of_the_same_name_apart()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Two identical headers could not be keys of one dictionary, which is why these writers
        // take lists.
        List<string> headers = ["제목", "제목"];
        List<List<string>> rows = [["목록 제목", "상세 제목"]];

        Exporters.WriteCsvOrdered(Path.Combine(dir, "o.csv"), headers, rows);
        Assert.Equal([headers, rows[0]], ReadCsv(Path.Combine(dir, "o.csv")));

        Exporters.WriteXlsxOrdered(Path.Combine(dir, "o.xlsx"), "data", headers, rows);
        Assert.Equal([headers, rows[0]], ReadXlsx(Path.Combine(dir, "o.xlsx")));

        Exporters.WriteJsonOrdered(Path.Combine(dir, "o.json"), headers, rows);
        var obj = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(Path.Combine(dir, "o.json")))![0];
        Assert.Equal("목록 제목", obj["제목"]);
        // A JSON object cannot repeat a key, so the second column is written as "제목 (2)".
        Assert.Equal("상세 제목", obj["제목 (2)"]);
    }

    [Fact]
    public async Task Image_columns_are_downloaded_beside_the_output()
    {
        // Arbitrary bytes served as image/png; the downloaded file must match them exactly.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        using var site = new TestSite().File("/img/a.png", png, "image/png");
        var dir = Directory.CreateTempSubdirectory().FullName;
        var outPath = Path.Combine(dir, "결과.csv");
        // Rows are keyed by the storage keys __c0/__c1 given last in each ColumnInfo, while the
        // output columns use display names; only the second column carries "src".
        var columns = new List<ImageAssetExporter.ColumnInfo> { new("제목", null, "__c0"), new("이미지", "src", "__c1") };
        var rows = new List<Dictionary<string, string>>
        {
            new() { ["__c0"] = "상품", ["__c1"] = site.Url("/img/a.png") },
            new() { ["__c0"] = "이미지 없음", ["__c1"] = null! },
        };

        // Returns the widened column list, the rewritten rows and the images folder, or null when
        // nothing was downloaded.
        var (cols, outRows, imagesDir) = await ImageAssetExporter.AugmentWithLocalImagesAsync(columns, rows, outPath, CancellationToken.None);

        // A file-name column named after the image column plus _파일명 is appended.
        Assert.Equal(["제목", "이미지", "이미지_파일명"], cols);
        Assert.NotNull(imagesDir);
        // The images folder is a direct child of the output file's directory.
        Assert.Equal(dir, Path.GetDirectoryName(imagesDir));
        var file = outRows[0]["이미지_파일명"];
        Assert.Equal(png, File.ReadAllBytes(Path.Combine(imagesDir!, file)));
        // A null image cell gives an empty file name rather than an error.
        Assert.Equal("", outRows[1]["이미지_파일명"]);

        var textOnly = new List<Dictionary<string, string>> { new() { ["__c0"] = "https://example.com/page.html" } };
        // The only column has no attribute and its cell is a page URL, so nothing is downloaded
        // and no folder is returned.
        var (_, _, none) = await ImageAssetExporter.AugmentWithLocalImagesAsync([columns[0]], textOnly, outPath, CancellationToken.None);
        Assert.Null(none);
    }

    [Fact]
    public void IsLikelyImageHttpUrl_tells_images_from_pages_and_non_http_values()
    {
        // The extension is matched regardless of case and after the query string is removed, so
        // ".JPG?type=…" counts; a page path without an image extension does not.
        Assert.True(ImageAssetExporter.IsLikelyImageHttpUrl("https://cdn.example.com/p/1.JPG?type=f140"));
        Assert.False(ImageAssetExporter.IsLikelyImageHttpUrl("https://example.com/goods/view?id=1"));
        // A file: URL and a bare file name are both refused, because the check wants http or https
        // addresses.
        Assert.False(ImageAssetExporter.IsLikelyImageHttpUrl("file:///C:/images/1.png"));
        Assert.False(ImageAssetExporter.IsLikelyImageHttpUrl("1.png"));
    }
}
