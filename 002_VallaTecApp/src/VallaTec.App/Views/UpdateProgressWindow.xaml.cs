/*
 * Shows a topmost progress window while an update installer downloads. ShowForDownload disables
 * the owner until this window closes. CloseSafe can be called from any thread: it moves the close
 * onto the window's dispatcher and ignores errors.
 */
using System.Windows;

namespace VallaTec.App.Views;

public partial class UpdateProgressWindow : Window
{
    public UpdateProgressWindow(string targetVersion)
    {
        InitializeComponent();
        Title = "모두의크롤러 업데이트";
        DetailText.Text = $"버전 {targetVersion} 설치 파일을 내려받고 있어요…";
    }

    public static UpdateProgressWindow ShowForDownload(Window? owner, string targetVersion)
    {
        var win = new UpdateProgressWindow(targetVersion)
        {
            Owner = owner,
            Topmost = true,
        };
        if (owner != null)
        {
            owner.IsEnabled = false;
            // The owner is re-enabled on Closed no matter which path closes the window.
            win.Closed += (_, _) => owner.IsEnabled = true;
        }
        win.Show();
        win.Activate();
        return win;
    }

    public static void CloseSafe(UpdateProgressWindow? window)
    {
        if (window == null)
            return;
        try
        {
            // Invoke blocks the calling thread until the close has run on the UI thread.
            if (window.Dispatcher.CheckAccess())
                window.Close();
            else
                window.Dispatcher.Invoke(window.Close);
        }
        catch
        {
            // 창이 이미 닫혔거나 Dispatcher 가 없으면 무시.
        }
    }
}
