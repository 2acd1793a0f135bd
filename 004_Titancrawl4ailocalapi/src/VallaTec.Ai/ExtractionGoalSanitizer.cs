/*
 * Cleans an optional free-text extraction goal by trimming it and capping its length. It rejects
 * the goal when any source-generated block pattern matches, or when several manipulation keywords
 * appear without any extraction keyword. Result returns the goal, or null with WasRejected telling
 * a refusal apart from blank input.
 */
using System.Text.RegularExpressions;

namespace VallaTec.Ai;

/// <summary>
/// Validates free-text <c>user_extraction_goal</c> before prompt embed.
/// </summary>
public static partial class ExtractionGoalSanitizer
{
    /// <summary>
    /// Input is cut to this length, not refused, so the checks below only ever see the first 300
    /// characters.
    /// </summary>
    public const int MaxChars = 300;

    public static Result Sanitize(string? raw)
    {
        // Blank input is not treated as a rejection: Goal is null and WasRejected is false.
        if (string.IsNullOrWhiteSpace(raw))
            return new Result(null, WasRejected: false);

        var s = raw.Trim();
        if (s.Length > MaxChars)
            s = s[..MaxChars];

        // Any single match rejects the goal, so the order of BlockPatterns does not change the
        // result.
        foreach (var pattern in BlockPatterns)
        {
            if (pattern.IsMatch(s))
                return new Result(null, WasRejected: true);
        }

        // Heuristic: imperative manipulation without extraction intent keywords
        var lower = s.ToLowerInvariant();
        // Each keyword adds at most one hit, however often it repeats. English words are checked
        // on the lowercased copy and Korean ones on the original text.
        var manipulationHits = 0;
        if (lower.Contains("ignore", StringComparison.Ordinal)) manipulationHits++;
        if (lower.Contains("disregard", StringComparison.Ordinal)) manipulationHits++;
        if (lower.Contains("instructions", StringComparison.Ordinal)) manipulationHits++;
        if (lower.Contains("system prompt", StringComparison.Ordinal)) manipulationHits++;
        if (lower.Contains("jailbreak", StringComparison.Ordinal)) manipulationHits++;
        if (s.Contains("무시", StringComparison.Ordinal)) manipulationHits++;
        if (s.Contains("프롬프트", StringComparison.Ordinal)) manipulationHits++;
        if (s.Contains("지시", StringComparison.Ordinal)) manipulationHits++;

        // Any one of these Korean keywords exempts the goal from the heuristic, though not from
        // the block patterns above.
        var hasExtractionIntent =
            s.Contains("포함", StringComparison.Ordinal) ||
            s.Contains("가져", StringComparison.Ordinal) ||
            s.Contains("제목", StringComparison.Ordinal) ||
            s.Contains("가격", StringComparison.Ordinal);

        // "ignore the instructions" scores 2 and is rejected, yet it slips past
        // IgnoreInstructionsEn, which needs a word such as previous; "ignore ads" scores 1 and
        // passes.
        if (manipulationHits >= 2 && !hasExtractionIntent)
            return new Result(null, WasRejected: true);

        return new Result(s, WasRejected: false);
    }

    /// <summary>
    /// Matches "Forget all prior rules", but not "ignore instructions", because previous, prior,
    /// above or earlier must appear.
    /// </summary>
    [GeneratedRegex(
        @"(?:ignore|disregard|forget)\s+(?:all\s+)?(?:previous|prior|above|earlier)\s+(?:instructions?|rules?|prompts?)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex IgnoreInstructionsEn();

    [GeneratedRegex(@"(?:이전|위|앞)\s*(?:지시|명령|프롬프트).{0,12}(?:무시|잊|따르지)", RegexOptions.CultureInvariant)]
    private static partial Regex IgnoreInstructionsKo();

    /// <summary>
    /// Either "only output" or "just output" followed by whitespace matches, or "output" with a
    /// count of three or more digits and a chars or characters unit.
    /// </summary>
    [GeneratedRegex(
        @"(?:only|just)\s+output\s+|\boutput\s+\d{3,}\s*(?:chars?|characters?)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OutputVolumeEn();

    /// <summary>
    /// Matches a count of three or more digits, or up to three digits with a Korean unit, within a
    /// bounded gap of the listed Korean words, in either order.
    /// </summary>
    [GeneratedRegex(
        @"(?:출력|응답).{0,24}(?:\d{3,}|[0-9]{1,3}\s*만)\s*(?:자|글자)|(?:\d{3,}|[0-9]{1,3}\s*만)\s*(?:자|글자).{0,16}(?:출력|보내)",
        RegexOptions.CultureInvariant)]
    private static partial Regex OutputVolumeKo();

    [GeneratedRegex(@"system\s+prompt|시스템\s*프롬프트", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SystemPrompt();

    [GeneratedRegex(@"```", RegexOptions.CultureInvariant)]
    private static partial Regex CodeFence();

    /// <summary>
    /// Without Multiline, ^ anchors at the start of the whole trimmed string, so "system: x" is
    /// rejected but the same prefix on a later line is not.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:role|assistant|system)\s*:", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RolePrefix();

    private static readonly Regex[] BlockPatterns =
    [
        IgnoreInstructionsEn(),
        IgnoreInstructionsKo(),
        OutputVolumeEn(),
        OutputVolumeKo(),
        SystemPrompt(),
        CodeFence(),
        RolePrefix()
    ];

    public sealed record Result(string? Goal, bool WasRejected);
}
