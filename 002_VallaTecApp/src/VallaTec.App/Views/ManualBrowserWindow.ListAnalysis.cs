/*
 * Drives the manual window's AI busy overlay and status text through the list-pick analysis
 * phases: start, analyzing, then done, unreadable pick or no fields found.
 */
using System.Windows;

namespace VallaTec.App.Views;

/// <summary>The AI busy overlay and status lines of the list-pick analysis (ManualBrowserWindow.ListPick.cs).</summary>
public partial class ManualBrowserWindow
{
    /// <summary>
    /// Uses the WebView2's current address, else the stored list page URL, else an empty string;
    /// the value is read synchronously and wrapped in a completed task.
    /// </summary>
    private Task<string> GetCurrentPageUrlAsync() =>
        Task.FromResult(Browser.CoreWebView2?.Source ?? _listPageUrl ?? string.Empty);

    private void BeginManualListAnalysis()
    {
        ManualAiStatusText.Visibility = Visibility.Visible;
        ManualAiStatusText.Text = "고른 목록을 확인하는 중이에요…";
    }

    private void ShowManualListAnalyzing()
    {
        AiBusyTitle.Text = "AI가 열을 찾는 중";
        AiBusyText.Text = "고른 목록의 한 줄을 읽고 가져올 만한 칸을 고르고 있어요. 잠시만 기다려 주세요.";
        ManualAiStatusText.Text = "AI가 가져올 열을 제안하는 중이에요…";
        SetAiBusy(busy: true);
    }

    /// <summary>
    /// Only the overlay is hidden here; the status text keeps its last message, unlike the two
    /// failure paths, which set their own text.
    /// </summary>
    private void EndManualListAnalysis() => SetAiBusy(busy: false);

    private void ShowManualListPickIncomplete()
    {
        ManualAiStatusText.Text = "목록 항목을 읽지 못했어요. 반복되는 항목 하나를 다시 클릭해 주세요.";
        SetAiBusy(busy: false);
    }

    private void ShowManualListNoFields()
    {
        ManualAiStatusText.Text = "AI가 이 목록에서 가져올 열을 찾지 못했어요. 3단계에서 「+ 열 추가하기」로 직접 잡아 주세요.";
        SetAiBusy(busy: false);
    }
}
