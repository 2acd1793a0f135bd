using System.Text.Json;
using VallaTec.Core;

namespace VallaTec.App.Services;

/// <summary>
/// Result rows are <c>Dictionary&lt;string, string&gt;</c> keyed by column storage keys — <c>__c{i}</c> for list
/// column i and <c>__d{j}</c> for detail column j (<see cref="RowStorageKeys"/>) — so that two columns with the same
/// display name never collide.
/// </summary>
public static class RowDataHelper
{
    public static string ListColumnKey(int index) => RowStorageKeys.ListColumn(index);

    public static string DetailColumnKey(int index) => RowStorageKeys.DetailColumn(index);

    /// <summary>
    /// Matches "__c0" or "__d12": two underscores, c or d, then one or more ASCII digits. "__c",
    /// "__x1" and "__c1a" do not match.
    /// </summary>
    private static bool IsStorageKey(string key) =>
        key.Length > 3 && key[0] == '_' && key[1] == '_' && key[2] is 'c' or 'd' && key.Skip(3).All(char.IsAsciiDigit);

    /// <summary>From (isDetail, name) pairs in order: Index counts within list columns and within detail columns.</summary>
    public static List<(bool IsDetail, int Index, string DisplayName, string StorageKey)> BuildSpecsFromManualColumns(
        IEnumerable<(bool IsDetail, string DisplayName)> columns)
    {
        var specs = new List<(bool IsDetail, int Index, string DisplayName, string StorageKey)>();
        int list = 0, detail = 0;
        foreach (var (isDetail, name) in columns)
        {
            // Example: (list A), (detail B), (list C) give indices 0, 0, 1 and keys __c0, __d0,
            // __c1.
            var index = isDetail ? detail++ : list++;
            specs.Add((isDetail, index, name ?? string.Empty, isDetail ? DetailColumnKey(index) : ListColumnKey(index)));
        }
        return specs;
    }

    /// <summary>The manual window's rows keyed exactly by the storage keys of the columns, ready for the main table.</summary>
    public static List<Dictionary<string, string>> SanitizeManualRowsForImport(
        IEnumerable<Dictionary<string, string>> rows,
        IEnumerable<(bool IsDetail, string DisplayName)> columns) =>
        MaterializeManualRows(rows, BuildSpecsFromManualColumns(columns)).ToList();

    /// <summary><see cref="SanitizeManualRowsForImport"/> that takes a missing list or missing rows as empty.</summary>
    public static List<Dictionary<string, string>> SafeSanitizeManualRowsForImport(
        IEnumerable<Dictionary<string, string>?>? rows,
        IEnumerable<(bool IsDetail, string DisplayName)> columns) =>
        rows is null ? [] : SanitizeManualRowsForImport(rows.OfType<Dictionary<string, string>>(), columns);

    /// <summary>Each row with exactly the specs' storage keys; a value is read by storage key, else by display name.</summary>
    public static IEnumerable<Dictionary<string, string>> MaterializeManualRows(
        IEnumerable<Dictionary<string, string>> rows,
        IReadOnlyList<(bool IsDetail, int Index, string DisplayName, string StorageKey)> specs) =>
        rows.Select(r => SqueezeToStorageKeysOnly(r, specs));

    public static Dictionary<string, string> SqueezeToStorageKeysOnly(
        Dictionary<string, string> row,
        IReadOnlyList<(bool IsDetail, int Index, string DisplayName, string StorageKey)> specs)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var spec in specs)
        {
            var key = spec.StorageKey;
            // The storage key wins over the display name. A column found under neither gets an
            // empty string, so every result row has every spec key.
            if (!row.TryGetValue(key, out var value) && !row.TryGetValue(spec.DisplayName ?? string.Empty, out value))
                value = string.Empty;
            result[key] = value ?? string.Empty;
        }
        return result;
    }

    public static void SetCell(Dictionary<string, string> values, string key, string? value) =>
        values[key] = value ?? string.Empty;

    /// <summary>A row object read from the page. Repeated property names keep their first value.</summary>
    public static Dictionary<string, string> ParseJsonRow(JsonElement element)
    {
        var row = new Dictionary<string, string>(StringComparer.Ordinal);
        if (element.ValueKind != JsonValueKind.Object)
            return row;
        foreach (var prop in element.EnumerateObject())
        {
            var value = prop.Value.ValueKind switch
            {
                JsonValueKind.String => prop.Value.GetString() ?? string.Empty,
                JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
                JsonValueKind.Array => string.Join("\n", prop.Value.EnumerateArray()
                    .Select(v => v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText())
                    .Where(v => !string.IsNullOrEmpty(v))),
                _ => prop.Value.GetRawText(),
            };
            // A JSON object can repeat a property name. TryAdd keeps the first, where Add would
            // throw.
            row.TryAdd(prop.Name, value);
        }
        return row;
    }

    /// <summary>A list row keyed by column names gets the storage key of each column (by position) as well.</summary>
    public static void NormalizeManualListRow(Dictionary<string, string> row, IEnumerable<(int Index, string Name)> orderedNames)
    {
        foreach (var (index, name) in orderedNames)
        {
            var key = ListColumnKey(index);
            // A value already under the storage key is kept; the name lookup only fills a missing
            // one.
            if (!row.ContainsKey(key) && row.TryGetValue(name, out var value))
                row[key] = value;
        }
    }

    public static void StripNonStorageKeys(Dictionary<string, string> row)
    {
        // Keys are copied to a list first, because removing entries while enumerating the
        // dictionary would throw.
        foreach (var key in row.Keys.Where(k => !IsStorageKey(k)).ToList())
            row.Remove(key);
    }

    public static void MergeDetailIntoListRow(Dictionary<string, string> listRow, Dictionary<string, string> detailRow)
    {
        // Detail values overwrite list values that have the same key. Because of the __c and __d
        // prefixes, they normally only add keys.
        foreach (var kv in detailRow)
            listRow[kv.Key] = kv.Value;
    }

    public static Dictionary<string, string> CloneRow(Dictionary<string, string> row) =>
        new(row, StringComparer.Ordinal);

    /// <summary>
    /// The name, or «name (2)», «name (3)» … when it is already used; records the result in <paramref name="used"/>.
    /// A detail column tries «name (상세)» first.
    /// </summary>
    public static string EnsureUniqueColumnName(string? name, HashSet<string> used, bool isDetail)
    {
        // Example with used = {"가격"}: a list column becomes "가격 (2)". A detail column becomes "가격
        // (상세)", or "가격 (2)" if that is taken too, since numbering starts again from the base
        // name.
        var baseName = string.IsNullOrWhiteSpace(name) ? "열" : name.Trim();
        var candidate = baseName;
        if (used.Contains(candidate) && isDetail)
            candidate = $"{baseName} (상세)";
        for (var n = 2; used.Contains(candidate); n++)
            candidate = $"{baseName} ({n})";
        used.Add(candidate);
        return candidate;
    }

    /// <summary>The «same key has already been added» failure, also inside aggregate or inner exceptions.</summary>
    public static bool LooksLikeDuplicateKeyError(Exception? ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
        {
            // Every inner exception of an aggregate is checked, not only the first.
            if (e is AggregateException agg && agg.InnerExceptions.Any(LooksLikeDuplicateKeyError))
                return true;
            // Recognized by the exception message text only.
            if (e is ArgumentException
                && (e.Message.Contains("same key has already been added", StringComparison.OrdinalIgnoreCase)
                    || e.Message.Contains("An item with the same key", StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        return false;
    }
}
