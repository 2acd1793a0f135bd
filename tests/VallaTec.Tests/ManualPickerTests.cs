/*
 * Loads manual-picker.js into real pages and drives __ECPicker as the host app would: set a mode,
 * click elements, commit named columns, then call its row and detail readers. The script reports
 * through window.chrome.webview.postMessage, which the shim records in window.__posted, so each
 * step is checked by reading the last message of a given type. The main test walks one job in
 * order, item, columns, detail link and next button, because the later calls reuse selectors
 * learned earlier.
 */
using System.Text.Json;
using Microsoft.Playwright;
using VallaTec.Core;
using VallaTec.Session;
using Xunit;

namespace VallaTec.Tests;

/// <summary>Resources/manual-picker.js in Chromium, with a shim standing in for WebView2's window.chrome.webview.</summary>
public class ManualPickerTests
{
    /// <summary>
    /// postMessage receives a JSON string; the shim parses and stores it so messages can be
    /// filtered by their type field. Any existing window.chrome object is kept.
    /// </summary>
    private const string WebViewShim =
        "window.__posted = []; window.chrome = window.chrome || {};" +
        "window.chrome.webview = { postMessage: m => window.__posted.push(JSON.parse(m)) };";

    /// <summary>
    /// Read from Resources under the test output folder, so the script has to be copied there by
    /// the build.
    /// </summary>
    private static readonly string PickerPath = Path.Combine(AppContext.BaseDirectory, "Resources", "manual-picker.js");

    private static string ListPage(int from, string? next) =>
        "<html><body><h1>상품 목록</h1><ul id='list'>" +
        string.Concat(Enumerable.Range(from, 3).Select(i =>
            $"<li class='item'><a class='title' href='/detail/{i}'>상품 {i}</a><img src='/img/{i}.png'><span>{i}000원</span></li>")) +
        "</ul>" + (next is null ? "" : $"<div class='paging'><a class='next' href='{next}'>다음</a></div>") + "</body></html>";

    private static async Task<IPage> OpenAsync(PlaywrightHost host, string url)
    {
        var ctx = await host.GetOrCreateContextAsync("127.0.0.1", headless: true);
        var page = await ctx.NewPageAsync();
        // Both are init scripts, so they run again on every navigation, which is why the picker
        // still works after the later GotoAsync to the detail page.
        await page.AddInitScriptAsync(WebViewShim);
        await page.AddInitScriptAsync(scriptPath: PickerPath);
        await page.GotoAsync(url);
        return page;
    }

    private static async Task<JsonElement> LastPostedAsync(IPage page, string type) =>
        await page.EvaluateAsync<JsonElement>("t => window.__posted.filter(m => m.type === t).pop() || null", type);

    /// <summary>
    /// Wraps the statements in an arrow function so that several calls can be passed as one script.
    /// </summary>
    private static Task CallAsync(IPage page, string js) => page.EvaluateAsync("() => { " + js + " }");

    [Fact]
    public async Task Manual_job_teaches_item_columns_detail_and_next_then_reads_rows()
    {
        using var site = new TestSite().Page("/list", ListPage(1, "/list2")).Page("/list2", ListPage(4, null))
            .Page("/detail/1", "<html><body><h1>상품 1</h1><p class='desc'>자세한 설명</p></body></html>");
        await using var host = new PlaywrightHost(new SessionStore());
        var page = await OpenAsync(host, site.Url("/list"));

        // Blocking navigation lets the title link be clicked without leaving the page, as the URL
        // check below confirms.
        await CallAsync(page, "__ECPicker.setMode('item'); __ECPicker.setBlockPageNavigation(true);");
        // One title link in the second item is clicked, and the picker must produce an item
        // selector matching all three items.
        await page.ClickAsync("li.item:nth-child(2) a.title");
        var picked = await LastPostedAsync(page, "itemPicked");
        var itemSelector = picked.GetProperty("itemSelector").GetString()!;
        Assert.Equal(3, await page.Locator(itemSelector).CountAsync());
        Assert.Equal(3, picked.GetProperty("itemCount").GetInt32());
        Assert.Equal(site.Url("/list"), page.Url);

        await CallAsync(page, "__ECPicker.setMode('columns');");
        foreach (var (target, name) in new[] { ("li.item:nth-child(1) a.title", "제목"), ("li.item:nth-child(1) img", "이미지") })
        {
            await page.ClickAsync(target);
            var prompt = await LastPostedAsync(page, "columnNamePrompt");
            // Each column is committed with the prompt's own selector and attr plus the chosen
            // name, serialized into a JS object literal.
            var column = JsonSerializer.Serialize(new { name, selector = prompt.GetProperty("selector").GetString(), attr = prompt.GetProperty("attr").GetString() });
            await CallAsync(page, $"__ECPicker.commitColumn({column});");
        }
        var state = await LastPostedAsync(page, "state");
        var columns = state.GetProperty("columns").EnumerateArray().ToList();
        Assert.Equal(["제목", "이미지"], columns.Select(c => c.GetProperty("name").GetString()));
        // The image column records "src" as its attr, so its values are image addresses, not text.
        Assert.Equal("src", columns[1].GetProperty("attr").GetString());

        await CallAsync(page, "__ECPicker.setMode('detail-link');");
        // A click in the third item teaches a detail-link selector used for every row.
        await page.ClickAsync("li.item:nth-child(3) a.title");
        var detailLink = (await LastPostedAsync(page, "learnedDetailLink")).GetProperty("selector").GetString();

        // Each column's index produces its __c{index} key, and includeHrefs asks for the detail
        // links in a parallel "hrefs" array.
        var args = JsonSerializer.Serialize(new
        {
            itemSelector,
            columns = columns.Select((c, i) => new { index = i, name = c.GetProperty("name").GetString(), selector = c.GetProperty("selector").GetString(), attribute = c.GetProperty("attr").GetString() }),
            detailLinkSelector = detailLink,
            includeHrefs = true,
        });
        var listed = await page.EvaluateAsync<JsonElement>($"() => __ECPicker.listRowsOnCurrentPage({args})");
        var rows = listed.GetProperty("rows").EnumerateArray().ToList();
        Assert.Equal(3, rows.Count);
        for (var i = 0; i < 3; i++)
        {
            Assert.Equal($"상품 {i + 1}", rows[i].GetProperty("__c0").GetString());
            // Image and link values come back as absolute addresses, resolved from the relative
            // src and href in the page.
            Assert.Equal(site.Url($"/img/{i + 1}.png"), rows[i].GetProperty("__c1").GetString());
            Assert.Equal(site.Url($"/detail/{i + 1}"), listed.GetProperty("hrefs")[i].GetString());
        }

        await CallAsync(page, "__ECPicker.setMode('next');");
        // With blocking still on, the click on the next link is learned without navigating, as the
        // unchanged URL shows.
        await page.ClickAsync("a.next");
        var next = await LastPostedAsync(page, "learnedNext");
        Assert.Equal(site.Url("/list"), page.Url);
        // Serialized so the selector is embedded as a quoted JS string.
        var nextSelector = JsonSerializer.Serialize(next.GetProperty("selector").GetString());
        await CallAsync(page, "__ECPicker.setMode('idle'); __ECPicker.setBlockPageNavigation(false);");
        // Blocking is turned off first, so the click made by clickNext really navigates;
        // RunAndWaitForNavigationAsync waits for that navigation.
        await page.RunAndWaitForNavigationAsync(() => page.EvaluateAsync($"() => __ECPicker.clickNext({nextSelector}, 2)"));
        Assert.Equal(site.Url("/list2"), page.Url);
        // Page two starts at item 4, so the item selector learned on page one still fits.
        Assert.Equal("상품 4", await page.Locator(itemSelector).First.Locator("a.title").InnerTextAsync());

        await page.GotoAsync(site.Url("/detail/1"));
        await CallAsync(page, "__ECPicker.setMode('detail-columns');");
        await page.ClickAsync("p.desc");
        var detailSelector = (await LastPostedAsync(page, "detailColumnNamePrompt")).GetProperty("selector").GetString();
        var detailArgs = JsonSerializer.Serialize(new { columns = new[] { new { index = 0, name = "설명", selector = detailSelector, attribute = (string?)null } } });
        // Detail values are keyed __d{index}, here __d0.
        var detail = await page.EvaluateAsync<JsonElement>($"() => __ECPicker.extractDetailFromCurrentDocument({detailArgs})");
        Assert.Equal("자세한 설명", detail.GetProperty("__d0").GetString());
    }

    [Fact]
    public async Task A_click_on_no_page_control_in_next_mode_is_rejected()
    {
        using var site = new TestSite().Page("/list", ListPage(1, "/list2"));
        await using var host = new PlaywrightHost(new SessionStore());
        var page = await OpenAsync(host, site.Url("/list"));

        await CallAsync(page, "__ECPicker.setMode('next'); __ECPicker.setBlockPageNavigation(true);");
        // The heading is not a page control, so next mode must post commitRejected with kind
        // "next" and no learnedNext.
        await page.ClickAsync("h1");

        Assert.Equal("next", (await LastPostedAsync(page, "commitRejected")).GetProperty("kind").GetString());
        Assert.Equal(JsonValueKind.Null, (await LastPostedAsync(page, "learnedNext")).ValueKind);
    }
}
