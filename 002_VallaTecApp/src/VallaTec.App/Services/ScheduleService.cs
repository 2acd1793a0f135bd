/*
 * Polls saved projects every 30 seconds with a `DispatcherTimer` and runs the due ones one after
 * another through the main view model, on the UI thread.
 */
using System.Windows.Threading;
using VallaTec.App.ViewModels;

namespace VallaTec.App.Services;

/// <summary>
/// Runs saved projects on their schedule: on the UI thread, every half minute, hands each project whose
/// schedule is due to <see cref="MainViewModel.RunScheduledProjectAsync"/> (which keeps the plan check).
/// </summary>
public sealed class ScheduleService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);

    private readonly CrawlProjectStore _projects;
    private readonly MainViewModel _main;
    private DispatcherTimer? _timer;
    private bool _running;

    public ScheduleService(CrawlProjectStore projects, MainViewModel main)
    {
        _projects = projects;
        _main = main;
    }

    public void Start()
    {
        if (_timer is not null)
            return;
        _timer = new DispatcherTimer { Interval = CheckInterval };
        // The tick discards the task; `RunDueProjectsAsync` catches its own exceptions.
        _timer.Tick += (_, _) => _ = RunDueProjectsAsync();
        _timer.Start();
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer = null;
    }

    private async Task RunDueProjectsAsync()
    {
        // A tick that fires while the previous pass is still awaiting a run is skipped, not
        // queued. The flag is touched only on the UI thread, because ticks arrive there and
        // `ConfigureAwait(true)` resumes there.
        if (_running)
            return;
        _running = true;
        try
        {
            // `Where` runs lazily, so each project's due check uses the current time at the point
            // the loop reaches it, after earlier runs have finished.
            foreach (var project in _projects.List().Where(p => p.Schedule.IsDueAt(DateTimeOffset.Now)))
            {
                // A `Stop` call between runs ends the pass before the next project starts.
                if (_timer is null)
                    break;
                await _main.RunScheduledProjectAsync(project).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            // One failing run ends the whole pass; the remaining due projects wait for a later
            // tick.
            ExceptionLog.Write("schedule", ex);
        }
        finally
        {
            _running = false;
        }
    }
}
