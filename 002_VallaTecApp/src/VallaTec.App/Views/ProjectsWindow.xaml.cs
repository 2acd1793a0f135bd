/*
 * Lists saved crawl projects from the store as row view models and lets the user load, run or
 * delete a project or edit its schedule. Every row action finds its row through the clicked
 * element's DataContext. After a store change, Reload rebuilds Items from the store so the rows
 * show the stored state. Schedule edits sit on the row's mutable properties and reach the
 * project's Schedule only when OnSaveSchedule copies them back and saves.
 */
using System;
using System.Windows;
using VallaTec.App.Services;
using VallaTec.App.ViewModels;

namespace VallaTec.App.Views;

public partial class ProjectsWindow : Window
{
    private readonly CrawlProjectStore _store;
    private readonly MainViewModel _vm;

    /// <summary>
    /// Bound as the list's item source once in the constructor; Reload clears and refills this same
    /// collection rather than replacing it, so the binding stays valid.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ProjectItemVm> Items { get; } = new();

    public ProjectsWindow(CrawlProjectStore store, MainViewModel vm)
    {
        InitializeComponent();
        _store = store;
        _vm = vm;
        ProjectsList.ItemsSource = Items;
        Reload();
    }

    private void Reload()
    {
        Items.Clear();
        // Read once per reload and given to every row; the same flag also shows the plan banner
        // when scheduling is not allowed.
        bool allowed = _vm.ScheduleFeatureAllowed;
        foreach (CrawlProject p in _store.List())
            Items.Add(new ProjectItemVm(p, allowed));
        EmptyText.Visibility = Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        PlanBanner.Visibility = allowed ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Buttons inside a list row inherit that row's ProjectItemVm as DataContext; any other sender
    /// yields null, and the handlers then do nothing.
    /// </summary>
    private static ProjectItemVm? ItemFrom(object sender) => (sender as FrameworkElement)?.DataContext as ProjectItemVm;

    private void OnRefresh(object sender, RoutedEventArgs e) => Reload();

    private void OnOpenExportFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            var root = MainViewModel.ScheduledExportRootDir;
            // Created first so the shell open does not fail on a folder that does not exist yet.
            System.IO.Directory.CreateDirectory(root);
            // UseShellExecute makes the shell open the folder path in its default viewer instead
            // of treating it as a program to run.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = root,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "폴더를 열지 못했어요.\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnLoadProject(object sender, RoutedEventArgs e)
    {
        if (ItemFrom(sender) is not { } vm) return;
        // The window stays open if the main view model reports that loading failed.
        if (_vm.LoadProjectIntoUi(vm.Project))
            Close();
    }

    private void OnRunProject(object sender, RoutedEventArgs e)
    {
        if (ItemFrom(sender) is not { } vm) return;
        if (!_vm.LoadProjectIntoUi(vm.Project)) return;
        // The window closes before the crawl starts, and the crawl uses the project fields just
        // loaded into the main UI.
        Close();
        _vm.StartCrawlCommand.Execute(null);
    }

    private void OnDeleteProject(object sender, RoutedEventArgs e)
    {
        if (ItemFrom(sender) is not { } vm) return;
        // No is the default result, so pressing Enter does not delete.
        if (MessageBox.Show(this, $"프로젝트 「{vm.Name}」을 삭제할까요? 예약도 함께 사라져요.", Title,
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        _store.Delete(vm.Project.Id);
        Reload();
    }

    private void OnSaveSchedule(object sender, RoutedEventArgs e)
    {
        if (ItemFrom(sender) is not { } vm) return;
        // Changes the project's Schedule object in place; the store is written only by the Save
        // call at the end.
        var s = vm.Project.Schedule;
        s.Enabled = vm.ScheduleEnabled;
        // Index 1 maps to interval; any other index maps to daily.
        s.Kind = vm.ScheduleKindIndex == 1 ? "interval" : "daily";
        string timeText = (vm.TimeText ?? string.Empty).Trim();
        s.TimeOfDay = timeText;
        // The time is checked only for an enabled daily schedule; a disabled or interval schedule
        // keeps its text unchecked.
        if (s.Enabled && s.Kind == "daily" && !s.TryParseTimeOfDay(out _))
        {
            MessageBox.Show(this, "시각은 24시간 형식으로 입력해 주세요. 예: 09:00", Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Empty or non-numeric input falls back to 24, then the value is clamped to 1..168 hours,
        // so 0 becomes 1 and 500 becomes 168.
        if (!int.TryParse((vm.IntervalHoursText ?? string.Empty).Trim(), out int hours))
            hours = 24;
        s.IntervalHours = Math.Clamp(hours, 1, 24 * 7);
        // LastAttemptAt is set to now on every save of an enabled schedule, including a re-save of
        // one that was already enabled.
        if (s.Enabled)
            s.LastAttemptAt = DateTimeOffset.Now;
        _store.Save(vm.Project);
        Reload();
    }
}

/// <summary>
/// Snapshot of one project row: the editable schedule fields are copied from the project at
/// construction, and both labels are computed once, so they change only after a Reload.
/// </summary>
public sealed class ProjectItemVm
{
    public ProjectItemVm(CrawlProject project, bool scheduleAllowed)
    {
        Project = project;
        ScheduleEditable = scheduleAllowed;

        ScheduleEnabled = project.Schedule.Enabled;
        // A case-insensitive match of interval gives 1; any other kind, null included, gives 0 for
        // daily.
        ScheduleKindIndex = string.Equals(project.Schedule.Kind, "interval", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        TimeText = project.Schedule.TimeOfDay;
        IntervalHoursText = project.Schedule.IntervalHours.ToString();
        // The schedule section starts expanded only when the schedule is enabled.
        ScheduleExpanded = project.Schedule.Enabled;

        string scope = project.ScopeMode == "list_and_detail" ? "목록+상세" : "목록";
        // The row count uses N0 grouping (1234 shows as 1,234) and is left out when unknown; a
        // project with no last run shows a placeholder.
        string lastRun = project.LastRunAt is { } lastAt
            ? $"{lastAt.LocalDateTime:yyyy-MM-dd HH:mm}" + (project.LastRunRowCount is { } rows ? $" · {rows:N0}행" : "")
            : "없음";
        MetaLabel = $"{scope} · 최대 {project.MaxPages}페이지 · 마지막 실행: {lastRun} · 예약: {project.Schedule.Summary()}";
        LastRunStatusLabel = string.IsNullOrWhiteSpace(project.LastRunStatus) ? string.Empty : "최근 상태: " + project.LastRunStatus;
    }

    public CrawlProject Project { get; }
    public string Name => Project.Name;
    public string Url => Project.Url;
    public string MetaLabel { get; }
    public string LastRunStatusLabel { get; }
    public string ScheduleSummary => Project.Schedule.Summary();
    public bool ScheduleEditable { get; }

    public bool ScheduleEnabled { get; set; }
    public int ScheduleKindIndex { get; set; }
    public string TimeText { get; set; }
    public string IntervalHoursText { get; set; }
    public bool ScheduleExpanded { get; set; }
}
