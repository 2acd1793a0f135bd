/*
 * Collects the item rows and detail-link targets on the list frame's current page by running a
 * picker script there and turning its JSON reply into dictionaries. The item selector, column
 * definitions and link selector are sent as the script's arguments. Each returned row is
 * normalized against the column order and cut down to storage keys. The links come back alongside
 * the rows in the order the script returns them.
 */
using VallaTec.App.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace VallaTec.App.Views
{
    public partial class ManualBrowserWindow : Window
    {
        /// <summary>
        /// Lists the item rows and detail links on the current page of the list frame.
        /// </summary>
        internal async Task<(List<Dictionary<string, string>> records, List<string> linkTargets)>
            ListRowsOnListFrameAsync()
        {
            // Each column carries its position so values can be matched back to the ColumnRows
            // order.
            var argsJson = JsonSerializer.Serialize(new
            {
                itemSelector = _itemSelector,
                columns = ColumnRows.Select((c, i) => new { index = i, name = c.Name, selector = c.Selector, attribute = c.Attribute }).ToArray(),
                detailLinkSelector = _detailLinkSelector,
                includeHrefs = true
            });
            // When the picker object is missing on the page, the script still returns an empty
            // rows/hrefs object instead of failing.
            var js = "JSON.stringify(window.__ECPicker ? window.__ECPicker.listRowsOnCurrentPage(" + argsJson + ") : { rows: [], hrefs: [] })";

            var script = await ExecuteOnListFrameAsync(js).ConfigureAwait(true);
            // A blank, "null" or "undefined" result gets one retry after 600 ms. A second empty
            // result falls through to the empty payload below.
            if (string.IsNullOrWhiteSpace(script) || script.Trim() == "null" || script.Trim() == "undefined")
            {
                await Task.Delay(600).ConfigureAwait(true);
                script = await ExecuteOnListFrameAsync(js).ConfigureAwait(true);
            }

            string payload;
            try
            {
                // The script result is a JSON string literal wrapping the stringified object, so
                // it is first decoded to a string. Malformed text also yields the empty payload.
                payload = string.IsNullOrWhiteSpace(script) || script.Trim() == "null" || script.Trim() == "undefined"
                    ? "{\"rows\":[],\"hrefs\":[]}"
                    : (JsonSerializer.Deserialize<string>(script) ?? "{\"rows\":[],\"hrefs\":[]}");
            }
            catch (JsonException)
            {
                payload = "{\"rows\":[],\"hrefs\":[]}";
            }

            using var doc = JsonDocument.Parse(payload);
            var records = new List<Dictionary<string, string>>();
            var hrefs = new List<string?>();

            if (doc.RootElement.TryGetProperty("rows", out var rowsEl) && rowsEl.ValueKind == JsonValueKind.Array)
            {
                var orderedNames = ColumnRows.Select((c, i) => (i, Name: c.Name ?? "")).ToList();
                var spec = ListColumnSpecsOnly();
                foreach (var item in rowsEl.EnumerateArray())
                {
                    var row = RowDataHelper.ParseJsonRow(item);
                    RowDataHelper.NormalizeManualListRow(row, orderedNames);
                    // With no column specs, the normalized row is kept whole.
                    var outRow = spec.Count > 0 ? RowDataHelper.SqueezeToStorageKeysOnly(row, spec) : row;
                    RowDataHelper.StripNonStorageKeys(outRow);
                    records.Add(outRow);
                }
            }

            if (doc.RootElement.TryGetProperty("hrefs", out var linksEl) && linksEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in linksEl.EnumerateArray())
                    hrefs.Add(item.ValueKind == JsonValueKind.Null ? null : item.GetString());
            }

            return (records, hrefs);
        }
    }
}
