/*
 * Turns a single address into a page template by replacing a page number with {page}. It first
 * tries a page-number query parameter, checking the names in a fixed order, and otherwise looks
 * for a /page/N path segment. It returns null when neither is found.
 */
using System.Text.RegularExpressions;

namespace VallaTec.App.Services;

/// <summary>
/// 주소 하나에서 페이지 번호 부분을 찾아 <c>{page}</c>를 넣은 다페이지 패턴을 만듭니다.
/// </summary>
public static class PaginationUrlPattern
{
    public static string? DetectFromSingleUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }

        // Names are tried in order with "p" last, and the match must follow ? or & and consist of
        // digits. For ?cat=1&page=3 the result ends with ?cat=1&page={page}, and only the first
        // occurrence changes.
        foreach (var param in new[] { "page", "pageno", "pn", "pageIndex", "cur_page", "pagenum", "p" })
        {
            var q = new Regex(
                @"([?&])(" + Regex.Escape(param) + @"=)(\d+)",
                RegexOptions.IgnoreCase);
            var m = q.Match(url);
            if (m.Success)
            {
                return url.Substring(0, m.Index) + m.Groups[1].Value + m.Groups[2].Value + "{page}" + url.Substring(m.Index + m.Length);
            }
        }

        // This is reached only when no query parameter matched, and it replaces only the first
        // /page/ followed by digits.
        var path = Regex.Match(url, @"(/page/)(\d+)", RegexOptions.IgnoreCase);
        if (path.Success)
        {
            return url.Substring(0, path.Index) + "/page/{page}" + url.Substring(path.Index + path.Length);
        }

        return null;
    }
}
