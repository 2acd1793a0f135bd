/*
 * Maps message codes to Korean user-facing text; an unknown code is returned unchanged.
 */
namespace VallaTec.App.Services;

/// <summary>User-facing messages by code.</summary>
public sealed class UserMessages
{
    private static readonly Dictionary<string, string> Messages = new(StringComparer.Ordinal)
    {
        ["LOGIN_REQUIRED"] = "이 사이트는 로그인이 필요해요.",
        ["NO_REPEATED_STRUCTURE"] = "페이지에서 반복되는 목록 구조를 찾지 못했어요.",
    };

    public string Get(string code) => Messages.TryGetValue(code, out var message) ? message : code;
}
