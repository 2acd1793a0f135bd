/*
 * Asks for a project name prefilled with a default, and on save exposes the trimmed name in
 * ProjectName with DialogResult true, or sets DialogResult false on cancel.
 */
using System.Windows;

namespace VallaTec.App.Views;

public partial class SaveProjectWindow : Window
{
    public string ProjectName { get; private set; } = string.Empty;

    public SaveProjectWindow(string defaultName)
    {
        InitializeComponent();
        NameBox.Text = defaultName;
        // Focus and select-all run after load, so typing replaces the default name.
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        string name = (NameBox.Text ?? string.Empty).Trim();
        // An empty or whitespace-only name is rejected and the dialog stays open.
        if (name.Length == 0)
        {
            MessageBox.Show(this, "프로젝트 이름을 입력해 주세요.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ProjectName = name;
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
