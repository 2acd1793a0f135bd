// STAND-IN for the maker's AI page analysis. No model runs here: the answer is derived from the request itself
// (the preprocessor's repeated-node candidates and cleaned DOM), never a fixed answer.
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using VallaTec.Ai;

namespace VallaTec.CloudApiStub;

public static class AnalyzeStandIn
{
    public static AnalyzeResponse Analyze(AnalyzeRequest request) =>
        request.AnalysisMode == "detail" ? AnalyzeDetail(request) : AnalyzeList(request);

    /// <summary>
    /// The item container is the first candidate (the preprocessor's best, or the row the user picked in manual mode);
    /// its first row is found in the cleaned DOM by the candidate's selector, else parsed from its first sample.
    /// One field per element of that row that holds text, the first link's href and the first image's src, and the
    /// detail page through that link.
    /// </summary>
    private static AnalyzeResponse AnalyzeList(AnalyzeRequest request)
    {
        var best = request.RepeatedNodeCandidates.FirstOrDefault();
        var row = best is null ? null : new HtmlParser().ParseDocument(request.CleanedDom).QuerySelector(best.Selector);
        if (best is null || row is null && best.SampleHtml.Count == 0)
            return new AnalyzeResponse { PageType = "unknown", Reason = "반복 구조 후보가 없어요 (stand-in)." };

        row ??= new HtmlParser().ParseFragment(best.SampleHtml[0], new HtmlParser().ParseDocument("").Body!)
            .OfType<IElement>().FirstOrDefault();
        var fields = new List<FieldRule>();
        if (row is not null)
        {
            foreach (var el in row.Descendants<IElement>().Where(HoldsText))
                AddField(fields, "항목" + (fields.Count + 1), RelativeSelector(row, el), null);

            var link = row.LocalName == "a" ? row : row.QuerySelector("a[href]");
            if (link is not null)
                AddField(fields, "링크", link == row ? ":scope" : RelativeSelector(row, link), "href");
            if (row.QuerySelector("img[src]") is { } img)
                AddField(fields, "이미지", RelativeSelector(row, img), "src");
        }

        var linkField = fields.FirstOrDefault(f => f.Attribute == "href");
        return new AnalyzeResponse
        {
            PageType = "list",
            ItemContainerSelector = best.Selector,
            Fields = fields,
            DetailPage = new DetailPageStrategy { Enabled = linkField is not null, LinkSelector = linkField?.Selector },
            Confidence = fields.Count > 0 ? 0.6 : 0.2,
            Reason = $"가장 많이 반복되는 구조({best.SampleCount}개)를 목록으로 봤어요 (stand-in).",
        };
    }

    /// <summary>Document-level fields: the main heading, then text-holding elements that carry a class or id.</summary>
    private static AnalyzeResponse AnalyzeDetail(AnalyzeRequest request)
    {
        var doc = new HtmlParser().ParseDocument(request.CleanedDom);
        var fields = new List<FieldRule>();
        if (doc.QuerySelector("h1, h2") is { } heading && HoldsText(heading))
            AddField(fields, "제목", heading.LocalName, null);
        foreach (var el in doc.Body?.Descendants<IElement>() ?? [])
        {
            if (fields.Count >= 8)
                break;
            var name = SafeIdent(el.Id) ? el.Id! : el.ClassList.FirstOrDefault(SafeIdent);
            if (!HoldsText(el) || name is null)
                continue;
            var selector = name == el.Id ? "#" + name : el.LocalName + "." + name;
            if (doc.QuerySelectorAll(selector).Length == 1)
                AddField(fields, name, selector, null);
        }
        if (doc.QuerySelector("img[src]") is { } img && fields.Count < 9)
            AddField(fields, "이미지", "img", "src");

        return new AnalyzeResponse
        {
            PageType = "detail",
            Fields = fields,
            Confidence = fields.Count > 0 ? 0.6 : 0.2,
            Reason = $"상세 페이지에서 {fields.Count}개 칸을 찾았어요 (stand-in).",
        };
    }

    private static void AddField(List<FieldRule> fields, string name, string selector, string? attribute)
    {
        if (!fields.Any(f => f.Selector == selector && f.Attribute == attribute))
            fields.Add(new FieldRule { Name = name, Selector = selector, Attribute = attribute });
    }

    private static bool SafeIdent(string? s) =>
        !string.IsNullOrEmpty(s) && !char.IsAsciiDigit(s[0]) && s.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_');

    private static bool HoldsText(IElement el) =>
        el.ChildNodes.OfType<IText>().Any(t => !string.IsNullOrWhiteSpace(t.Data));

    /// <summary>Path from the row (exclusive) down to the element: tag and first class, or nth-of-type.</summary>
    private static string RelativeSelector(IElement row, IElement el)
    {
        var steps = new List<string>();
        for (var cur = el; cur is not null && cur != row; cur = cur.ParentElement)
        {
            var cls = cur.ClassList.FirstOrDefault(SafeIdent);
            if (cls is not null)
                steps.Add(cur.LocalName + "." + cls);
            else
            {
                var same = cur.ParentElement?.Children.Where(c => c.LocalName == cur.LocalName).ToList();
                steps.Add(same is null || same.Count == 1 ? cur.LocalName : $"{cur.LocalName}:nth-of-type({same.IndexOf(cur) + 1})");
            }
        }
        steps.Reverse();
        return string.Join(" > ", steps);
    }
}
