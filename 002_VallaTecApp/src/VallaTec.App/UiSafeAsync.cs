using System;
using System.Threading.Tasks;
using System.Windows;
using VallaTec.App.Services;

namespace VallaTec.App;

/// <summary>
/// 화면 코드에서 <c>async void</c> 대신 쓰입니다.
/// 공용 방식: 예외를 잡아 UI에 <see cref="FriendlyExceptionMessage.Describe"/> 로 알리고,
/// <see cref="OperationCanceledException"/> 은 조용히 종료합니다 — 예외가 분리된 디스패처로
/// 던져져 고아 Task 예외가 되는 일을 막습니다.
/// </summary>
internal static class UiSafeAsync
{
    /// <summary>
    /// Fire-and-forget. RunCore catches every exception, so the discarded task does not fault.
    /// </summary>
    public static void Run(
        Window owner,
        string logContext,
        Func<Task> work,
        bool showUserMessageOnFailure = true,
        string? messageBoxCaption = null)
    {
        _ = RunCore(owner, logContext, work, showUserMessageOnFailure, messageBoxCaption);
    }

    private static async Task RunCore(
        Window owner,
        string logContext,
        Func<Task> work,
        bool showMessageBoxOnError,
        string? messageBoxCaption)
    {
        try
        {
            await work().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // 창·작업 종료
        }
        catch (Exception ex)
        {
            // 호출부가 예외 로깅을 담당(ExceptionLog.Write 등) — 여기서는 이중 로깅하지 않음
            if (!showMessageBoxOnError)
            {
                // Failures end silently here. Logging is left to the caller.
                return;
            }

            // The caption falls back from the explicit value to the window title and then to the
            // app name.
            var caption = messageBoxCaption ?? (string.IsNullOrEmpty(owner.Title) ? "모두의크롤러" : owner.Title);
            try
            {
                await owner.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // A window that was never shown or is already closed gets no message.
                        if (!owner.IsLoaded)
                        {
                            return;
                        }

                        MessageBox.Show(
                            owner,
                            FriendlyExceptionMessage.Describe("진행 중이던 작업", ex),
                            caption,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    catch
                    {
                        // 창이 닫히는 도중이면 메시지는 생략
                    }
                });
            }
            catch
            {
                // 디스패처 종료 등
            }
        }
    }
}
