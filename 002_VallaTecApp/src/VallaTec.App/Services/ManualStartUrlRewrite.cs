/*
 * Rewrites manual-mode start addresses on two kinds of map hosts into a list address built by
 * BuildPcmapListUrl, and rewrites blog post paths into a PostView address. Each method returns
 * null when the input is not recognised or nothing would change. TryRewrite picks a branch by
 * host. Each branch derives search text from the path or the query string through
 * ResolveSearchQuery and GetQueryParamFromRaw, and that text is escaped into the result.
 */
namespace VallaTec.App.Services;

/// <summary>
/// 수동 모드 시작 URL 가운데 map.naver.com 검색 주소·pcmap 목록 주소처럼 알려진 경우만
/// 규칙에 따라 바로 수집할 수 있는 주소로 바꿉니다. 해당하지 않으면 null 을 돌려줍니다.
/// </summary>
public static class ManualStartUrlRewrite
{
    public static string? TryRewrite(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // The host is matched by substring, so its subdomains also take this branch; the pcmap
        // host does not contain this text and reaches the next check.
        if (uri.Host.Contains("map.naver.com", StringComparison.OrdinalIgnoreCase))
        {
            return TryRewriteMapNaverToPcmapList(uri);
        }

        if (uri.Host.Contains("pcmap.place.naver.com", StringComparison.OrdinalIgnoreCase))
        {
            return TryFixPcmapListQuery(uri);
        }

        return null;
    }

    /// <summary>
    /// blog.naver.com/{blogId}/{logNo} 형태의 글 주소를 PostView.naver?blogId=…&amp;logNo=… 주소로 바꿉니다.
    /// 해당하지 않으면 null.
    /// </summary>
    public static string? TryRewriteDetailUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        if (!uri.Host.Equals("blog.naver.com", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The second segment must parse as a long. For example, segments abc and 12345 give blogId
        // abc and logNo 12345, while a path with one segment returns null.
        var seg = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (seg.Length >= 2 && long.TryParse(seg[1], out _))
        {
            // Segments are unescaped and then escaped again, so each value is encoded exactly once
            // in the result.
            var blogId = Uri.UnescapeDataString(seg[0]);
            var logNo = Uri.UnescapeDataString(seg[1]);
            return $"https://blog.naver.com/PostView.naver?blogId={Uri.EscapeDataString(blogId)}&logNo={Uri.EscapeDataString(logNo)}";
        }

        return null;
    }

    /// <summary>
    /// map.naver.com/p/search/… 주소에서 검색어를 꺼내 pcmap 목록 주소로 바꿉니다.
    /// </summary>
    internal static string? TryRewriteMapNaverToPcmapList(Uri uri)
    {
        var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Only paths whose first two segments are p and search qualify.
        if (segments.Length < 2 || !string.Equals(segments[0], "p", StringComparison.OrdinalIgnoreCase)
                                 || !string.Equals(segments[1], "search", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var query = ResolveSearchQuery(uri, segments);
        if (string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        // For a map host, ResolvePcmapListKind always ends in a branch that returns restaurant.
        return BuildPcmapListUrl(ResolvePcmapListKind(uri), query);
    }

    /// <summary>
    /// pcmap 목록 주소의 query 값에 /place/… 경로가 섞여 들어간 경우, 앞부분만 검색어로 써서 목록 주소를 다시 만듭니다.
    /// </summary>
    internal static string? TryFixPcmapListQuery(Uri uri)
    {
        if (!uri.AbsolutePath.Contains("/list", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var q = GetQueryParamFromRaw(uri, "query") ?? "";
        if (string.IsNullOrWhiteSpace(q))
        {
            return null;
        }

        // Only a query value containing /place/ is fixed; the text before it, without trailing
        // slashes, becomes the search text, so 강남 맛집/place/123 gives 강남 맛집.
        var placeIdx = q.IndexOf("/place/", StringComparison.OrdinalIgnoreCase);
        if (placeIdx < 0 && !q.Contains("/place/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var fixedQuery = placeIdx >= 0 ? q.Substring(0, placeIdx).TrimEnd('/') : q;
        if (string.IsNullOrWhiteSpace(fixedQuery))
        {
            // If nothing precedes /place/, n_query and then searchText are tried as the search
            // text.
            fixedQuery = GetQueryParamFromRaw(uri, "n_query") ?? GetQueryParamFromRaw(uri, "searchText") ?? "";
        }

        if (string.IsNullOrWhiteSpace(fixedQuery))
        {
            return null;
        }

        var kind = "restaurant";
        var rebuilt = BuildPcmapListUrl(kind, fixedQuery);
        // The rebuilt address is compared with the original minus its fragment, ignoring case and
        // trailing slashes, so an address that would rebuild to itself returns null.
        if (string.Equals(rebuilt.TrimEnd('/'), uri.AbsoluteUri.Split('#')[0].TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return rebuilt;
    }

    internal static string ResolveSearchQuery(Uri uri, string[] segments)
    {
        // Parameter priority is searchText, then n_query, then query, then q.
        var fromQuery = GetQueryParamFromRaw(uri, "searchText") ?? GetQueryParamFromRaw(uri, "n_query")
                                                            ?? GetQueryParamFromRaw(uri, "query") ?? GetQueryParamFromRaw(uri, "q");

        // When the fourth segment is place and a query-string value is present, that value is
        // used; otherwise text from the path is preferred, with the query value or an empty string
        // as the fallback.
        if (segments.Length > 3 && string.Equals(segments[3], "place", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(fromQuery))
        {
            return fromQuery;
        }

        var fromPath = ExtractSearchQueryFromPath(segments);
        return !string.IsNullOrWhiteSpace(fromPath) ? fromPath : fromQuery ?? "";
    }

    internal static string ResolvePcmapListKind(Uri uri)
    {
        // A searchType of place, a /restaurant/ path or a map host all give restaurant; only other
        // addresses give place.
        var searchType = GetQueryParamFromRaw(uri, "searchType");
        if (string.Equals(searchType, "place", StringComparison.OrdinalIgnoreCase))
        {
            return "restaurant";
        }

        if (uri.AbsolutePath.Contains("/restaurant/", StringComparison.OrdinalIgnoreCase))
        {
            return "restaurant";
        }

        if (uri.Host.Contains("map.naver.com", StringComparison.OrdinalIgnoreCase))
        {
            return "restaurant";
        }

        return "place";
    }

    internal static string BuildPcmapListUrl(string listKind, string query)
    {
        // Only the query text is escaped; listKind is inserted as given.
        return $"https://pcmap.place.naver.com/{listKind}/list?query={Uri.EscapeDataString(query)}";
    }

    /// <summary>p/search 다음 세그먼트부터 place 직전 세그먼트까지를 이어 검색어로 씁니다.</summary>
    public static string ExtractSearchQueryFromPath(string[] segments)
    {
        if (segments.Length <= 2)
        {
            return "";
        }

        // Example: segments p, search, a, b, place, 1 give a/b, because the parts are joined
        // before unescaping.
        var keyParts = new List<string>();
        for (var i = 2; i < segments.Length; i++)
        {
            var seg = segments[i];
            if (string.Equals(seg, "place", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            keyParts.Add(seg);
        }

        return keyParts.Count == 0
            ? ""
            : Uri.UnescapeDataString(string.Join("/", keyParts));
    }

    /// <summary>표준 Query 해석 후, 값이 없으면 원시 URL 문자열에서 키를 직접 찾아 보강합니다.</summary>
    public static string? GetQueryParamFromRaw(Uri uri, string key)
    {
        // Works in three stages: parse Uri.Query; then parse the raw text from the first '?',
        // which also includes any fragment; finally search the raw text for key= and take the
        // value up to the next '&' or the end. Each later stage runs only when the earlier ones
        // yield null or whitespace.
        var q = GetQueryParam(uri.Query, key);
        if (!string.IsNullOrWhiteSpace(q))
        {
            return q;
        }

        var raw = uri.AbsoluteUri;
        var qIdx = raw.IndexOf('?');
        if (qIdx < 0)
        {
            return null;
        }

        q = GetQueryParam(raw[qIdx..], key);
        if (!string.IsNullOrWhiteSpace(q))
        {
            return q;
        }

        var needle = key + "=";
        // The search is case-insensitive and starts at the '?', so a key= inside the path is
        // ignored.
        var start = raw.IndexOf(needle, qIdx, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return null;
        }

        var from = start + needle.Length;
        var amp = raw.IndexOf('&', from);
        var raw1 = amp >= 0 ? raw[from..amp] : raw[from..];
        return Uri.UnescapeDataString(raw1);
    }

    public static string? GetQueryParam(string? queryString, string key)
    {
        if (string.IsNullOrEmpty(queryString))
        {
            return null;
        }

        // Keys and values are unescaped with Uri.UnescapeDataString, which leaves '+' unchanged. A
        // pair without '=' is skipped, and the first matching key wins even when its value is
        // empty.
        var pairs = queryString.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (var pair in pairs)
        {
            var kv = pair.Split('=', 2);
            if (kv.Length != 2)
            {
                continue;
            }

            if (!string.Equals(Uri.UnescapeDataString(kv[0]), key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return Uri.UnescapeDataString(kv[1]);
        }

        return null;
    }
}
