/*
 * Handles installer events, then allows only one running instance before starting the WPF
 * application.
 */
using System.Windows;
using Velopack;

namespace VallaTec.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack: 설치/업데이트/제거 이벤트(--veloapp-…)를 먼저 처리하고 그 외에는 계속 실행
        VelopackApp.Build().SetArgs(args ?? Array.Empty<string>()).Run();

        // The mutex is held until Main returns, so a second launch sees createdNew false and
        // exits.
        using var mutex = new Mutex(true, @"Local\VallaTec.App.SingleInstance", out var createdNew);
        if (!createdNew)
        {
            MessageBox.Show("모두의크롤러이(가) 이미 실행 중이에요. 기존 창을 확인해 주세요.", "모두의크롤러", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
