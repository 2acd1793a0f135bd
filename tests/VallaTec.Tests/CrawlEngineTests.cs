/*
 * Runs CrawlEngine in a headless browser against a local TestSite. It checks next-button
 * pagination, the offset fallback when no next link exists, detail-page merging and how a 403
 * start page is reported. NoPace removes the delay between pages, and Collect records every
 * progress report under a lock on its list. Rows come back keyed by storage keys: list fields as
 * __c0 and __c1 in rule order, and the detail field as __d0.
 */
using VallaTec.Ai;
using VallaTec.Core;
using VallaTec.Session;
using Xunit;

namespace VallaTec.Tests;

public class CrawlEngineTests
{
    private sealed class NoPace : ICrawlPace
    {
        /// <summary>
        /// A zero delay keeps the multi-page runs quick.
        /// </summary>
        public TimeSpan BetweenPages => TimeSpan.Zero;
    }

    private sealed class Collect<T> : IProgress<T>
    {
        public readonly List<T> Items = new();
        public void Report(T value) { lock (Items) Items.Add(value); }
    }

    /// <summary>
    /// Each page holds three items numbered from `from`, with price i*100. The a.next link appears
    /// only when next is given, so ListPage(4, null) yields items 4–6 and ends pagination.
    /// </summary>
    private static string ListPage(int from, string? next) =>
        "<html><body><ul>" +
        string.Concat(Enumerable.Range(from, 3).Select(i =>
            $"<li class='item'><a class='title' href='/detail/{i}'>상품 {i}</a><span class='price'>{i * 100}원</span></li>")) +
        "</ul>" + (next is null ? "" : $"<a class='next' href='{next}'>다음</a>") + "</body></html>";

    /// <summary>
    /// Field order maps 제목 to __c0 and 가격 to __c1; the one detail field maps to __d0, read from
    /// pages reached through a.title.
    /// </summary>
    private static AnalyzeResponse Rules() => new()
    {
        PageType = "list",
        ItemContainerSelector = "li.item",
        Fields =
        [
            new FieldRule { Name = "제목", Selector = "a.title" },
            new FieldRule { Name = "가격", Selector = "span.price" },
        ],
        Pagination = new PaginationStrategy { Kind = "next_button", NextSelector = "a.next" },
        DetailPage = new DetailPageStrategy
        {
            Enabled = true,
            LinkSelector = "a.title",
            Fields = [new FieldRule { Name = "설명", Selector = "p.desc" }],
        },
    };

    [Fact]
    public async Task Crawl_follows_next_button_and_merges_detail_values()
    {
        using var site = new TestSite()
            .Page("/list", ListPage(1, "/list2"))
            .Page("/list2", ListPage(4, null));
        // Detail pages 1–6 cover every item across both list pages, each with its own p.desc.
        for (var i = 1; i <= 6; i++)
            site.Page($"/detail/{i}", $"<html><body><h1>상품 {i}</h1><p class='desc'>설명 {i}</p></body></html>");

        await using var host = new PlaywrightHost(new SessionStore());
        var ctx = await host.GetOrCreateContextAsync("127.0.0.1", headless: true);
        var progress = new Collect<CrawlEngine.Progress>();

        // The limit of 5 exceeds the two pages, so the crawl ends because /list2 has no next link,
        // not because of the limit.
        var rows = await new CrawlEngine(pace: new NoPace()).RunAsync(
            ctx, Rules(), site.Url("/list"), maxPagesOverride: 5, followDetailPages: true, progress, CancellationToken.None);

        // 3 rows per page × 2 pages, returned in page order with each detail value merged into its
        // row.
        Assert.Equal(6, rows.Count);
        for (var i = 1; i <= 6; i++)
        {
            Assert.Equal($"상품 {i}", rows[i - 1]["__c0"]);
            Assert.Equal($"{i * 100}원", rows[i - 1]["__c1"]);
            Assert.Equal($"설명 {i}", rows[i - 1]["__d0"]);
        }
        var last = progress.Items.Last();
        // The final report must be "done", on page 2.
        Assert.Equal("done", last.Stage);
        Assert.Equal(2, last.Page);
    }

    [Fact]
    public async Task Crawl_fallback_moves_an_offset_query_on_by_the_rows_of_a_page()
    {
        // Neither page has an a.next link, so the next-button strategy finds nothing. The engine
        // must then raise the offset query by the 3 rows it read, going from 0 to 3.
        using var site = new TestSite()
            .Page("/list?offset=0", ListPage(1, null))
            .Page("/list?offset=3", ListPage(4, null));
        await using var host = new PlaywrightHost(new SessionStore());
        var ctx = await host.GetOrCreateContextAsync("127.0.0.1", headless: true);

        var rows = await new CrawlEngine(pace: new NoPace()).RunAsync(
            ctx, Rules(), site.Url("/list?offset=0"), 2, false, new Collect<CrawlEngine.Progress>(), CancellationToken.None);

        Assert.Equal(6, rows.Count);
        Assert.Equal("상품 6", rows[5]["__c0"]);
    }

    [Fact]
    public async Task Crawl_reports_blocked_when_start_page_answers_403()
    {
        // The start page answers 403, so the engine must return no rows and end its progress with
        // the "blocked" stage.
        using var site = new TestSite().Page("/list", "<html><body>forbidden</body></html>", status: 403);
        await using var host = new PlaywrightHost(new SessionStore());
        var ctx = await host.GetOrCreateContextAsync("127.0.0.1", headless: true);
        var progress = new Collect<CrawlEngine.Progress>();

        var rows = await new CrawlEngine(pace: new NoPace()).RunAsync(
            ctx, Rules(), site.Url("/list"), 5, true, progress, CancellationToken.None);

        Assert.Empty(rows);
        Assert.Equal("blocked", progress.Items.Last().Stage);
    }
}
