/*
 * Shows the onboarding window and reports whether "don't show again" is checked; unchecked or
 * indeterminate both count as false.
 */
using System.Windows;

namespace VallaTec.App.Views;

public partial class OnboardingWindow : Window
{
    public OnboardingWindow()
    {
        InitializeComponent();
    }

    public bool DontShowAgainChecked => DontShowAgain.IsChecked == true;

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
