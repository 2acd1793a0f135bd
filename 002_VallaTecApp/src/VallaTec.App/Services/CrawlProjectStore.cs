/*
 * Defines the saved crawl project model, its optional schedule and its columns. CrawlProjectStore
 * persists each project as an indented JSON file under the local app-data projects folder, named
 * after the project id. Listing, loading, saving and deleting are serialized through one lock on
 * the store instance. Unreadable files are skipped or reported as null rather than thrown.
 * Schedule state such as the last attempt lives inside the project, so a scheduler decides
 * due-ness with IsDueAt and records it by saving the project again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VallaTec.Ai;

namespace VallaTec.App.Services;

/// <summary>A saved crawl column.</summary>
public sealed class ProjectColumn
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("storage_key")] public string StorageKey { get; set; } = string.Empty;
    [JsonPropertyName("selector")] public string Selector { get; set; } = string.Empty;
    [JsonPropertyName("attribute")] public string? Attribute { get; set; }
    [JsonPropertyName("source")] public string Source { get; set; } = "list";
    [JsonPropertyName("is_enabled")] public bool IsEnabled { get; set; } = true;
}

public sealed class ProjectSchedule
{
    /// <summary>daily | interval</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "daily";
    [JsonPropertyName("time_of_day")] public string TimeOfDay { get; set; } = "09:00";
    [JsonPropertyName("interval_hours")] public int IntervalHours { get; set; } = 24;
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("last_attempt_at")] public DateTimeOffset? LastAttemptAt { get; set; }
    [JsonPropertyName("last_completed_at")] public DateTimeOffset? LastCompletedAt { get; set; }

    /// <summary>
    /// Accepts hours and minutes only, with or without a leading zero, for example 9:30 or 09:30.
    /// Seconds such as 09:30:00 are rejected.
    /// </summary>
    public bool TryParseTimeOfDay(out TimeSpan time)
    {
        var trimmed = (TimeOfDay ?? string.Empty).Trim();
        return TimeSpan.TryParseExact(
                trimmed,
                ["hh\\:mm", "h\\:mm"],
                System.Globalization.CultureInfo.InvariantCulture,
                out time);
    }

    /// <summary>
    /// Interval mode measures from the last attempt, or from the last completion if there was no
    /// attempt. It is due when neither exists. Example: interval 6 h, last attempt 09:00, now 15:00
    /// gives due.
    /// </summary>
    public bool IsDueAt(DateTimeOffset nowLocal)
    {
        if (!Enabled)
        {
            return false;
        }

        if (string.Equals(Kind, "interval", StringComparison.OrdinalIgnoreCase))
        {
            // The interval is clamped to between 1 hour and 1 week (168 hours).
            var hours = Math.Clamp(IntervalHours, 1, 168);
            var reference = LastAttemptAt ?? LastCompletedAt;
            return reference is null || nowLocal - reference.Value >= TimeSpan.FromHours(hours);
        }

        // Daily mode with an unparseable time is never due.
        if (!TryParseTimeOfDay(out var target))
        {
            return false;
        }

        // Today's run time uses the offset of the supplied now. Example: time 09:00, now 10:30,
        // last attempt yesterday gives due. A last attempt at 09:01 today gives not due, so each
        // day fires at most once.
        var scheduled = new DateTimeOffset(nowLocal.Date + target, nowLocal.Offset);
        if (nowLocal < scheduled)
        {
            return false;
        }

        return LastAttemptAt is null || LastAttemptAt.Value < scheduled;
    }

    public string Summary()
    {
        if (!Enabled)
        {
            return "사용 안 함";
        }

        return string.Equals(Kind, "interval", StringComparison.OrdinalIgnoreCase)
            ? $"{Math.Clamp(IntervalHours, 1, 168)}시간 간격"
            : $"매일 {TimeOfDay}";
    }
}

/// <summary>A saved, re-runnable crawl project: a page + detection rules + columns.</summary>
public sealed class CrawlProject
{
    /// <summary>
    /// New ids are 32 hex characters. These pass SanitizeId unchanged, so the file name equals the
    /// id.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
    [JsonPropertyName("scope_mode")] public string ScopeMode { get; set; } = "list";
    [JsonPropertyName("max_pages")] public int MaxPages { get; set; } = 20;
    [JsonPropertyName("rules")] public AnalyzeResponse Rules { get; set; } = new();
    [JsonPropertyName("columns")] public List<ProjectColumn> Columns { get; set; } = [];
    [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    [JsonPropertyName("needs_login")] public bool NeedsLogin { get; set; }
    [JsonPropertyName("schedule")] public ProjectSchedule Schedule { get; set; } = new();
    [JsonPropertyName("last_run_at")] public DateTimeOffset? LastRunAt { get; set; }
    [JsonPropertyName("last_run_row_count")] public int? LastRunRowCount { get; set; }
    [JsonPropertyName("last_run_status")] public string? LastRunStatus { get; set; }
}

/// <summary>Persists crawl projects as JSON files so users can re-run them.</summary>
public sealed class CrawlProjectStore
{
    private readonly string _dir;
    private readonly object _gate = new();

    public CrawlProjectStore()
    {
        _dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VallaTec", "projects");
        Directory.CreateDirectory(_dir);
    }

    public List<CrawlProject> List()
    {
        lock (_gate)
        {
            var result = new List<CrawlProject>();
            foreach (var path in Directory.EnumerateFiles(_dir, "*.json"))
            {
                try
                {
                    var p = JsonSerializer.Deserialize<CrawlProject>(File.ReadAllText(path));
                    if (p is not null && !string.IsNullOrEmpty(p.Id))
                    {
                        result.Add(p);
                    }
                }
                catch
                {
                    // Skip corrupt files.
                }
            }
            // Newest first by creation time. Files whose id is empty are left out.
            return result.OrderByDescending(p => p.CreatedAt).ToList();
        }
    }

    public CrawlProject? Load(string id)
    {
        lock (_gate)
        {
            var path = PathFor(id);
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                return JsonSerializer.Deserialize<CrawlProject>(File.ReadAllText(path));
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// An empty id is replaced before writing, so the caller's object ends up carrying the id it
    /// was saved under. Any existing file for that id is overwritten. Disk errors propagate to the
    /// caller.
    /// </summary>
    public void Save(CrawlProject project)
    {
        if (string.IsNullOrEmpty(project.Id))
        {
            project.Id = Guid.NewGuid().ToString("N");
        }
        lock (_gate)
        {
            File.WriteAllText(PathFor(project.Id), JsonSerializer.Serialize(project, JsonOpts));
        }
    }

    public void Delete(string id)
    {
        lock (_gate)
        {
            var path = PathFor(id);
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Ignore locked file.
            }
        }
    }

    private string PathFor(string id)
    {
        return Path.Combine(_dir, SanitizeId(id) + ".json");
    }

    /// <summary>
    /// Keeps only letters and digits, including non-ASCII letters. An id with none left maps to
    /// project.json. Ids that differ only in other characters map to the same file.
    /// </summary>
    private static string SanitizeId(string id)
    {
        var safe = new string(id.Where(char.IsLetterOrDigit).ToArray());
        return safe.Length > 0 ? safe : "project";
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
