/*
 * Handles the message sent when the user has visually picked a repeating list row, and turns it
 * into AI field suggestions. The message JSON supplies the row selector, row count, page or frame
 * URL and sample row HTML. The method then gathers the cleaned page HTML and title and builds a
 * list-mode AnalyzeRequest whose hint pins the container selector to the pick. It sends the
 * request and hands the deduplicated fields to ApplyManualAiFieldsAsync. Status screens are
 * marshalled through Dispatcher.InvokeAsync and RunOnUiThreadAsync, and the analyze call resumes
 * off the UI thread. The version argument is checked against _itemPickVersion afterwards so that
 * results from an outdated pick are dropped.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using VallaTec.Ai;
using VallaTec.Core;

namespace VallaTec.App.Views;

public partial class ManualBrowserWindow
{
    /// <summary>
    /// version is the pick counter captured when the pick was made, and root is the parsed message
    /// from the page.
    /// </summary>
    private async Task HandleManualListPickAsync(int version, JsonElement root)
    {
        // A missing or non-string selector becomes null and later routes to the incomplete-pick
        // screen.
        var itemSel = root.TryGetProperty("itemSelector", out var selectorEl) && selectorEl.ValueKind == JsonValueKind.String ? selectorEl.GetString() : null;
        // A missing itemCount defaults to 0.
        var itemCount = root.TryGetProperty("itemCount", out var countEl) ? countEl.GetInt32() : 0;
        var pageUrl = root.TryGetProperty("pageUrl", out var urlEl) && urlEl.ValueKind == JsonValueKind.String ? urlEl.GetString() : null;
        // The frame URL falls back to the page URL when absent or not a string, and it is kept on
        // the window for later list prompts.
        _lastListPromptFrameUrl = root.TryGetProperty("frameUrl", out var frameEl) && frameEl.ValueKind == JsonValueKind.String ? frameEl.GetString() : pageUrl;

        var samples = new List<string>();
        // Only non-empty string entries are kept; for example, ["<li>a</li>", null, ""] yields one
        // sample.
        if (root.TryGetProperty("sampleHtml", out var samplesEl) && samplesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var sample in samplesEl.EnumerateArray())
            {
                if (sample.ValueKind != JsonValueKind.String)
                    continue;
                var sampleHtml = sample.GetString();
                if (!string.IsNullOrEmpty(sampleHtml))
                    samples.Add(sampleHtml);
            }
        }

        // The analysis state is entered before the API check, so with no API the method returns
        // here with no further UI update.
        await Dispatcher.InvokeAsync(() => BeginManualListAnalysis());

        if (_analyzeApi == null)
            return;

        // Both a selector and at least one sample row are required to ask for fields.
        if (string.IsNullOrEmpty(itemSel) || samples.Count == 0)
        {
            await Dispatcher.InvokeAsync(() => ShowManualListPickIncomplete());
            return;
        }

        // A missing or relative page URL is replaced by the browser's current URL.
        if (string.IsNullOrEmpty(pageUrl) || !Uri.TryCreate(pageUrl, UriKind.Absolute, out _))
            pageUrl = await RunOnUiThreadAsync<string>(GetCurrentPageUrlAsync).ConfigureAwait(true);

        // The cleaned DOM is capped at 400000 characters.
        var html = await RunOnUiThreadAsync<string>(() => TryGetCleanedPageHtmlAsync(maxChars: 400000)).ConfigureAwait(true);
        var title = await RunOnUiThreadAsync<string>(TryGetPageTitleAsync).ConfigureAwait(true);

        var hint = string.Concat(
            "MANUAL MODE: The user already picked the repeating list row visually. item_container_selector MUST be exactly this CSS selector verbatim: ",
            itemSel,
            ". Use BOTH cleaned_dom and the row sample_html in REPEATED_NODE_CANDIDATES to discover fields. Every field selector MUST be relative to one row element (no parent prefixes). CRITICAL — split composite UI: one <a> or card often wraps several unrelated text pills (status like 영업 전, review count, one-line blurb). NEVER output a single field whose selector is only that big parent; use separate relative selectors per child span/block and Korean names like 영업상태, 리뷰수, 한줄설명. When the same logical field repeats inside one row (multiple thumbnails, multiple review snippets) still use the *single relative selector* that matches all of them — the runtime collects every match. Prefer concise Korean field names on Korean pages. Keep at least: 제목, 이미지, 가격/평점/리뷰 if present.");

        AnalyzeRequest request;
        // When no page HTML is available, a fallback request carries a placeholder DOM and empty
        // candidates, and it relies on the sample rows merged in below.
        if (!string.IsNullOrEmpty(html))
        {
            request = _preprocessor.BuildFromHtml(html, new PageMetadata { Url = pageUrl, Title = title, FinalUrl = pageUrl }, hint);
        }
        else
        {
            request = new AnalyzeRequest
            {
                CleanedDom = "(manual row pick) See REPEATED_NODE_CANDIDATES.sample_html for list-item HTML snapshots.",
                VisibleTextBlocks = await RunOnUiThreadAsync<List<string>>(TryGetVisibleTextBlocksAsync).ConfigureAwait(true),
                LinkCandidates = await RunOnUiThreadAsync<List<LinkCandidate>>(TryGetLinkCandidatesAsync).ConfigureAwait(true),
                PageMetadata = new PageMetadata { Url = pageUrl, Title = title, FinalUrl = pageUrl },
                RepeatedNodeCandidates = new List<RepeatedNode>(),
                UserHint = hint
            };
        }

        // Mode and hint are set for both branches, so the request is always list-mode with the
        // manual hint.
        request.AnalysisMode = "list";
        request.UserHint = hint;
        request.UserExtractionGoal = _extractionGoal;
        // This only fills metadata if the builder left it null.
        request.PageMetadata ??= new PageMetadata { Url = pageUrl, Title = title, FinalUrl = pageUrl };
        // The picked selector, count and samples are merged into the candidates the model reads as
        // sample_html.
        request.RepeatedNodeCandidates = MergeManualRepeatedCandidates(request.RepeatedNodeCandidates, itemSel, itemCount, samples);

        await Dispatcher.InvokeAsync(() => ShowManualListAnalyzing());

        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
            // every later UI step goes through the dispatcher.
            var result = await _analyzeApi.AnalyzeAsync(request, _manualHttpLifetimeCts.Token).ConfigureAwait(false);

            // A newer pick started while the request was in flight, so this result is discarded
            // after leaving the analysis state.
            if (version != _itemPickVersion)
            {
                await Dispatcher.InvokeAsync(() => EndManualListAnalysis()).Task.ConfigureAwait(true);
                return;
            }

            if (!result.Success || result.Response == null)
            {
                // A blank server error is replaced by a default message for the user.
                var detail = string.IsNullOrWhiteSpace(result.Error) ? "서버에서 열 제안을 받지 못했어요." : result.Error.Trim();
                await Dispatcher.InvokeAsync(() => ShowManualAiFailure(version, detail)).Task.ConfigureAwait(true);
                return;
            }

            var rules = result.Response;
            // Fields are deduplicated first, so a response made only of duplicates can still leave
            // one field, and an empty list shows the no-fields screen.
            var fields = DedupeManualFields(rules.Fields);
            if (fields.Count == 0)
            {
                await Dispatcher.InvokeAsync(() => ShowManualListNoFields()).Task.ConfigureAwait(true);
                return;
            }

            var aiFieldCount = fields.Count;
            // aiFieldCount is the count after deduplication.
            await RunOnUiThreadAsync(() => ApplyManualAiFieldsAsync(version, itemSel, rules, fields, aiFieldCount)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Any exception from the request or from applying the fields is shown as an error
            // instead of leaving the analyzing screen up.
            await Dispatcher.InvokeAsync(() => ShowManualAiError(ex)).Task.ConfigureAwait(true);
        }
    }
}
