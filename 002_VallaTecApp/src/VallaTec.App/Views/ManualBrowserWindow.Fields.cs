/*
 * Keeps the element picker running in the WebView2 page and the WPF column grids in step with each
 * other while the user teaches a list and its detail pages. HandleState reads a picker state
 * object into the selector fields and into ColumnRows and DetailColumnRows, then rebuilds
 * _crawlColumnSpecs. After each navigation, OnNavigationCompletedAsync injects the picker script
 * again and RestorePickerStateAsync pushes the same state back in. On a detail page,
 * RunDetailAiAnalysisAsync sends cleaned HTML to the analysis API once per URL, dedupes the
 * returned fields, keeps those whose selectors match the document, and commits them as detail
 * columns through the picker. Other helpers check suggested list fields and detail links against
 * the live DOM, and merge a user-picked repeated node with automatic candidates.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using VallaTec.Ai;
using VallaTec.App.Services;
using VallaTec.Export;
using System.Windows;
using System.Windows.Controls;
using VallaTec.Core;

namespace VallaTec.App.Views;

public partial class ManualBrowserWindow : Window
{
    /// <summary>
    /// Puts the user's picked repeated node first and appends automatic candidates after it, so the
    /// user's choice always leads the list.
    /// </summary>
    private static List<RepeatedNode> MergeManualRepeatedCandidates(
        List<RepeatedNode>? auto,
        string itemSel,
        int itemCount,
        List<string> pickerSamples)
    {
        // SampleCount takes the larger of the live count and the sample count, and only four
        // samples are kept. Example: itemCount 3 and 5 picker samples give SampleCount 5 and the
        // first 4 samples.
        var userRepeated = new RepeatedNode
        {
            Selector = itemSel,
            SampleCount = Math.Max(itemCount, pickerSamples.Count),
            SampleHtml = pickerSamples.Take(4).ToList()
        };
        var merged = new List<RepeatedNode> { userRepeated };
        if (auto != null)
        {
            foreach (var c in auto)
            {
                // Blank automatic selectors are skipped, and so is an ordinal, case-sensitive
                // match of the user's selector, so the user node is not listed twice.
                if (string.IsNullOrWhiteSpace(c.Selector))
                    continue;
                if (string.Equals(c.Selector, itemSel, StringComparison.Ordinal))
                    continue;
                merged.Add(c);
                // The check runs after the add, so the list holds at most 8 entries: the user node
                // plus up to seven automatic ones.
                if (merged.Count >= 8)
                    break;
            }
        }

        return merged;
    }

    /// <summary>
    /// Replaces the list column grid with the given fields in order, numbering them from 0. A null
    /// Name or Selector becomes an empty string.
    /// </summary>
    private void ApplySuggestedColumnsToUi(List<FieldRule> fields)
    {
        ColumnRows.Clear();
        var idx = 0;
        foreach (var f in fields)
        {
            ColumnRows.Add(new ColumnRow
            {
                Index = idx++,
                Name = f.Name ?? "",
                Selector = f.Selector ?? "",
                Attribute = f.Attribute
            });
        }
        // The Source label is "text" when there is no attribute, otherwise "@" plus the attribute;
        // for example, attribute href shows as "@href". HandleState uses the same rule.
        foreach (var r in ColumnRows)
        {
            r.Source = string.IsNullOrEmpty(r.Attribute) ? "text" : $"@{r.Attribute}";
        }
        EmptyColumnsHint.Visibility = ColumnRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Must run after the grid is filled, because the specs are built from the names in
        // ColumnRows and DetailColumnRows.
        RebuildCrawlColumnSpecs();
    }

    private Task<LiveFieldValidation> FilterFieldsAgainstLiveDomAsync(string itemSelector, List<FieldRule> fields) =>
        RunOnUiThreadAsync(() => FilterFieldsAgainstLiveDomCoreAsync(itemSelector, fields));

    private async Task<LiveFieldValidation> FilterFieldsAgainstLiveDomCoreAsync(string itemSelector, List<FieldRule> fields)
    {
        // With no browser or no fields, the input comes back unchanged with painted 0.
        if (Browser.CoreWebView2 == null || fields.Count == 0)
            return new LiveFieldValidation(fields, 0);

        // The payload is written with JsonCamel and pasted into the script call as a literal
        // object argument.
        var payload = JsonSerializer.Serialize(new
        {
            itemSelector,
            fields = fields.Select(f => new
            {
                name = f.Name,
                selector = f.Selector,
                attribute = f.Attribute
            }).ToList()
        }, JsonCamel);

        // The script tests each field only against the first element that matches the item
        // selector. If the full selector misses, tryMatch retries with shorter suffixes of its '>'
        // chain. For "ul > li > a.t" it tries "a.t", then "li > a.t", then the full chain. A kept
        // field keeps its original selector. An invalid item selector, or one that matches
        // nothing, returns no fields.
        var script = """
        (function(p){
            const deepAll = (root, sel) => window.__ECPicker && window.__ECPicker.queryCount
                ? (sel.indexOf('>>>') >= 0 ? [] : Array.from(root.querySelectorAll(sel)))
                : Array.from(root.querySelectorAll(sel));
            let items = [];
            try { items = Array.from(document.querySelectorAll(p.itemSelector)); }
            catch (_) { return { fields: [], painted: 0 }; }
            if (!items.length) return { fields: [], painted: 0 };
            const first = items[0];
            const out = [];
            let painted = 0;
            const tryMatch = (sel) => {
                if (!sel) return null;
                try {
                    const n = first.querySelector(sel);
                    if (n) return n;
                } catch (_) {}
                const parts = sel.split('>').map(s => s.trim()).filter(Boolean);
                for (let i = parts.length - 1; i >= 0; i--) {
                    const sub = parts.slice(i).join(' > ');
                    try {
                        const n2 = first.querySelector(sub);
                        if (n2) return n2;
                    } catch (_) {}
                }
                return null;
            };
            for (const f of (p.fields || [])) {
                const sel = (f.selector || '').trim();
                if (!sel) continue;
                if (tryMatch(sel)) {
                    out.push(f);
                    painted++;
                }
            }
            return { fields: out, painted };
        })
        """;

        try
        {
            var json = await ExecuteOnListFrameAsync(
                $"({script})({payload})").ConfigureAwait(false);
            // ExecuteScript returns the script's return value as JSON, here an object with fields
            // and painted.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing painted count reads as 0.
            var painted = root.TryGetProperty("painted", out var p) ? p.GetInt32() : 0;
            var kept = new List<FieldRule>();
            if (root.TryGetProperty("fields", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    var name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                    var selector = item.TryGetProperty("selector", out var s) ? s.GetString() ?? "" : "";
                    string? attribute = null;
                    // The attribute is taken only when it is a JSON string; a null or missing
                    // attribute stays null, which means the column reads text.
                    if (item.TryGetProperty("attribute", out var a) && a.ValueKind == JsonValueKind.String)
                        attribute = a.GetString();
                    if (string.IsNullOrWhiteSpace(selector)) continue;
                    kept.Add(new FieldRule { Name = name, Selector = selector, Attribute = attribute });
                }
            }
            return new LiveFieldValidation(kept, painted);
        }
        catch (Exception)
        {
            // Any failure in the script or in parsing returns the original list with painted 0, so
            // the suggestions are not all dropped.
            return new LiveFieldValidation(fields, 0);
        }
    }

    private Task<string?> ValidateDetailLinkInBrowserAsync(string itemSelector, string linkSelector) =>
        RunOnUiThreadAsync<string?>(() => ValidateDetailLinkInBrowserCoreAsync(itemSelector, linkSelector));

    /// <summary>
    /// Returns linkSelector only when the first element matching itemSelector contains a match for
    /// it. Otherwise, or on any error, it returns null.
    /// </summary>
    private async Task<string?> ValidateDetailLinkInBrowserCoreAsync(string itemSelector, string linkSelector)
    {
        if (Browser.CoreWebView2 == null)
            return null;
        var payload = JsonSerializer.Serialize(new
        {
            itemSelector,
            linkSelector
        }, JsonCamel);

        var script = """
        (function(p){
            try {
                const it = document.querySelector(p.itemSelector);
                if (!it) return null;
                const a = it.querySelector(p.linkSelector);
                return a ? p.linkSelector : null;
            } catch (_) { return null; }
        })
        """;

        try
        {
            var json = await ExecuteOnListFrameAsync(
                $"({script})({payload})").ConfigureAwait(false);
            // A null result from the script arrives as the JSON text null and deserializes to a
            // null string.
            return JsonSerializer.Deserialize<string>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps the first field for each trimmed selector and attribute pair, and drops blank
    /// selectors. The "\0" separator keeps selector and attribute apart. A null attribute and an
    /// empty one give the same key, so ("a.t", null) and ("a.t ", "") count as duplicates.
    /// Comparison is ordinal and case-sensitive.
    /// </summary>
    private static List<FieldRule> DedupeManualFields(List<FieldRule> fields)
    {
        var seen = new HashSet<string>();
        var result = new List<FieldRule>();
        foreach (var f in fields)
        {
            if (string.IsNullOrWhiteSpace(f.Selector))
                continue;
            var key = f.Selector.Trim() + "\0" + f.Attribute;
            if (seen.Add(key))
                result.Add(f);
        }
        return result;
    }

    private void HandleState(JsonElement root)
    {
        // itemSelector and itemCount are replaced on every call, and a missing itemCount becomes
        // 0.
        _itemSelector = root.TryGetProperty("itemSelector", out var sel) && sel.ValueKind != JsonValueKind.Null ? sel.GetString() : null;
        _itemCount = root.TryGetProperty("itemCount", out var count) ? count.GetInt32() : 0;
        ItemCountText.Text = $"{_itemCount} 개";

        // The next selector, next strategy and detail-link selector change only when the state
        // carries a non-empty value, so an absent or empty value keeps the previous one.
        if (root.TryGetProperty("nextSelector", out var nextSel) && nextSel.ValueKind != JsonValueKind.Null)
        {
            var s = nextSel.GetString();
            if (!string.IsNullOrEmpty(s))
                _nextSelector = s;
        }
        if (root.TryGetProperty("nextStrategy", out var nx) && nx.ValueKind == JsonValueKind.String)
        {
            var ns = nx.GetString();
            if (!string.IsNullOrEmpty(ns))
                _nextStrategy = ns;
        }
        if (root.TryGetProperty("detailLinkSelector", out var dl) && dl.ValueKind != JsonValueKind.Null)
        {
            var dls = dl.GetString();
            if (!string.IsNullOrEmpty(dls))
                _detailLinkSelector = dls;
        }
        // The teach panels are refreshed only after the selectors above are updated, so they show
        // the new values.
        RefreshNextTeachUi(false, null);
        RefreshDetailLinkTeachUi(false);

        // The grid is rebuilt from the "columns" array, which names the attribute "attr". The
        // field payloads elsewhere in this class use "attribute".
        ColumnRows.Clear();
        if (root.TryGetProperty("columns", out var cols) && cols.ValueKind == JsonValueKind.Array)
        {
            var idx = 0;
            foreach (var col in cols.EnumerateArray())
            {
                ColumnRows.Add(new ColumnRow
                {
                    Index = idx++,
                    Name = col.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                    Selector = col.TryGetProperty("selector", out var s) ? s.GetString() ?? "" : "",
                    Attribute = col.TryGetProperty("attr", out var at) && at.ValueKind != JsonValueKind.Null ? at.GetString() : null
                });
            }
        }
        foreach (var row in ColumnRows)
        {
            row.Source = string.IsNullOrEmpty(row.Attribute) ? "text" : $"@{row.Attribute}";
        }
        EmptyColumnsHint.Visibility = ColumnRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Detail columns are rebuilt the same way, but only the list grid has an empty hint.
        DetailColumnRows.Clear();
        if (root.TryGetProperty("detailColumns", out var detailCols) && detailCols.ValueKind == JsonValueKind.Array)
        {
            var idx = 0;
            foreach (var col in detailCols.EnumerateArray())
            {
                DetailColumnRows.Add(new ColumnRow
                {
                    Index = idx++,
                    Name = col.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                    Selector = col.TryGetProperty("selector", out var s) ? s.GetString() ?? "" : "",
                    Attribute = col.TryGetProperty("attr", out var at) && at.ValueKind != JsonValueKind.Null ? at.GetString() : null
                });
            }
        }
        foreach (var row in DetailColumnRows)
        {
            row.Source = string.IsNullOrEmpty(row.Attribute) ? "text" : $"@{row.Attribute}";
        }

        // Clone gives a copy that no longer depends on the JsonDocument that root came from, so it
        // stays valid after that document is disposed.
        _lastState = root.Clone();
        // The specs are rebuilt before the Next button and the suggestions panel read the new
        // state.
        RebuildCrawlColumnSpecs();
        NextBtn.IsEnabled = CanGoNext();
        RefreshSuggestedColumnsPanel();
    }

    private void RebuildCrawlColumnSpecs()
    {
        // List rows go first and detail rows after them, each flagged by Detail, in the order
        // passed to BuildSpecsFromManualColumns.
        var flags = new List<(bool Detail, string Name)>();
        foreach (var row in ColumnRows)
            flags.Add((false, row.Name));
        foreach (var row in DetailColumnRows)
            flags.Add((true, row.Name));
        _crawlColumnSpecs = RowDataHelper.BuildSpecsFromManualColumns(flags);
    }

    /// <summary>
    /// Returns only the specs not marked OnDetail, in their existing order.
    /// </summary>
    private List<(bool Detail, int Index, string Name, string? Attribute)> ListColumnSpecsOnly() =>
        _crawlColumnSpecs.Where(c => !c.OnDetail).ToList();

    /// <summary>
    /// A navigation replaces the page, so the picker script is injected again before any picker
    /// command or state restore is sent.
    /// </summary>
    private async Task OnNavigationCompletedAsync()
    {
        if (Browser.CoreWebView2 == null) return;
        if (string.IsNullOrEmpty(_pickerScript)) return;
        try
        {
            await Browser.CoreWebView2.ExecuteScriptAsync(_pickerScript!);
        }
        catch
        {
            /* NavigationCompleted 경합으로 WebView2 측이 던지는 오류는 무시 — 사용자에게 새어 나가지 않게 */
        }

        // While the login gate is active, the picker goes idle and stops blocking navigation so
        // the user can move through the login pages. State restore and step modes are skipped.
        if (_loginGateActive)
        {
            await SetPickerModeAsync("idle").ConfigureAwait(true);
            await SetPickerBlockNavigationAsync(false).ConfigureAwait(true);
            return;
        }

        // The state is restored before the mode is set, so the new picker already holds the taught
        // selectors.
        await RestorePickerStateAsync().ConfigureAwait(true);

        if (_isInDetailPage)
        {
            await SetPickerModeAsync("detail-columns").ConfigureAwait(true);
            BackToListBtn.Visibility = Visibility.Visible;

            // Detail analysis runs without being awaited, and not during a crawl loop.
            if (!_crawlLoopActive)
                _ = RunDetailAiAnalysisAsync();
        }
        else
        {
            await ApplyPickerModeForStepAsync().ConfigureAwait(true);
        }

        // On step 2 of a list page, "url" pagination mode fills the pattern from the navigation.
        // In other modes the detected pattern is only a preview and fills the box only while it is
        // empty, so a typed pattern is kept.
        if (!_isInDetailPage && _currentStep == 2)
        {
            if (string.Equals(_paginationMode, "url", StringComparison.Ordinal))
                TryAutoFillPaginationPatternFromNavigation();
            else
            {
                var previewPattern = TryDetectUrlPattern(Browser.CoreWebView2.Source);
                if (!string.IsNullOrEmpty(previewPattern) && string.IsNullOrEmpty(UrlPatternText.Text))
                    UrlPatternText.Text = previewPattern;
            }
        }
    }

    /// <summary>
    /// 상세 URL마다 한 번만: CleanHtml로 가볍게 만든 상세 페이지 본문을 AI에게 보내고
    /// 받은 "상세 페이지에서 가져올 칸"을 detailColumns로 커밋한다. 사용자가 직접 클릭한
    /// 컬럼이 이미 있으면 같은 셀렉터·attribute는 건너뜀.
    ///
    /// 결과 상태/메시지는 ManualDetailAiStatusText에 보여 주어, 사용자가 직접 클릭해
    /// 보완하거나 ✕로 지울 수 있게 한다.
    /// </summary>
    private async Task RunDetailAiAnalysisAsync()
    {
        if (_analyzeApi == null) return;
        if (_crawlLoopActive) return;
        if (!_isInDetailPage) return;
        if (_detailAiRunning) return;

        var currentUrl = Browser.CoreWebView2?.Source;
        if (string.IsNullOrEmpty(currentUrl)) return;

        // The URL is recorded before the work starts, so the same URL is not analysed again even
        // after a failed or empty run. _detailAiRunning stops a second run from overlapping this
        // one.
        if (string.Equals(currentUrl, _detailAiAnalyzedUrl, StringComparison.Ordinal)) return;

        _detailAiRunning = true;
        _detailAiAnalyzedUrl = currentUrl;
        try
        {
            ShowDetailAiStatus("AI가 상세 페이지를 읽고 가져올 만한 칸을 찾는 중…");

            // The cleaned HTML is capped at 400000 characters. An empty result ends the run with a
            // message asking the user to click the fields.
            var html = await TryGetCleanedPageHtmlAsync(maxChars: 400000).ConfigureAwait(true);

            if (string.IsNullOrEmpty(html))
            {
                ShowDetailAiStatus("상세 페이지 HTML을 읽지 못했어요. 가져올 칸을 직접 클릭해 주세요.");
                return;
            }

            var pageTitle = await TryGetPageTitleAsync().ConfigureAwait(true);
            var meta = new PageMetadata
            {
                Url = currentUrl,
                Title = pageTitle,
                FinalUrl = currentUrl
            };

            // BuildFromHtml runs on the thread pool. The request then gets detail mode, the hint
            // and the user's goal set on it directly.
            var request = await Task.Run(() => _preprocessor.BuildFromHtml(
                html,
                meta,
                userHint:
                    "DETAIL PAGE MODE: This is one representative DETAIL page reached from a list. " +
                    "Return ONLY detail-page fields the user would want as columns (e.g. 본문/내용, 작성자, 작성일, 조회수, 가격, 사양/스펙, 이미지). " +
                    "Every field selector MUST be a CSS selector that resolves against the WHOLE detail document (document.querySelector), not relative to a list row. " +
                    "Split composite blocks into separate fields with concise Korean names. " +
                    "Do NOT return navigation, comments widgets, related-post lists or site chrome.")).ConfigureAwait(true);
            request.AnalysisMode = "detail";
            request.UserHint =
                "DETAIL PAGE MODE: This is one representative DETAIL page reached from a list. " +
                "Return ONLY detail-page fields the user would want as columns (e.g. 본문/내용, 작성자, 작성일, 조회수, 가격, 사양/스펙, 이미지). " +
                "Every field selector MUST be a CSS selector that resolves against the WHOLE detail document (document.querySelector), not relative to a list row. " +
                "Split composite blocks into separate fields with concise Korean names. " +
                "Do NOT return navigation, comments widgets, related-post lists or site chrome.";
            request.UserExtractionGoal = _extractionGoal;

            // Metadata is filled in again if the preprocessor left it null.
            if (request.PageMetadata == null)
                request.PageMetadata = new PageMetadata { Url = currentUrl, Title = pageTitle, FinalUrl = currentUrl };

            var result = await _analyzeApi.AnalyzeAsync(request, _manualHttpLifetimeCts.Token).ConfigureAwait(true);
            // The user may have gone back to the list during the request, so the result is then
            // dropped.
            if (!_isInDetailPage) return;

            if (!result.Success || result.Response == null)
            {
                ShowDetailAiStatus("AI 상세 분석을 받지 못했어요. 가져올 칸을 직접 클릭해 주세요.");
                return;
            }

            // Duplicates are removed before validation, so each selector and attribute pair is
            // checked and committed once.
            var fields = DedupeManualFields(result.Response.Fields);
            if (fields.Count == 0)
            {
                ShowDetailAiStatus("AI가 상세 칸을 찾지 못했어요. 가져올 칸을 직접 클릭해 주세요.");
                return;
            }

            // Only fields whose selectors match something in this document are kept; if none
            // match, the message reports how many were suggested.
            var validated = await ValidateDetailFieldsAgainstDocumentAsync(fields).ConfigureAwait(true);
            if (validated.Count == 0)
            {
                ShowDetailAiStatus($"AI가 칸 {fields.Count}개를 제안했지만 이 페이지에서 선택자가 맞지 않았어요. 직접 클릭해 주세요.");
                return;
            }

            // A count of 0 means every suggestion matched a detail column that already exists.
            var added = await CommitDetailColumnsAsync(validated).ConfigureAwait(true);
            ShowDetailAiStatus(added > 0
                ? $"AI가 상세 칸 {added}개를 제안해 채웠어요. 필요 없으면 ✕로 지우고, 빠진 건 직접 클릭해 추가하세요."
                : "AI 제안이 이미 있는 칸과 겹쳐 새로 추가된 건 없어요. 직접 클릭해 보완하세요.");
        }
        catch (OperationCanceledException)
        {
            // 창 닫을 때 정상 취소
        }
        catch (Exception)
        {
            ShowDetailAiStatus("AI 상세 분석 중 문제가 생겼어요. 가져올 칸을 직접 클릭해 주세요.");
        }
        finally
        {
            // The flag is cleared in finally, so a later detail URL can still be analysed after an
            // error or a cancellation.
            _detailAiRunning = false;
        }
    }

    private void ShowDetailAiStatus(string text)
    {
        // The status text element may be null; in that case nothing is shown.
        if (ManualDetailAiStatusText == null) return;
        ManualDetailAiStatusText.Visibility = Visibility.Visible;
        ManualDetailAiStatusText.Text = text;
    }

    /// <summary>
    /// Each selector is counted against the whole document, through __ECPicker.queryCount when the
    /// picker is present and otherwise querySelectorAll. Selectors that throw are skipped. Unlike
    /// the list check, there is no item scope and no suffix retry. The script runs through
    /// CoreWebView2.ExecuteScriptAsync directly, not ExecuteOnListFrameAsync.
    /// </summary>
    private async Task<List<FieldRule>> ValidateDetailFieldsAgainstDocumentAsync(List<FieldRule> fields)
    {
        if (Browser.CoreWebView2 == null || fields.Count == 0)
            return new List<FieldRule>();
        var payload = JsonSerializer.Serialize(new
        {
            fields = fields.Select(f => new
            {
                name = f.Name,
                selector = f.Selector,
                attribute = f.Attribute
            }).ToList()
        }, JsonCamel);

        var script = """
        (function(p){
            const out = [];
            for (const f of (p.fields || [])) {
                const sel = (f.selector || '').trim();
                if (!sel) continue;
                try {
                    const cnt = window.__ECPicker ? window.__ECPicker.queryCount(sel) : document.querySelectorAll(sel).length;
                    if (cnt > 0) out.push(f);
                } catch (_) {}
            }
            return { fields: out };
        })
        """;

        try
        {
            var json = await Browser.CoreWebView2.ExecuteScriptAsync($"({script})({payload})").ConfigureAwait(true);
            using var doc = JsonDocument.Parse(json);
            var result = new List<FieldRule>();
            if (doc.RootElement.TryGetProperty("fields", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    var name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                    var selector = item.TryGetProperty("selector", out var s) ? s.GetString() ?? "" : "";
                    string? attribute = null;
                    if (item.TryGetProperty("attribute", out var a) && a.ValueKind == JsonValueKind.String)
                        attribute = a.GetString();
                    if (string.IsNullOrWhiteSpace(selector))
                        continue;
                    result.Add(new FieldRule { Name = name, Selector = selector, Attribute = attribute });
                }
            }
            return result;
        }
        catch (Exception)
        {
            // On failure no fields are returned, so nothing is committed.
            return new List<FieldRule>();
        }
    }

    private async Task<int> CommitDetailColumnsAsync(List<FieldRule> fields)
    {
        if (Browser.CoreWebView2 == null) return 0;

        // The set starts from the current detail columns and gains each new key, so duplicates
        // already in the grid and duplicates within fields are both skipped.
        var existing = new HashSet<string>(
            DetailColumnRows.Select(r => (r.Selector ?? "").Trim() + "\0" + r.Attribute),
            StringComparer.Ordinal);

        var added = 0;
        foreach (var f in fields)
        {
            var key = (f.Selector ?? "").Trim() + "\0" + f.Attribute;
            // The key has the same form as in DedupeManualFields: trimmed selector, "\0", then
            // attribute.
            if (!existing.Add(key)) continue;

            var sArg = JsonSerializer.Serialize(new
            {
                name = f.Name,
                selector = f.Selector,
                attribute = f.Attribute
            }, JsonCamel);

            try
            {
                // Each column goes to the picker in the frame at _lastDetailPromptFrameUrl. added
                // counts every command that finished without an exception.
                await ExecutePickerCommandForFrameUrlAsync(
                    _lastDetailPromptFrameUrl,
                    $"window.__ECPicker && window.__ECPicker.commitDetailColumn({sArg})").ConfigureAwait(true);
                added++;
            }
            catch (Exception)
            {
                /* 한 컬럼 거부되어도 나머지는 진행: 사용자는 ✕로 지울 수 있음 */
            }
        }
        return added;
    }

    private async Task RestorePickerStateAsync()
    {
        // Column indices come from grid position, not row.Index. The key names (itemSelector,
        // columns, attr, detailColumns and so on) are the ones HandleState reads back.
        var state = new
        {
            itemSelector = _itemSelector,
            columns = ColumnRows.Select((c, i) => new { index = i, name = c.Name, selector = c.Selector, attr = c.Attribute }),
            nextSelector = _nextSelector,
            nextStrategy = _nextStrategy,
            detailLinkSelector = _detailLinkSelector,
            detailColumns = DetailColumnRows.Select((c, i) => new { index = i, name = c.Name, selector = c.Selector, attr = c.Attribute })
        };
        // Null options keep the property names exactly as written in the anonymous object.
        var arg = JsonSerializer.Serialize(state, (JsonSerializerOptions?)null);
        // The state is sent to every frame, and the "window.__ECPicker &&" guard makes the call do
        // nothing in a frame without the picker.
        await ExecutePickerOnAllFramesAsync($"window.__ECPicker && window.__ECPicker.restore({arg})").ConfigureAwait(true);
    }
}
