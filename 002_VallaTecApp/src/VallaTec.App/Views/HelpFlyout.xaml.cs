/*
 * Shows a small tips window that loads its markup and closes itself when its close handler runs.
 */
using System.Windows;
using System.Windows.Controls;

namespace VallaTec.App.Views;

/// <summary>"사용 팁" 작은 창.</summary>
public partial class HelpFlyout : Window
{
    public HelpFlyout()
    {
        InitializeComponent();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
