/*
 * Drives the manual teaching workflow in the embedded browser. It sets the visual state of the
 * detail-link step and switches the in-page picker into modes ("next", "columns", "detail-link",
 * "idle") through SetPickerModeAsync. It edits list and detail columns by running script in the
 * frame last recorded for each prompt kind, and it navigates into a detail page and back. It also
 * gathers crawled rows without duplicates and handles pausing. Most button handlers hand their
 * async work to UiSafeAsync.Run so failures reach the user. The methods share window state: the
 * learned selectors (_itemSelector, _detailLinkSelector, _nextSelector), _listPageUrl and
 * _isInDetailPage, and the crawl fields _crawlSeenIds, _crawlAccumulatedRows and _crawlIsPaused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using VallaTec.App.Services;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace VallaTec.App.Views;

public partial class ManualBrowserWindow
{
    /// <summary>
    /// Picks one of three visual states: learned (detail block visible and a link selector stored),
    /// pending (teaching requested while the block is visible), or the default. The learned state
    /// wins over pending, so a stored selector shows as done even when teachingPending is true.
    /// </summary>
    private void RefreshDetailLinkTeachUi(bool teachingPending = false)
    {
        // Returns quietly when the named controls do not exist yet, so callers may invoke this at
        // any time.
        if (TeachDetailLinkBtn == null)
            return;

        var blockVisible = DetailBlock.Visibility == Visibility.Visible;
        // A selector counts as learned only while the detail block is shown; if the block is
        // collapsed, control falls to the default branch.
        if (blockVisible && !string.IsNullOrEmpty(_detailLinkSelector))
        {
            // The teach button is disabled once learned, so a new link can only be taught through
            // the reteach button made visible below.
            TeachDetailLinkBtn.IsEnabled = false;
            TeachDetailLinkBtn.Content = "✓ 링크 가르치기 완료";
            if (DetailLinkLearnedBanner != null)
            {
                DetailLinkLearnedBanner.Visibility = Visibility.Visible;
                DetailLinkLearnedBanner.Background =
                    (System.Windows.Media.Brush)FindResource("Brush.PillSuccessBg");
                DetailLinkLearnedBanner.BorderBrush =
                    (System.Windows.Media.Brush)FindResource("Brush.Success");
            }

            if (DetailLinkLearnedTitle != null)
            {
                DetailLinkLearnedTitle.Text = "✓ 링크 가르치기 완료";
                DetailLinkLearnedTitle.Foreground =
                    (System.Windows.Media.Brush)FindResource("Brush.PillSuccessFg");
            }

            if (DetailLinkLearnedText != null)
            {
                DetailLinkLearnedText.Text =
                    "상세로 들어가는 링크를 기억했어요. 아래 ②로 이동해 열을 잡으세요.";
                DetailLinkLearnedText.Foreground =
                    (System.Windows.Media.Brush)FindResource("Brush.PillSuccessFg");
            }

            if (ReteachDetailLinkBtn != null)
                ReteachDetailLinkBtn.Visibility = Visibility.Visible;
            // Opening a detail page needs a learned link, so OpenDetailBtn is enabled only in this
            // branch.
            if (OpenDetailBtn != null)
                OpenDetailBtn.IsEnabled = true;
        }
        else if (teachingPending && blockVisible)
        {
            // While waiting for the user's click in the page, both the teach and open-detail
            // buttons stay disabled and the reteach button is hidden.
            TeachDetailLinkBtn.IsEnabled = false;
            TeachDetailLinkBtn.Content = "왼쪽에서 링크 클릭…";
            if (DetailLinkLearnedBanner != null)
            {
                DetailLinkLearnedBanner.Visibility = Visibility.Visible;
                DetailLinkLearnedBanner.Background =
                    (System.Windows.Media.Brush)FindResource("Brush.PrimaryGhost");
                DetailLinkLearnedBanner.BorderBrush =
                    (System.Windows.Media.Brush)FindResource("Brush.Primary");
            }

            if (DetailLinkLearnedTitle != null)
            {
                DetailLinkLearnedTitle.Text = "링크를 클릭해 주세요";
                DetailLinkLearnedTitle.Foreground =
                    (System.Windows.Media.Brush)FindResource("Brush.Primary");
            }

            if (DetailLinkLearnedText != null)
            {
                DetailLinkLearnedText.Text =
                    "항목 안에서 상세 페이지로 들어가는 링크를 한 번 눌러 주세요.";
                DetailLinkLearnedText.Foreground =
                    (System.Windows.Media.Brush)FindResource("Brush.TextSoft");
            }

            if (ReteachDetailLinkBtn != null)
                ReteachDetailLinkBtn.Visibility = Visibility.Collapsed;
            if (OpenDetailBtn != null)
                OpenDetailBtn.IsEnabled = false;
        }
        else
        {
            // In the default state the teach button is usable only when the detail block is
            // visible.
            TeachDetailLinkBtn.IsEnabled = blockVisible;
            TeachDetailLinkBtn.Content = "① 항목 안의 ‘상세로 들어가는 링크’ 가르치기";
            if (DetailLinkLearnedBanner != null)
            {
                // The banner is hidden here, but its brushes and texts are set back to the
                // learned-state values.
                DetailLinkLearnedBanner.Visibility = Visibility.Collapsed;
                DetailLinkLearnedBanner.Background =
                    (System.Windows.Media.Brush)FindResource("Brush.PillSuccessBg");
                DetailLinkLearnedBanner.BorderBrush =
                    (System.Windows.Media.Brush)FindResource("Brush.Success");
            }

            if (DetailLinkLearnedTitle != null)
            {
                DetailLinkLearnedTitle.Text = "✓ 링크 가르치기 완료";
                DetailLinkLearnedTitle.Foreground =
                    (System.Windows.Media.Brush)FindResource("Brush.PillSuccessFg");
            }

            if (DetailLinkLearnedText != null)
            {
                DetailLinkLearnedText.Text =
                    "상세로 들어가는 링크를 기억했어요. 아래 ②로 이동해 열을 잡으세요.";
                DetailLinkLearnedText.Foreground =
                    (System.Windows.Media.Brush)FindResource("Brush.PillSuccessFg");
            }

            if (ReteachDetailLinkBtn != null)
                ReteachDetailLinkBtn.Visibility = Visibility.Collapsed;
            if (OpenDetailBtn != null)
                OpenDetailBtn.IsEnabled = false;
        }
    }

    // ── ① 다음 페이지 가르치기 ──────────────────────────────────────────
    private void OnTeachNext(object sender, RoutedEventArgs e)
        => UiSafeAsync.Run(this, nameof(OnTeachNext), OnTeachNextAsync, showUserMessageOnFailure: true);

    private async Task OnTeachNextAsync()
    {
        // The UI switches to pending before the picker mode change is awaited, so the user sees
        // the prompt at once.
        RefreshNextTeachUi(teachingPending: true);
        await SetPickerModeAsync("next");
    }

    private void OnReteachNext(object sender, RoutedEventArgs e)
    {
        // Reteaching forgets the next-page selector and sets the strategy back to "fixed" before
        // the UI refresh reads them.
        _nextSelector = null;
        _nextStrategy = "fixed";
        RefreshNextTeachUi();
        // The switch to idle is not awaited, so this handler returns before the picker has changed
        // mode.
        _ = SetPickerModeAsync("idle");
    }

    // ── ③ 열 추가 / 삭제 / 이름변경 ────────────────────────────────────
    private void OnAddColumn(object sender, RoutedEventArgs e)
        => UiSafeAsync.Run(this, nameof(OnAddColumn), () => SetPickerModeAsync("columns"), showUserMessageOnFailure: true);

    private void OnRemoveColumn(object sender, RoutedEventArgs e)
        => UiSafeAsync.Run(this, nameof(OnRemoveColumn), () => OnRemoveColumnAsync(sender), showUserMessageOnFailure: true);

    private async Task OnRemoveColumnAsync(object sender)
    {
        // The button's Tag carries the column index. A non-int tag or a WebView without a
        // CoreWebView2 makes the call a silent no-op.
        if (sender is not Button btn || btn.Tag is not int idx || Browser.CoreWebView2 == null)
            return;
        // Aims at the frame recorded for the last list prompt. The `window.__ECPicker &&` guard
        // makes the script do nothing when the picker is absent from that frame.
        await ExecutePickerCommandForFrameUrlAsync(_lastListPromptFrameUrl,
            $"window.__ECPicker && window.__ECPicker.removeColumn({idx})");
    }

    private void OnRenameColumn(object sender, RoutedEventArgs e)
        => UiSafeAsync.Run(this, nameof(OnRenameColumn), () => OnRenameColumnAsync(sender), showUserMessageOnFailure: true);

    private async Task OnRenameColumnAsync(object sender)
    {
        if (sender is not Button btn || btn.Tag is not int idx || Browser.CoreWebView2 == null)
            return;
        // An index outside ColumnRows gives an empty starting name instead of throwing.
        var currentName = idx >= 0 && idx < ColumnRows.Count ? ColumnRows[idx].Name : "";
        var prompt = new InlineNamePrompt(currentName) { Owner = this };
        if (prompt.ShowDialog() != true)
            return;
        // Serializing to JSON gives a quoted JavaScript string literal with quotes and other
        // special characters escaped, so the typed name cannot break the script it is spliced
        // into.
        var json = JsonSerializer.Serialize(prompt.NameValue);
        await ExecutePickerCommandForFrameUrlAsync(_lastListPromptFrameUrl,
            $"window.__ECPicker && window.__ECPicker.renameColumn({idx}, {json})");
    }

    private void OnRemoveDetailColumn(object sender, RoutedEventArgs e)
        => UiSafeAsync.Run(this, nameof(OnRemoveDetailColumn), () => OnRemoveDetailColumnAsync(sender), showUserMessageOnFailure: true);

    /// <summary>
    /// Detail-column counterpart of OnRemoveColumnAsync. It targets the frame of the last detail
    /// prompt.
    /// </summary>
    private async Task OnRemoveDetailColumnAsync(object sender)
    {
        if (sender is not Button btn || btn.Tag is not int idx || Browser.CoreWebView2 == null)
            return;
        await ExecutePickerCommandForFrameUrlAsync(_lastDetailPromptFrameUrl,
            $"window.__ECPicker && window.__ECPicker.removeDetailColumn({idx})");
    }

    private void OnRenameDetailColumn(object sender, RoutedEventArgs e)
        => UiSafeAsync.Run(this, nameof(OnRenameDetailColumn), () => OnRenameDetailColumnAsync(sender), showUserMessageOnFailure: true);

    private async Task OnRenameDetailColumnAsync(object sender)
    {
        if (sender is not Button btn || btn.Tag is not int idx || Browser.CoreWebView2 == null)
            return;
        // Like the list rename, but the current name comes from DetailColumnRows, and an index
        // outside it gives an empty name.
        var currentName = idx >= 0 && idx < DetailColumnRows.Count ? DetailColumnRows[idx].Name : "";
        var prompt = new InlineNamePrompt(currentName) { Owner = this };
        if (prompt.ShowDialog() != true)
            return;
        var json = JsonSerializer.Serialize(prompt.NameValue);
        await ExecutePickerCommandForFrameUrlAsync(_lastDetailPromptFrameUrl,
            $"window.__ECPicker && window.__ECPicker.renameDetailColumn({idx}, {json})");
    }

    private void OnDetailToggle(object sender, RoutedEventArgs e)
    {
        // Ignored until _paginationUiReady is set or while the detail controls are missing.
        if (!_paginationUiReady || DetailBlock == null || DetailToggle == null)
            return;
        DetailBlock.Visibility = DetailToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The link-teach buttons depend on the block's visibility, so they are refreshed right
        // after it changes.
        RefreshDetailLinkTeachUi();
    }

    // ── ① 상세 링크 가르치기 ────────────────────────────────────────────
    private void OnTeachDetailLink(object sender, RoutedEventArgs e)
        => UiSafeAsync.Run(this, nameof(OnTeachDetailLink), OnTeachDetailLinkAsync, showUserMessageOnFailure: true);

    private async Task OnTeachDetailLinkAsync()
    {
        // Pending state is shown before the picker enters "detail-link" mode.
        RefreshDetailLinkTeachUi(teachingPending: true);
        await SetPickerModeAsync("detail-link");
    }

    private void OnReteachDetailLink(object sender, RoutedEventArgs e)
    {
        // Clearing _detailAiAnalyzedUrl as well as the selector means both are rebuilt when a new
        // link is taught.
        _detailLinkSelector = null;
        _detailAiAnalyzedUrl = null;
        RefreshDetailLinkTeachUi();
        if (OpenDetailBtn != null) OpenDetailBtn.IsEnabled = false;
        _ = SetPickerModeAsync("idle");
    }

    // ── ② 상세 열 가르치기 ──────────────────────────────────────────────
    private void OnOpenDetail(object sender, RoutedEventArgs e)
        => UiSafeAsync.Run(this, nameof(OnOpenDetail), OnOpenDetailAsync, showUserMessageOnFailure: true);

    private async Task OnOpenDetailAsync()
    {
        // Both the item selector and the detail-link selector are required; without either,
        // nothing happens and no message is shown.
        if (string.IsNullOrEmpty(_itemSelector) || string.IsNullOrEmpty(_detailLinkSelector)) return;
        if (Browser.CoreWebView2 == null)
        {
            MessageBox.Show(this, "브라우저가 아직 준비되지 않았어요.", "수동 모드", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // No columns are passed because only the hrefs of rows on the current page are needed
        // here.
        var argsJson = JsonSerializer.Serialize(new
        {
            itemSelector = _itemSelector,
            columns = Array.Empty<object>(),
            detailLinkSelector = _detailLinkSelector,
        });
        // Runs in the list frame and returns the first row's href, or null when there are no hrefs
        // or the picker throws. Doubled braces are the C# escape for literal braces.
        var inner = $"(function(){{ try {{ var r = window.__ECPicker && window.__ECPicker.listRowsOnCurrentPage({argsJson}); return r && r.hrefs && r.hrefs.length ? r.hrefs[0] : null; }} catch(e) {{ return null; }} }})()";
        var raw = await ExecuteOnListFrameAsync(inner);
        // The script result comes back as JSON text, so a JavaScript null becomes a null string
        // and leads to the "not found" message.
        var href = JsonSerializer.Deserialize<string>(raw);
        if (string.IsNullOrEmpty(href))
        {
            MessageBox.Show(this, "상세 링크의 href를 찾지 못했어요.", "수동 모드", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The list URL is saved before navigating so that OnBackToList can return to it.
        _isInDetailPage = true;
        _listPageUrl = Browser.CoreWebView2.Source;
        // A relative href is resolved against the current page. When TryRewriteDetailUrl returns
        // null, the absolute URL is used as it is.
        var abs = MakeAbsolute(href, Browser.CoreWebView2.Source);
        Browser.CoreWebView2.Navigate(ManualStartUrlRewrite.TryRewriteDetailUrl(abs) ?? abs);
    }

    private void OnBackToList(object sender, RoutedEventArgs e)
    {
        // Without a saved list URL or a ready browser there is nowhere to go back to.
        if (string.IsNullOrEmpty(_listPageUrl) || Browser.CoreWebView2 == null)
            return;
        _isInDetailPage = false;
        BackToListBtn.Visibility = Visibility.Collapsed;
        Browser.CoreWebView2.Navigate(_listPageUrl);
    }

    /// <summary>
    /// With an href the identity is "href:" plus the trimmed href, e.g. " /item/7 " gives
    /// "href:/item/7". Otherwise it is the row's values joined by "|" in dictionary order, with
    /// null values as empty, e.g. values "1" and "2" give "1|2".
    /// </summary>
    private static string CrawlRowIdentity(Dictionary<string, string> r, string? href = null)
    {
        if (!string.IsNullOrWhiteSpace(href))
            return "href:" + href.Trim();
        return string.Join("|", r.Values.Select(v => v ?? ""));
    }

    /// <summary>
    /// Column specs are rebuilt on every call. With specs, the row is reduced to storage keys;
    /// otherwise it is copied. In both cases the identity is computed on the stored form, so two
    /// rows that differ only in dropped keys count as duplicates.
    /// </summary>
    private void TryCommitCrawlRow(Dictionary<string, string> r, string? href = null)
    {
        RebuildCrawlColumnSpecs();
        var stored = _crawlColumnSpecs.Count > 0
            ? RowDataHelper.SqueezeToStorageKeysOnly(r, _crawlColumnSpecs)
            : RowDataHelper.CloneRow(r);
        RowDataHelper.StripNonStorageKeys(stored);

        var id = CrawlRowIdentity(stored, href);
        // HashSet.Add returns false for an identity already seen, so a repeated row is dropped
        // without notice.
        if (!_crawlSeenIds.Add(id))
            return;
        _crawlAccumulatedRows.Add(stored);
    }

    /// <summary>
    /// Rebuilds CapturedSelection from every row gathered so far. A failure is shown to the user
    /// and disables UseResultsBtn instead of propagating.
    /// </summary>
    private void ApplyPartialCrawlResults()
    {
        try
        {
            CapturedSelection = BuildSelection(_crawlAccumulatedRows);
            UseResultsBtn.IsEnabled = _crawlAccumulatedRows.Count > 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                FriendlyExceptionMessage.Describe("수집 결과 정리", ex),
                "수동 모드", MessageBoxButton.OK, MessageBoxImage.Warning);
            CrawlDetailText.Text = "수집 결과를 정리하지 못했어요. 위 안내를 확인해 주세요.";
            UseResultsBtn.IsEnabled = false;
        }
    }

    /// <summary>
    /// Polls every 200 ms while paused and returns at once when not paused. Cancellation ends the
    /// wait by throwing, either from the token check or from Task.Delay.
    /// </summary>
    private async Task WaitWhilePausedAsync(CancellationToken token)
    {
        while (_crawlIsPaused)
        {
            token.ThrowIfCancellationRequested();
            await Task.Delay(200, token);
        }
    }

    private void OnPauseCrawl(object sender, RoutedEventArgs e)
        => UiSafeAsync.Run(this, nameof(OnPauseCrawl), OnPauseCrawlAsync, showUserMessageOnFailure: true);

    private async Task OnPauseCrawlAsync()
    {
        // Only an active, unpaused crawl can be paused; repeated clicks do nothing.
        if (!_crawlLoopActive || _crawlIsPaused) return;
        _crawlIsPaused = true;
        PauseCrawlBtn.IsEnabled = false;
        // The start button is relabelled and re-enabled so that it serves as the resume control.
        StartCrawlBtn.Content = "▶ 이어서 수집";
        StartCrawlBtn.IsEnabled = true;
        CrawlStatusText.Text = $"일시정지 — 지금까지 {_crawlAccumulatedRows.Count}행 (이어서 수집으로 계속)";
        // Partial results are applied at the pause, so rows gathered so far become usable before
        // the crawl ends.
        ApplyPartialCrawlResults();
        CrawlDetailText.Text =
            "일시정지: 지금까지 쌓인 행이 위 누적 수에 반영됐어요. 「이어서 수집」으로 같은 기록에 이어 붙입니다. 「중지」는 여기서 끝내고 지금까지 결과만 씁니다.";
        // The picker's crawling flag is turned off last, after the UI already shows the paused
        // state.
        await SetPickerCrawlingAsync(false);
    }

    /// <summary>
    /// This handler also resumes a paused crawl, because OnPauseCrawlAsync re-enables StartCrawlBtn
    /// with the resume label.
    /// </summary>
    private void OnStartCrawl(object sender, RoutedEventArgs e)
        => UiSafeAsync.Run(this, nameof(OnStartCrawl), () => OnStartCrawlAsync(), showUserMessageOnFailure: true);
}
