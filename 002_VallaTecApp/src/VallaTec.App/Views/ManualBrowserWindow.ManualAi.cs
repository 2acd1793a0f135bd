/*
 * Applies AI-suggested list columns to the manual picking browser, and moves a crawl to the next
 * listing page. AI results pass through ApplyManualAiFieldsAsync. It keeps only the fields that
 * match the live page and checks an optional detail-link selector in the browser. It then sends
 * the survivors as JSON to the in-page picker script before updating the column UI and status
 * text. After every await, the caller's version is compared with _itemPickVersion, so a result
 * that arrives after a newer pick is dropped silently. TryAdvanceToNextPageAsync clicks the
 * learned page control up to four times and confirms each attempt against URL, list-fingerprint
 * and active-page snapshots.
 */
using Microsoft.Web.WebView2.Core;
using VallaTec.App.Services;
using VallaTec.Ai;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VallaTec.App.Views;

public partial class ManualBrowserWindow : Window
{
    /// <summary>
    /// Each await lets the user start a new pick. A version mismatch ends this run without clearing
    /// the busy state or touching the status, which leaves both to the newer run.
    /// </summary>
    private async Task ApplyManualAiFieldsAsync(int version, string itemSel, AnalyzeResponse rules, List<FieldRule> fields, int aiFieldCount)
    {
        if (version != _itemPickVersion)
        {
            return;
        }

        LiveFieldValidation validation = await FilterFieldsAgainstLiveDomAsync(itemSel, fields).ConfigureAwait(true);
        if (version != _itemPickVersion)
        {
            return;
        }

        List<FieldRule> liveFields = validation.Fields;
        int paintedCount = validation.PaintedCount;
        // For example, if the AI proposed 5 fields and none match inside a row on the current
        // page, the status reports 5 and the method stops here without sending anything to the
        // browser.
        if (liveFields.Count == 0)
        {
            ManualAiStatusText.Text = string.Concat($"AI가 열 {aiFieldCount}개를 제안했지만, 지금 페이지의 행 안에서는 선택자가 맞지 않아요. ", "3단계에서 「+ 열 추가하기」로 직접 잡아 주세요.");
            SetAiBusy(busy: false);
            return;
        }

        // A detail link is used only when the rules enable it and supply a selector. The browser
        // check can replace it, and its result is what gets sent and what decides the detail-link
        // note.
        string detailLinkSelector = null;
        if (rules.DetailPage.Enabled && !string.IsNullOrEmpty(rules.DetailPage.LinkSelector))
        {
            detailLinkSelector = rules.DetailPage.LinkSelector;
        }

        if (!string.IsNullOrEmpty(detailLinkSelector))
        {
            detailLinkSelector = await ValidateDetailLinkInBrowserAsync(itemSel, detailLinkSelector).ConfigureAwait(true);
            if (version != _itemPickVersion)
            {
                return;
            }
        }

        // The serialized JSON is pasted verbatim into the script call below as an object literal.
        // Only the name, selector and attribute of each field are passed.
        string payload = JsonSerializer.Serialize(new
        {
            fields = liveFields.Select((FieldRule f) => new
            {
                name = f.Name,
                selector = f.Selector,
                attribute = f.Attribute
            }).ToList(),
            detailLinkSelector = detailLinkSelector
        }, JsonCamel);

        try
        {
            if (Browser.CoreWebView2 == null)
            {
                ManualAiStatusText.Text = "브라우저가 아직 준비되지 않았어요. 잠시 후 다시 시도해 주세요.";
                SetAiBusy(busy: false);
                return;
            }

            // The command runs in the frame recorded for the last list prompt. The __ECPicker
            // guard turns it into a no-op where the picker is absent. An exception here or in the
            // UI updates below only reaches the catch, which shows a message and resets busy.
            await ExecutePickerCommandForFrameUrlAsync(_lastListPromptFrameUrl, "window.__ECPicker && window.__ECPicker.applyManualAiResult(" + payload + ")").ConfigureAwait(true);
            ApplySuggestedColumnsToUi(liveFields);
            string paintedNote = ((paintedCount > 0) ? $" 왼쪽 목록에 {paintedCount}개 영역이 주황색으로 표시돼요." : " (선택자는 잡혔지만 화면 표시는 안 됐어요 — 3단계에서 확인해 주세요.)");
            // For example, if the AI gave 6 fields and 4 survived, the note says 4 of 6 were
            // applied. Equal counts leave the note empty.
            string filteredNote = ((aiFieldCount > liveFields.Count) ? $" (AI {aiFieldCount}개 중 이 페이지에 맞는 {liveFields.Count}개만 적용)" : "");
            ManualAiStatusText.Text = string.Concat($"AI가 목록 열 {liveFields.Count}개를 제안했어요.{filteredNote}{paintedNote} 3단계에서 이름·선택을 손보세요.", (detailLinkSelector != null) ? " 상세 링크 후보도 잡아 두었어요." : "");
            NextBtn.IsEnabled = CanGoNext();
            RefreshSuggestedColumnsPanel();
            SetAiBusy(busy: false);
        }
        catch (Exception)
        {
            ManualAiStatusText.Text = "브라우저에 AI 결과를 넣지 못했어요. 창을 닫았다가 수동 모드를 다시 열거나, 「+ 열 추가하기」로 직접 지정해 주세요.";
            SetAiBusy(busy: false);
        }
    }

    private void ShowManualAiFailure(int version, string detail)
    {
        if (version != _itemPickVersion)
        {
            return;
        }

        ManualAiStatusText.Text = detail + " 계속 안 되면 「+ 열 추가하기」로 직접 잡아 주세요.";
        SetAiBusy(busy: false);
    }

    /// <summary>
    /// Unlike ShowManualAiFailure, this method has no version check, so it overwrites the status
    /// even for a stale pick.
    /// </summary>
    private void ShowManualAiError(Exception ex)
    {
        SetAiBusy(busy: false);
        ManualAiStatusText.Text = FriendlyExceptionMessage.Describe("AI 열 제안", ex) + " 「+ 열 추가하기」로 직접 잡을 수 있어요.";
    }

    private async Task<bool> TryAdvanceToNextPageAsync(int currentPage, CancellationToken token)
    {
        if (string.IsNullOrEmpty(_nextSelector))
        {
            CrawlDetailText.Text = "페이지 넘기기 버튼이 학습되지 않았어요. 2단계에서 페이지 번호(①②③) 또는 «다음 ›» 버튼을 한 번 가르쳐 주세요.";
            return false;
        }

        // For example, from page 2 the target is 3, and the second attempt's label reads 재시도 2/4.
        int targetPage = currentPage + 1;
        string selectorJson = JsonSerializer.Serialize(_nextSelector);
        if (Browser.CoreWebView2 == null)
        {
            return false;
        }

        StringBuilder diagnostics = new StringBuilder();
        for (int attempt = 0; attempt < 4; attempt++)
        {
            // Cancellation surfaces as OperationCanceledException from here or from the 450 ms
            // retry delay.
            token.ThrowIfCancellationRequested();
            if (attempt > 0)
            {
                CrawlDetailText.Text = $"페이지 {targetPage}로 넘기는 중… (재시도 {attempt + 1}/{4})";
                await Task.Delay(450, token).ConfigureAwait(true);
            }
            else
            {
                CrawlDetailText.Text = $"페이지 {targetPage}로 넘기는 중… (로딩 확인)";
            }

            // These snapshots are the baselines the advance check compares against. The navigation
            // waiter is opened before the click so that a fast top-frame navigation is not missed.
            string urlBefore = Browser.CoreWebView2?.Source ?? string.Empty;
            string fingerprintBefore = await GetListFingerprintAsync().ConfigureAwait(true);
            int? pageBefore = await ReadActivePaginationPageAsync().ConfigureAwait(true);
            using (NavigationWaiter navigation = WaitForTopFrameNavigation())
            {
                bool clicked = await TryInvokePaginationClickAsync(selectorJson, targetPage, token).ConfigureAwait(true);
                // Diagnostics are reset on every attempt, so the final failure message describes
                // only the last attempt.
                diagnostics.Clear();
                diagnostics.Append($"[진단 #{attempt + 1}] 버튼클릭={(clicked ? "성공" : "실패")}, 클릭전페이지={pageBefore?.ToString() ?? "?"}");
                if (!clicked)
                {
                    diagnostics.Append(" (페이지 버튼을 찾지 못함)");
                    continue;
                }

                // Waits for a top-frame navigation or 1.8 seconds, whichever comes first, because
                // an in-place list update may never navigate. Polling for the advance then uses a
                // limit of 10000.
                await Task.WhenAny(navigation.Completion, Task.Delay(1800, token)).ConfigureAwait(true);
                bool advanced = await WaitForPaginationAdvanceAsync(targetPage, urlBefore, fingerprintBefore, pageBefore, token, 10000).ConfigureAwait(true);
                // The DevTools click is tried only when the normal click was found but the page
                // did not move. It gets its own navigation waiter and a limit of 8000.
                if (!advanced && await TryDevToolsClickPaginationAsync(selectorJson, targetPage, token).ConfigureAwait(true))
                {
                    using (NavigationWaiter retryNavigation = WaitForTopFrameNavigation())
                    {
                        await Task.WhenAny(retryNavigation.Completion, Task.Delay(1800, token)).ConfigureAwait(true);
                        advanced = await WaitForPaginationAdvanceAsync(targetPage, urlBefore, fingerprintBefore, pageBefore, token, 8000).ConfigureAwait(true);
                    }
                }

                int? pageAfter = await ReadActivePaginationPageAsync().ConfigureAwait(true);
                string urlAfter = Browser.CoreWebView2?.Source ?? string.Empty;
                bool urlChanged = !string.Equals(urlBefore, urlAfter, StringComparison.Ordinal);
                diagnostics.Append($", 클릭후페이지={pageAfter?.ToString() ?? "?"}, 주소변경={(urlChanged ? "예" : "아니오")}");
                if (advanced)
                {
                    return true;
                }
            }
        }

        // This is reached after four attempts without an advance, whether the clicks failed or
        // only the advance check did.
        CrawlDetailText.Text = $"페이지 {targetPage}로 넘기지 못했어요. {diagnostics}  ·  2단계에서 «다음 ›» 화살표 버튼을 가르치거나 페이지 대기 시간을 2초 이상으로 늘려 보세요. (이 진단 문구를 캡처해 보내주시면 정확히 고쳐드릴게요.)";
        return false;
    }
}
