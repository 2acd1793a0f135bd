/*
 * Covers app-side services that need no browser. RowDataHelper turns manual-picker rows into
 * dictionaries keyed by storage keys: __c for list columns and __d for detail columns. Alongside
 * it are the project store, schedule due-checks, crawl pace settings and start-address rewrites.
 * The row test chains the helpers in a fixed order: parse, normalize, squeeze to storage keys,
 * merge the detail row, strip, then sanitize for import. The store and pace tests persist data
 * beyond one instance, so what they save outlives the object that saved it.
 */
using System.Text.Json;
using VallaTec.App.Services;
using Xunit;

namespace VallaTec.Tests;

public class RowDataHelperTests
{
    [Fact]
    public void Manual_rows_reach_the_main_table_keyed_by_storage_keys()
    {
        // Two list columns share the display name 제목; one detail column. Picker rows are keyed by storage keys,
        // one older row by column names; a detail row is merged into each list row as the manual crawl does.
        List<(bool IsDetail, string DisplayName)> columns = [(false, "제목"), (false, "제목"), (true, "본문")];
        // List and detail columns are numbered separately, so these three columns give __c0, __c1
        // and __d0.
        var specs = RowDataHelper.BuildSpecsFromManualColumns(columns);
        // Only list specs are used for squeezing; detail values arrive in their own row and are
        // merged in afterwards.
        var listOnly = specs.Where(s => !s.IsDetail).ToList();
        using var picked = JsonDocument.Parse(
            """[{"__c0":"첫 글","__c1":"부제","stray":"x"},{"제목":"둘째 글","제목":"중복"}]""");
        using var detail = JsonDocument.Parse("""{"__d0":"본문 내용"}""");

        var rows = new List<Dictionary<string, string>>();
        foreach (var item in picked.RootElement.EnumerateArray())
        {
            var row = RowDataHelper.ParseJsonRow(item);
            // Both columns share one name, so the index in each pair decides the slot. The second
            // row shows the first of the duplicate values landing in __c0.
            RowDataHelper.NormalizeManualListRow(row, [(0, "제목"), (1, "제목")]);
            var stored = RowDataHelper.SqueezeToStorageKeysOnly(row, listOnly);
            RowDataHelper.MergeDetailIntoListRow(stored, RowDataHelper.ParseJsonRow(detail.RootElement));
            // By the end, keys outside the storage-key set, such as stray, are gone, whatever step
            // removes them.
            RowDataHelper.StripNonStorageKeys(stored);
            rows.Add(stored);
        }

        var imported = RowDataHelper.SafeSanitizeManualRowsForImport(rows, columns);

        Assert.Equal(["__c0", "__c1", "__d0"], imported[0].Keys.Order());
        Assert.Equal("첫 글", imported[0]["__c0"]);
        Assert.Equal("부제", imported[0]["__c1"]);
        Assert.Equal("본문 내용", imported[0]["__d0"]);
        Assert.Equal("둘째 글", imported[1]["__c0"]);
        // The older name-keyed row ends with the same three keys as the storage-keyed one.
        Assert.Equal(["__c0", "__c1", "__d0"], imported[1].Keys.Order());
        // Null rows give an empty result rather than an exception.
        Assert.Empty(RowDataHelper.SafeSanitizeManualRowsForImport(null, columns));
    }

    [Fact]
    public void Specs_are_numbered_within_list_and_within_detail_columns()
    {
        var specs = RowDataHelper.BuildSpecsFromManualColumns([(false, "a"), (true, "b"), (false, "c"), (true, "d")]);
        // The list and detail counters advance independently: a→__c0, b→__d0, c→__c1, d→__d1.
        // Index is the position within the column's own group.
        Assert.Equal(["__c0", "__d0", "__c1", "__d1"], specs.Select(s => s.StorageKey));
        Assert.Equal([0, 0, 1, 1], specs.Select(s => s.Index));
    }

    [Fact]
    public void EnsureUniqueColumnName_numbers_repeats()
    {
        // The used set records names already handed out; with the ordinal comparer, case
        // differences count as different names.
        var used = new HashSet<string>(StringComparer.Ordinal);
        Assert.Equal("제목", RowDataHelper.EnsureUniqueColumnName("제목", used, false));
        Assert.Equal("제목 (2)", RowDataHelper.EnsureUniqueColumnName("제목", used, false));
        // The name is trimmed before comparing, so " 제목 " collides with the two earlier names and
        // becomes "제목 (3)".
        Assert.Equal("제목 (3)", RowDataHelper.EnsureUniqueColumnName(" 제목 ", used, false));
        // An empty name falls back to 열 and is not numbered, because that name is not yet in the
        // set.
        Assert.Equal("열", RowDataHelper.EnsureUniqueColumnName("", used, false));
    }

    [Fact]
    public void LooksLikeDuplicateKeyError_finds_the_dictionary_failure_only()
    {
        // Produces the framework's own duplicate-key ArgumentException from a collection
        // initializer, so the check is tested against the real message.
        var dup = Assert.Throws<ArgumentException>(() => new Dictionary<string, int> { { "a", 1 }, { "a", 2 } });
        Assert.True(RowDataHelper.LooksLikeDuplicateKeyError(new InvalidOperationException("wrap", dup)));
        // The error is found both as an InnerException and inside an AggregateException; a plain
        // ArgumentException with another message is not counted.
        Assert.True(RowDataHelper.LooksLikeDuplicateKeyError(new AggregateException(dup)));
        Assert.False(RowDataHelper.LooksLikeDuplicateKeyError(new ArgumentException("bad value")));
    }
}

public class AppRulesTests
{
    [Fact]
    public void CrawlProjectStore_save_list_load_delete_and_skip_corrupt_files()
    {
        var store = new CrawlProjectStore();
        // Clears projects left by earlier runs; the store keeps files in a per-user folder, and
        // Assert.Single below would fail on leftovers.
        foreach (var old in store.List())
            store.Delete(old.Id);
        var project = new CrawlProject { Name = "뉴스 목록", Url = "https://example.com/news", MaxPages = 3 };
        project.Rules.ItemContainerSelector = "li.item";
        store.Save(project);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VallaTec", "projects");
        // A malformed file in the same folder must be skipped by List, neither thrown on nor
        // listed.
        File.WriteAllText(Path.Combine(dir, "broken.json"), "{ not json");

        var listed = Assert.Single(store.List());
        Assert.Equal("뉴스 목록", listed.Name);
        var loaded = store.Load(project.Id)!;
        Assert.Equal("li.item", loaded.Rules.ItemContainerSelector);
        Assert.Equal(3, loaded.MaxPages);

        store.Delete(project.Id);
        // Load of a deleted id returns null rather than throwing.
        Assert.Null(store.Load(project.Id));
        Assert.Empty(store.List());
    }

    [Fact]
    public void Schedule_is_due_after_the_daily_time_once_a_day_and_by_interval()
    {
        var offset = TimeSpan.FromHours(9);
        var daily = new ProjectSchedule { Enabled = true, Kind = "daily", TimeOfDay = "09:30" };
        // Daily at 09:30 with a +09:00 offset: 09:00 is not due, and 10:00 is due because no
        // attempt is recorded yet.
        Assert.False(daily.IsDueAt(new DateTimeOffset(2026, 12, 10, 9, 0, 0, offset)));
        Assert.True(daily.IsDueAt(new DateTimeOffset(2026, 12, 10, 10, 0, 0, offset)));
        // An attempt at 09:31 that day makes 11:00 not due, so a daily schedule fires once per
        // day.
        daily.LastAttemptAt = new DateTimeOffset(2026, 12, 10, 9, 31, 0, offset);
        Assert.False(daily.IsDueAt(new DateTimeOffset(2026, 12, 10, 11, 0, 0, offset)));
        // A disabled schedule is not due even after its time.
        Assert.False(new ProjectSchedule { Enabled = false, TimeOfDay = "09:30" }.IsDueAt(new DateTimeOffset(2026, 12, 10, 10, 0, 0, offset)));

        // Six-hour interval from midnight: 05:59 is not due and 06:00 is, so the boundary itself
        // counts as due.
        var interval = new ProjectSchedule { Enabled = true, Kind = "interval", IntervalHours = 6, LastAttemptAt = new DateTimeOffset(2026, 12, 10, 0, 0, 0, offset) };
        Assert.False(interval.IsDueAt(new DateTimeOffset(2026, 12, 10, 5, 59, 0, offset)));
        Assert.True(interval.IsDueAt(new DateTimeOffset(2026, 12, 10, 6, 0, 0, offset)));
    }

    [Fact]
    public void CrawlPaceSettings_clamps_persists_and_parses_a_decimal_comma()
    {
        var pace = new CrawlPaceSettings();
        // 99 seconds is clamped down to MaxPageDelaySeconds.
        pace.SetSeconds(99);
        Assert.Equal(CrawlPaceSettings.MaxPageDelaySeconds, pace.PageDelaySeconds);
        pace.SetSeconds(-1);
        // -1 is clamped to 0. The value is read through a fresh instance, so SetSeconds must
        // persist it and the constructor must load it.
        Assert.Equal(0, new CrawlPaceSettings().PageDelaySeconds);
        pace.SetSeconds(2.5);
        // Fractions are kept: 2.5 becomes a 2.5-second BetweenPages.
        Assert.Equal(TimeSpan.FromSeconds(2.5), new CrawlPaceSettings().BetweenPages);

        // A comma is accepted as the decimal separator, so "1,5" parses as 1.5; whitespace alone
        // fails.
        Assert.True(CrawlPaceSettings.TryParseSeconds("1,5", out var s));
        Assert.Equal(1.5, s);
        Assert.False(CrawlPaceSettings.TryParseSeconds(" ", out _));
    }

    [Fact]
    public void ManualStartUrlRewrite_turns_naver_addresses_into_crawlable_ones()
    {
        // A map search address becomes a list address that carries the same still-encoded query;
        // another host with the same path shape yields null.
        Assert.Equal(
            "https://pcmap.place.naver.com/restaurant/list?query=%EA%B0%95%EB%82%A8%20%EB%A7%9B%EC%A7%91",
            ManualStartUrlRewrite.TryRewrite("https://map.naver.com/p/search/%EA%B0%95%EB%82%A8%20%EB%A7%9B%EC%A7%91"));
        Assert.Null(ManualStartUrlRewrite.TryRewrite("https://example.com/p/search/abc"));
        Assert.Equal(
            "https://blog.naver.com/PostView.naver?blogId=someone&logNo=223456789",
            ManualStartUrlRewrite.TryRewriteDetailUrl("https://blog.naver.com/someone/223456789"));
        Assert.Null(ManualStartUrlRewrite.TryRewriteDetailUrl("https://blog.naver.com/someone"));
    }
}
