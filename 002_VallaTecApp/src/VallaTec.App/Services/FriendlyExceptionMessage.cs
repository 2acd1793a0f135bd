/*
 * Turns an exception into a short Korean message for the user, prefixed by a phrase the caller
 * supplies. Both public entry points first unwrap reflection wrappers and single-item aggregate
 * wrappers to reach the innermost cause. They then test that cause against an ordered list of
 * patterns, by exception type and by case-insensitive substrings of its message, and return the
 * message for the first match. Describe falls back to the raw message when it is short and has no
 * stack-trace markers. The manual-mode variant also writes the exception to the exception log and
 * tells the user where the log file is saved.
 */
using System.Net;
using System.Reflection;
using System.Windows.Markup;

namespace VallaTec.App.Services;

/// <summary>
/// 예외를 사용자가 이해할 수 있는 짧은 문장으로 바꿉니다.
/// </summary>
public static class FriendlyExceptionMessage
{
    /// <summary>
    /// shortContext is inserted verbatim into every message except the unresolved-host one, so
    /// callers pass a noun phrase that the Korean particles can follow.
    /// </summary>
    public static string Describe(string shortContext, Exception ex)
    {
        // Unwrapping first means an error raised through reflection or a task wrapper is
        // classified by its real cause rather than by the wrapper.
        ex = Unwrap(ex);
        // This check runs before the message is read, so cancellations never reach the text
        // heuristics; TaskCanceledException derives from OperationCanceledException and lands here
        // too.
        if (ex is OperationCanceledException)
        {
            return $"{shortContext} 작업이 중단되었어요. 필요하면 다시 시도해 주세요.";
        }

        // The null coalescing keeps every substring check below from throwing.
        var msg = ex.Message ?? "";

        if (IsEmbeddedBrowserFailure(ex, msg))
        {
            return DescribeEmbeddedBrowserFailure(shortContext);
        }

        // NullReferenceException is grouped with XAML parse failures and reported as a problem
        // opening a window.
        if (ex is XamlParseException or NullReferenceException)
        {
            return $"{shortContext} 창을 여는 중 문제가 생겼어요.\n\n모두의크롤러을(를) 완전히 종료한 뒤 다시 실행해 보세요. 같은 메시지가 반복되면 https://crawler-app.example/download 에서 설치 파일을 다시 받아 주세요.";
        }

        if (ex is InvalidOperationException)
        {
            // Only InvalidOperationExceptions whose text mentions the calling thread or Dispatcher
            // get this message; others fall through to the later checks.
            if (msg.Contains("calling thread", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("Dispatcher", StringComparison.OrdinalIgnoreCase))
            {
                return $"{shortContext} 창을 여는 중 내부 오류가 났어요. 모두의크롤러을(를) 완전히 종료한 뒤 다시 실행해 주세요.";
            }
        }

        // The type checks run before the message-text timeout check, so an HttpRequestException
        // whose message mentions a timeout still gets the connection message.
        if (ex is HttpRequestException or WebException)
        {
            return $"{shortContext} 중 서버와 연결하지 못했어요. 인터넷 연결을 확인한 뒤 잠시 후 다시 시도해 주세요.";
        }

        if (msg.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("timed out", StringComparison.OrdinalIgnoreCase))
        {
            return $"{shortContext}에 시간이 너무 걸렸어요. 네트워크 상태를 확인한 뒤 다시 시도해 주세요.";
        }

        // These texts come from failed host name resolution; this message is the only one that
        // omits shortContext.
        if (msg.Contains("No such host", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("Name or service not known", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("could not be resolved", StringComparison.OrdinalIgnoreCase))
        {
            return "접속할 주소를 찾지 못했어요. 주소가 맞는지, 인터넷에 연결되어 있는지 확인해 주세요.";
        }

        // This requires "connection" together with refused, reset or closed, so a message that
        // mentions only "closed" does not match.
        if (msg.Contains("connection", StringComparison.OrdinalIgnoreCase) &&
            (msg.Contains("refused", StringComparison.OrdinalIgnoreCase) ||
             msg.Contains("reset", StringComparison.OrdinalIgnoreCase) ||
             msg.Contains("closed", StringComparison.OrdinalIgnoreCase)))
        {
            return $"{shortContext} 중 연결이 끊어진 것 같아요. 잠시 후 다시 시도해 주세요.";
        }

        if (ex is UnauthorizedAccessException)
        {
            return $"{shortContext} 권한이 부족해요. 모두의크롤러을(를) 관리자 권한 없이 실행하거나, 설치 위치·백신 설정을 확인해 주세요.";
        }

        // This is reached only when none of the network, permission or window checks above
        // matched.
        if (RowDataHelper.LooksLikeDuplicateKeyError(ex))
        {
            return DescribeDuplicateColumnDataFailure(shortContext);
        }

        // A message of 1 to 160 characters with no stack-trace markers is shown as is after the
        // generic lead-in.
        var shortHint = TryShortUserHint(ex);
        if (shortHint is not null)
        {
            return $"{shortContext} 중 문제가 생겼어요.\n\n{shortHint}";
        }

        return $"{shortContext} 중 예기치 않은 문제가 생겼어요. 모두의크롤러을(를) 다시 실행해 보시고, 계속되면 같은 작업을 한 번 더 시도해 주세요.";
    }

    /// <summary>「수동 모드만 열기」등, 수동 창·WebView 생성 실패 시 사용.</summary>
    public static string DescribeManualModeOpenFailure(Exception ex)
    {
        ex = Unwrap(ex);
        // The exception is logged before classification, so every manual-mode failure is in the
        // log that ExceptionLogHint points to.
        ExceptionLog.Write("manual-mode-open", ex);

        var msg = ex.Message ?? "";
        if (IsEmbeddedBrowserFailure(ex, msg))
        {
            return DescribeEmbeddedBrowserFailure("수동 모드");
        }

        if (ex is XamlParseException or NullReferenceException)
        {
            return $"수동 모드 창을 여는 중 화면 구성 오류가 났어요.\n\n" +
                   $"모두의크롤러을(를) 완전히 종료한 뒤 다시 실행해 보세요. 같은 문제가 반복되면 {ExceptionLogHint()}";
        }

        if (ex is InvalidOperationException)
        {
            // This also matches the Korean wording of the cross-thread message, which Describe
            // does not check for.
            if (msg.Contains("calling thread", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("Dispatcher", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("다른 스레드", StringComparison.OrdinalIgnoreCase))
            {
                return $"수동 모드 창을 여는 중 내부 오류가 났어요.\n\n" +
                       $"모두의크롤러을(를) 완전히 종료한 뒤 다시 실행해 주세요. {ExceptionLogHint()}";
            }
        }

        // BriefException allows up to 200 characters, more than TryShortUserHint's 160, and it
        // does not exclude duplicate-key errors or the text "StackTrace".
        if (BriefException(ex) is { } brief)
        {
            return $"수동 모드 창을 열지 못했어요.\n\n{brief}\n\n{ExceptionLogHint()}";
        }

        return $"수동 모드 창을 열지 못했어요.\n\n{ExceptionLogHint()}";
    }

    /// <summary>추출 규칙에 콜론 열(예: 제목)이 둘 이상일 때 행 JSON이 중복되는 경우.</summary>
    public static string DescribeDuplicateColumnDataFailure(string shortContext)
    {
        return $"{shortContext} 중 데이터를 정리하지 못했어요.\n\n" +
               $"같은 이름의 열(예: 제목 두 개)을 써도 됩니다. 앱을 완전히 종료한 뒤 다시 시도해 주세요. " +
               $"같은 메시지가 반복되면 수동 창에서 「수집 시작」 후 「결과 사용」을 다시 눌러 보세요.\n\n{ExceptionLogHint()}";
    }

    private static string ExceptionLogHint() =>
        @"자세한 내용은 %LocalAppData%\ModuCrawl\logs\last-error.txt 에 저장됩니다.";

    private static string? BriefException(Exception ex)
    {
        var m = (ex.Message ?? "").Trim();
        if (m.Length == 0 || m.Length > 200)
        {
            return null;
        }

        // A case-sensitive " at " or "System." signals stack frames or type names, and those
        // messages are not shown to the user.
        if (m.Contains(" at ", StringComparison.Ordinal) || m.Contains("System.", StringComparison.Ordinal))
        {
            return null;
        }

        return m;
    }

    /// <summary>Edge WebView2 런타임 없음·손상 등.</summary>
    public static string DescribeEmbeddedBrowserFailure(string shortContext)
    {
        return $"{shortContext} 창을 열 수 없어요.\n\n" +
               $"PC에 Microsoft Edge가 설치되어 있고, Windows 업데이트를 최근에 적용했는지 확인한 뒤 " +
               $"모두의크롤러을(를) 다시 실행해 주세요.\n" +
               $"같은 문제가 반복되면 https://crawler-app.example/download 에서 설치 파일을 다시 받아 주세요.";
    }

    /// <summary>
    /// Matching on the exception's type name as well as its message catches WebView2-specific
    /// exception types without referencing them.
    /// </summary>
    private static bool IsEmbeddedBrowserFailure(Exception ex, string message)
    {
        var typeName = ex.GetType().Name;
        return typeName.Contains("WebView2", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("WebView2", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Cannot create CoreWebView2", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("WebView2 Runtime", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("EDGE_RUNTIME", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks at most eight levels toward the innermost exception. Example: a
    /// TargetInvocationException holding an AggregateException with one HttpRequestException
    /// returns the HttpRequestException after two steps. An AggregateException with several inner
    /// exceptions matches no case and follows its InnerException instead.
    /// </summary>
    private static Exception Unwrap(Exception ex)
    {
        for (var i = 0; i < 8; i++)
        {
            switch (ex)
            {
                case TargetInvocationException tie when tie.InnerException is not null:
                    ex = tie.InnerException;
                    continue;
                case AggregateException ae when ae.InnerExceptions is { Count: 1 } inner:
                    ex = inner[0];
                    continue;
            }

            var inner2 = ex.InnerException;
            if (inner2 is null)
            {
                break;
            }

            ex = inner2;
        }

        return ex;
    }

    private static string? TryShortUserHint(Exception ex)
    {
        var m = (ex.Message ?? "").Trim();
        if (m.Length == 0 || m.Length > 160)
        {
            return null;
        }

        // Duplicate-key errors are excluded here as well, so their raw text never reaches the
        // user.
        if (RowDataHelper.LooksLikeDuplicateKeyError(ex) ||
            m.Contains(" at ", StringComparison.Ordinal) ||
            m.Contains("StackTrace", StringComparison.OrdinalIgnoreCase) ||
            m.Contains("System.", StringComparison.Ordinal))
        {
            return null;
        }

        return m;
    }
}
