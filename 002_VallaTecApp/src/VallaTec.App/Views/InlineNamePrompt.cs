/*
 * Builds a small modal dialog entirely in code that asks for one line of text, with an optional
 * caption above the input and a Confirm/Cancel button row below. Grid rows are added only as they
 * are needed, so a running row index places the text box and the buttons correctly whether or not
 * a caption exists. The Confirm button and Enter set DialogResult to true, and Cancel and Escape
 * set it to false. The caller shows the window with ShowDialog and reads NameValue when the result
 * is true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VallaTec.App.Views;

public sealed class InlineNamePrompt : Window
{
    private readonly TextBox _box;

    public string NameValue => _box.Text;

    /// <summary>
    /// A null caption adds no caption row, so the grid has two rows instead of three; the window
    /// title and confirm text can be overridden per use.
    /// </summary>
    public InlineNamePrompt(string initial, string windowTitle = "이름 변경", string? caption = null, string confirmButtonText = "확인")
    {
        Title = windowTitle;
        Width = 400;
        SizeToContent = SizeToContent.Height;
        MinHeight = 168;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        // FindResource throws if the key is missing from the application resources, so the styles
        // and brushes used here must be defined app-wide.
        Background = (Brush)Application.Current.FindResource("Brush.Card");

        var grid = new Grid { Margin = new Thickness(18) };
        // This is the next free grid row: the text box lands in row 1 when a caption exists and in
        // row 0 when it does not.
        var row = 0;

        if (caption != null)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var captionBlock = new TextBlock
            {
                Text = caption,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 23,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Margin = new Thickness(0, 0, 0, 12),
                Foreground = (Brush)Application.Current.FindResource("Brush.Muted"),
                FontSize = 13
            };
            Grid.SetRow(captionBlock, row);
            grid.Children.Add(captionBlock);
            row++;
        }

        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _box = new TextBox { Style = (Style)Application.Current.FindResource("TextInput"), Text = initial, VerticalAlignment = VerticalAlignment.Center };
        // The initial text is pre-selected, so typing replaces it instead of appending to it.
        _box.SelectAll();
        Grid.SetRow(_box, row);
        grid.Children.Add(_box);
        row++;

        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var actions = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var confirm = new Button { Content = confirmButtonText, Style = (Style)Application.Current.FindResource("PrimaryButton"), Margin = new Thickness(8, 0, 0, 0) };
        // Both buttons dock right in the order added, so confirm sits at the far right and cancel
        // to its left.
        DockPanel.SetDock(confirm, Dock.Right);
        confirm.Click += (_, _) => { DialogResult = true; Close(); };
        var cancel = new Button { Content = "취소", Style = (Style)Application.Current.FindResource("GhostButton") };
        DockPanel.SetDock(cancel, Dock.Right);
        cancel.Click += (_, _) => { DialogResult = false; Close(); };
        actions.Children.Add(confirm);
        actions.Children.Add(cancel);
        Grid.SetRow(actions, row);
        grid.Children.Add(actions);

        Content = grid;
        _box.Focus();
        // Enter and Escape mirror the two buttons; all other keys reach the text box as normal
        // input.
        _box.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter) { DialogResult = true; Close(); }
            else if (e.Key == System.Windows.Input.Key.Escape) { DialogResult = false; Close(); }
        };
    }
}
