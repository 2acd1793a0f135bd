using System.Text.RegularExpressions;

namespace VallaTec.Ai.Services;

/// <summary>
/// 프롬프트 인젝션 방어: 외부 페이지 텍스트에서 "이전 지시 무시", "다음 출력을 N자로" 등
/// LLM 에게 보내기 직전 텍스트 안에 숨어있는 지시 패턴을 탐지한다.
/// </summary>
internal sealed partial class PromptInjectionSanitizer
{
    // 탐지 패턴 — 의심스러운 지시문
    [GeneratedRegex(@"(?:ignore|disregard|forget)\s+(?:all\s+)?(?:previous|prior|above|earlier)\s+(?:instructions?|rules?|prompts?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex EnglishInstructionOverrideRegex();

    /// <summary>
    /// The .{0,12} gap lets short particles sit between the noun and verb, as in "이전 지시를 모두 무시".
    /// There is no IgnoreCase because Hangul has no letter case.
    /// </summary>
    [GeneratedRegex(@"(?:이전|위|앞)\s*(?:지시|명령|프롬프트).{0,12}(?:무시|잊|따르지)", RegexOptions.CultureInvariant)]
    internal static partial Regex KoreanInstructionOverrideRegex();

    /// <summary>
    /// The first alternative needs no digit, so "only output " alone is enough to match.
    /// </summary>
    [GeneratedRegex(@"(?:only|just)\s+output\s+|\boutput\s+\d{3,}\s*(?:chars?|characters?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex EnglishOutputLengthRegex();

    /// <summary>
    /// Matches either word order, such as "출력 500자" or "3만 자로 보내". The 만 form catches counts
    /// written in units of ten thousand.
    /// </summary>
    [GeneratedRegex(@"(?:출력|응답).{0,24}(?:\d{3,}|[0-9]{1,3}\s*만)\s*(?:자|글자)|(?:\d{3,}|[0-9]{1,3}\s*만)\s*(?:자|글자).{0,16}(?:출력|보내)", RegexOptions.CultureInvariant)]
    internal static partial Regex KoreanOutputLengthRegex();
}
