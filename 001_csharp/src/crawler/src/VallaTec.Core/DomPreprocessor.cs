/*
 * Turns a page's HTML into the analysis snapshot. BuildAsync reads the live HTML and title from a
 * Playwright page and hands them to BuildFromHtml. BuildFromHtml parses the HTML with AngleSharp,
 * strips noise elements and comments, and then takes four things from the same body: truncated
 * outer HTML, direct-text blocks, links and scored groups of same-shaped siblings. Siblings are
 * grouped by the Step key (tag plus sorted safe classes), and the selector for each group is built
 * from that same Step, so the selector describes exactly that shape. Callers can use the two
 * static helpers to wait for late text before building and to judge the result afterwards.
 */
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Microsoft.Playwright;
using VallaTec.Ai;

namespace VallaTec.Core;

/// <summary>
/// Turns a page into the <see cref="AnalyzeRequest"/> snapshot the analysis API reads: a cleaned DOM, visible text,
/// link candidates and groups of repeated sibling elements (list row candidates) with selectors valid on the page.
/// </summary>
public sealed partial class DomPreprocessor
{
    /// <summary>
    /// Only the cleaned DOM string is cut to this length. Text blocks and links stop at 200 entries
    /// each, and at most 10 groups are returned, each with up to 3 samples.
    /// </summary>
    private const int MaxCleanedDomChars = 60_000;
    private const int MaxTextBlocks = 200;
    private const int MaxLinks = 200;
    private const int MaxCandidates = 10;
    private const int SamplesPerCandidate = 3;

    /// <summary>
    /// Matching elements are removed with their subtrees before anything is read, so none of them
    /// contributes text, links or sibling groups.
    /// </summary>
    private static readonly string[] NoiseTags = ["script", "style", "noscript", "template", "svg", "link", "meta", "iframe", "object", "embed"];

    public async Task<AnalyzeRequest> BuildAsync(IPage page, string? userHint)
    {
        var html = await page.ContentAsync().ConfigureAwait(false);
        // Url and FinalUrl both get page.Url, the page's current address, so they are always equal
        // here.
        var title = await page.TitleAsync().ConfigureAwait(false);
        return BuildFromHtml(html, new PageMetadata { Url = page.Url, Title = title, FinalUrl = page.Url }, userHint);
    }

    public AnalyzeRequest BuildFromHtml(string html, PageMetadata meta, string? userHint)
    {
        // A null string is parsed as an empty document.
        var doc = new HtmlParser().ParseDocument(html ?? string.Empty);
        // The matches are materialized first, so removing elements does not change the sequence
        // being enumerated; the same applies to the comment traversal below.
        foreach (var noise in doc.QuerySelectorAll(string.Join(",", NoiseTags)).ToList())
            noise.Remove();
        foreach (var comment in doc.Descendants<IComment>().ToList())
            comment.RemoveFromParent();

        var body = doc.Body ?? doc.DocumentElement;
        var cleaned = body.OuterHtml;
        // Truncation applies only to this string; text blocks, links and groups are all taken from
        // the full body.
        if (cleaned.Length > MaxCleanedDomChars)
            cleaned = cleaned[..MaxCleanedDomChars];

        return new AnalyzeRequest
        {
            UserHint = userHint,
            CleanedDom = cleaned,
            VisibleTextBlocks = TextBlocks(body),
            LinkCandidates = Links(body),
            RepeatedNodeCandidates = RepeatedNodes(doc, body),
            PageMetadata = meta,
        };
    }

    /// <summary>Waits until the page shows some text or repeated content (late-rendering pages), at most timeoutMs.</summary>
    public static async Task WaitForRenderableContentAsync(IPage page, int timeoutMs)
    {
        // Both exceptions are swallowed, so the method returns normally either when the condition
        // is met or after timeoutMs, and the caller proceeds either way.
        try
        {
            // The condition is more than 200 trimmed characters of body innerText, checked every
            // 250 ms.
            await page.WaitForFunctionAsync(
                "() => document.body && (document.body.innerText || '').trim().length > 200",
                null,
                new PageWaitForFunctionOptions { Timeout = timeoutMs, PollingInterval = 250 }).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }
        catch (PlaywrightException)
        {
        }
    }

    /// <summary>True when the snapshot has neither row candidates nor enough visible text to analyse.</summary>
    public static bool IsSnapshotTooEmpty(AnalyzeRequest request) =>
        request.RepeatedNodeCandidates.Count == 0 && request.VisibleTextBlocks.Count < 3;

    private static List<string> TextBlocks(IElement body)
    {
        // Blocks come in document order. Each block is only the element's direct text, so for
        // "<p>Hi <b>there</b></p>" the p yields "Hi" and the b yields "there", and neither repeats
        // the other.
        var blocks = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var el in body.Descendants<IElement>())
        {
            var own = OwnText(el);
            // Duplicates are detected by exact ordinal match on the full collapsed text; the
            // 200-character cut happens after this check.
            if (own.Length == 0 || !seen.Add(own))
                continue;
            blocks.Add(own.Length > 200 ? own[..200] : own);
            if (blocks.Count >= MaxTextBlocks)
                break;
        }
        return blocks;
    }

    private static List<LinkCandidate> Links(IElement body)
    {
        var links = new List<LinkCandidate>();
        foreach (var a in body.QuerySelectorAll("a[href]"))
        {
            // The href is kept exactly as written, so relative addresses stay relative.
            var href = a.GetAttribute("href") ?? string.Empty;
            // Empty hrefs and javascript: links (in any letter case, e.g. "JavaScript:void(0)")
            // are skipped.
            if (href.Length == 0 || href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
                continue;
            var text = Collapse(a.TextContent);
            links.Add(new LinkCandidate { Href = href, Text = text.Length == 0 ? null : text, Rel = a.GetAttribute("rel") });
            if (links.Count >= MaxLinks)
                break;
        }
        return links;
    }

    /// <summary>Groups of three or more same-shaped siblings, best first (many rows, each holding several texts).</summary>
    private static List<RepeatedNode> RepeatedNodes(IDocument doc, IElement body)
    {
        var scored = new List<(RepeatedNode Node, double Score)>();
        // Body itself is included, so its direct children can also form a group.
        foreach (var parent in body.DescendantsAndSelf<IElement>())
        {
            // Because classes are sorted in the key, <li class="b a"> and <li class="a b"> fall
            // into the same group.
            foreach (var group in parent.Children.GroupBy(Shape).Where(g => g.Count() >= 3))
            {
                var items = group.ToList();
                var texts = items.Select(i => Collapse(i.TextContent)).ToList();
                // At least half the items must have text. With 3 items, 1 non-empty gives 2 < 3
                // and the group is skipped, while 2 non-empty gives 4 ≥ 3 and it is kept.
                if (texts.Count(t => t.Length > 0) * 2 < items.Count)
                    continue;

                var selector = GroupSelector(doc, parent, items);
                // Richness is the mean number of descendants with direct text, plus one; the
                // item's own direct text is not counted. For example, 10 rows with 2 such
                // descendants score 10 × 3 = 30, which outranks 4 rows with 5 each, scoring 4 × 6
                // = 24.
                var richness = items.Average(i => i.Descendants<IElement>().Count(d => OwnText(d).Length > 0) + 1);
                scored.Add((new RepeatedNode
                {
                    Selector = selector,
                    SampleCount = items.Count,
                    SampleText = texts.Where(t => t.Length > 0).Take(SamplesPerCandidate).Select(t => t.Length > 200 ? t[..200] : t).ToList(),
                    SampleHtml = items.Take(SamplesPerCandidate).Select(i => i.OuterHtml.Length > 2000 ? i.OuterHtml[..2000] : i.OuterHtml).ToList(),
                }, items.Count * richness));
            }
        }

        // OrderByDescending is stable, so tied groups keep the order in which they were found
        // (outer parents first).
        return scored.OrderByDescending(s => s.Score).Take(MaxCandidates).Select(s => s.Node).ToList();
    }

    private static string Shape(IElement el) => Step(el, withPosition: false);

    /// <summary>
    /// The group's own tag and classes when that matches exactly the group in the document; otherwise the path of
    /// its parent followed by the child step.
    /// </summary>
    private static string GroupSelector(IDocument doc, IElement parent, List<IElement> items)
    {
        // Every item in the group has the same Shape key, which is exactly this step, so the first
        // item stands for all of them.
        var step = Step(items[0], withPosition: false);
        // The short form is used only when it contains a class and matches the same number of
        // elements in the document as the group has, e.g. "li.row" matching 12 elements for 12
        // items.
        if (step.Contains('.') && doc.QuerySelectorAll(step).Length == items.Count)
            return step;
        // Otherwise the selector is an anchored path such as "#main > ul:nth-of-type(2) > li",
        // which matches every sibling of that shape under that parent.
        return PathOf(parent) + " > " + step;
    }

    private static string PathOf(IElement el)
    {
        var steps = new List<string>();
        // The walk goes upward and stops at the first element with a usable id, or at body or
        // html, so every path starts at one of these anchors.
        for (var cur = el; cur is not null; cur = cur.ParentElement)
        {
            var id = cur.Id;
            // Ids that fail SafeIdent, such as one starting with a digit, would not form a valid
            // unescaped "#" selector, so the walk continues upward past them.
            if (!string.IsNullOrEmpty(id) && SafeIdent().IsMatch(id))
            {
                steps.Add("#" + id);
                break;
            }
            if (cur.LocalName is "body" or "html")
            {
                steps.Add(cur.LocalName);
                break;
            }
            steps.Add(Step(cur, withPosition: true));
        }
        // The steps are collected bottom-up and reversed to read top-down.
        steps.Reverse();
        return string.Join(" > ", steps);
    }

    private static string Step(IElement el, bool withPosition)
    {
        var tag = el.LocalName;
        // Classes that fail SafeIdent are dropped from both the key and the selector. Sorting
        // makes the key independent of the order the classes are written in.
        var classes = el.ClassList.Where(c => SafeIdent().IsMatch(c)).OrderBy(c => c, StringComparer.Ordinal).ToList();
        var step = tag + string.Concat(classes.Select(c => "." + c));
        if (!withPosition || el.ParentElement is null)
            return step;
        var sameTag = el.ParentElement.Children.Where(c => c.LocalName == tag).ToList();
        // nth-of-type counts siblings with the same tag regardless of class, which is why sameTag
        // filters on LocalName alone; the index is 1-based, and it is omitted when the tag occurs
        // only once.
        return sameTag.Count == 1 ? step : $"{step}:nth-of-type({sameTag.IndexOf(el) + 1})";
    }

    private static string OwnText(IElement el) =>
        Collapse(string.Concat(el.ChildNodes.OfType<IText>().Select(t => t.Data)));

    /// <summary>
    /// Null becomes the empty string, every run of whitespace becomes a single space, and the
    /// result is trimmed.
    /// </summary>
    private static string Collapse(string? s) => Whitespace().Replace(s ?? string.Empty, " ").Trim();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    /// <summary>
    /// Accepts a subset of CSS identifiers: an optional leading hyphen, a letter or underscore,
    /// then letters, digits, underscores or hyphens.
    /// </summary>
    [GeneratedRegex(@"^-?[A-Za-z_][A-Za-z0-9_-]*$")]
    private static partial Regex SafeIdent();
}
