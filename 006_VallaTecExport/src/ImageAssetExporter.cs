/*
 * Downloads images referenced in result cells and records the saved file names.
 * AugmentWithLocalImagesAsync goes through the columns in order. For each column where at least
 * one row holds an image URL, it downloads every URL of every row one after another through a
 * shared client into a "<output name>_images" folder beside the output, then writes the saved
 * names into a new key on each row. The row dictionaries are modified in place. A download that
 * fails or times out is skipped, while cancellation through the token propagates to the caller.
 */
namespace VallaTec.Export;

/// <summary>
/// Downloads the images that image columns point to into a folder beside the exported file and adds a
/// «name_파일명» column with the saved file names.
/// </summary>
public static class ImageAssetExporter
{
    /// <summary>
    /// LookupKey is the row dictionary key that is read; Name is used for the output column, the
    /// file column and the file names.
    /// </summary>
    public sealed record ColumnInfo(string Name, string? Attribute, string LookupKey);

    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".svg", ".avif"];
    /// <summary>
    /// A cell may list several values separated by any of these characters.
    /// </summary>
    private static readonly char[] ValueSeparators = ['\n', '|', ','];

    /// <summary>
    /// One static client is shared by all downloads, with a 20-second limit per request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>An absolute http(s) address whose path ends in an image file extension.</summary>
    public static bool IsLikelyImageHttpUrl(string? value)
    {
        // The value is trimmed before parsing, and only absolute http or https addresses pass.
        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return false;
        // AbsolutePath excludes the query, so ".../a.png?w=100" qualifies while ".../img?f=a.png"
        // does not.
        var path = uri.AbsolutePath;
        return ImageExtensions.Any(ext => path.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rows stay keyed by <see cref="ColumnInfo.LookupKey"/>; each downloaded column gets «Name_파일명» (keyed by that
    /// name) right after it in the returned column names. The folder is null when nothing was downloaded.
    /// </summary>
    public static async Task<(List<string> Columns, List<Dictionary<string, string>> Rows, string? ImagesDir)> AugmentWithLocalImagesAsync(
        IReadOnlyList<ColumnInfo> columns,
        List<Dictionary<string, string>> rows,
        string outPath,
        CancellationToken cancellationToken)
    {
        var names = new List<string>();
        var full = Path.GetFullPath(outPath);
        // For example, "out/result.xlsx" gives the folder "out/result_images".
        var imagesDir = Path.Combine(Path.GetDirectoryName(full)!, Path.GetFileNameWithoutExtension(full) + "_images");
        var saved = 0;

        foreach (var col in columns)
        {
            names.Add(col.Name);
            // A column with no image URL in any row is passed through with no file column added.
            if (!rows.Any(r => ImageUrls(r.GetValueOrDefault(col.LookupKey)).Any()))
                continue;

            var fileColumn = col.Name + "_파일명";
            for (var i = 0; i < rows.Count; i++)
            {
                var files = new List<string>();
                var urls = ImageUrls(rows[i].GetValueOrDefault(col.LookupKey)).ToList();
                for (var k = 0; k < urls.Count; k++)
                {
                    // Cancellation is checked before each download, and TryDownloadAsync also lets
                    // a token cancellation through.
                    cancellationToken.ThrowIfCancellationRequested();
                    // The name is the 1-based row number padded to four digits, the sanitized
                    // column name, a 1-based index only when the cell has several URLs, and the
                    // lowercased extension. For example, row 3, column "상품 이미지", second of two
                    // ".PNG" URLs gives "0003_상품_이미지_2.png".
                    var file = $"{i + 1:D4}_{SafeName(col.Name)}{(urls.Count > 1 ? "_" + (k + 1) : "")}{ExtensionOf(urls[k])}";
                    if (await TryDownloadAsync(urls[k], imagesDir, file, cancellationToken).ConfigureAwait(false))
                        files.Add(file);
                }
                // Every row gets the key, with an empty string when nothing was saved for it; a
                // failed URL is simply absent from the list.
                rows[i][fileColumn] = string.Join("\n", files);
                saved += files.Count;
            }
            names.Add(fileColumn);
        }

        // When no file was saved, the original names and a null folder are returned, but the rows
        // keep the empty file-name keys written above.
        if (saved == 0)
            return (columns.Select(c => c.Name).ToList(), rows, null);
        return (names, rows, imagesDir);
    }

    private static IEnumerable<string> ImageUrls(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? []
            : value.Split(ValueSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(IsLikelyImageHttpUrl);

    private static async Task<bool> TryDownloadAsync(string url, string dir, string file, CancellationToken cancellationToken)
    {
        try
        {
            using var resp = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            // A non-success status returns false without reading the body.
            if (!resp.IsSuccessStatusCode)
                return false;
            var bytes = await resp.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // The folder is created only right before the first successful write, so it never
            // exists when no download succeeds.
            Directory.CreateDirectory(dir);
            await File.WriteAllBytesAsync(Path.Combine(dir, file), bytes, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false; // timeout of one image
        }
    }

    /// <summary>
    /// The extension comes from the path without the query, and is empty when the path has none.
    /// </summary>
    private static string ExtensionOf(string url) => Path.GetExtension(new Uri(url).AbsolutePath).ToLowerInvariant();

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid file-name characters and spaces become '_', and an empty name falls back to
        // "image".
        var s = new string(name.Select(ch => invalid.Contains(ch) || ch == ' ' ? '_' : ch).ToArray());
        return s.Length == 0 ? "image" : s;
    }
}
