/*
 * Code-behind for the main window, with two jobs. It feeds a DataGrid from the MainViewModel,
 * building the grid's columns in code. It also runs a custom title bar that drags, maximizes on
 * double-click and has its own minimize, maximize and close buttons. When DataContext changes,
 * handlers move from the old view model to the new one, then the columns and item source are
 * rebuilt. Later changes to Columns, to a column's IsEnabled, or to Preview or FullResults rebuild
 * the affected part again. Every cell binds to the row's Values indexer by the column's storage
 * key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using VallaTec.App.Converters;
using VallaTec.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace VallaTec.App.Views;

/// <summary>모두의크롤러 메인 창.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnMainWindowLoaded;
        Closing += OnMainWindowClosing;
        DataContextChanged += OnDataContextChanged;
        // StateChanged also catches state changes made outside ToggleMaximize, keeping the glyph
        // in sync; the call below sets the first glyph.
        StateChanged += (_, _) => UpdateMaximizeButton();
        UpdateMaximizeButton();
    }

    private void OnMainWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Without a MainViewModel, or when NeedsCloseConfirmation is false, the window closes with
        // no prompt.
        if (DataContext is not MainViewModel vm || !vm.NeedsCloseConfirmation)
            return;
        var r = MessageBox.Show(
            this,
            "지금 작업 중이거나 파일을 저장하는 중이에요. 창을 닫으면 진행이 중단되거나 저장이 끊길 수 있어요.\n\n그래도 종료할까요?",
            Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        // Any answer but Yes cancels the close; No is also the default button.
        if (r != MessageBoxResult.Yes)
            e.Cancel = true;
    }

    private void OnMainWindowLoaded(object? sender, RoutedEventArgs e) =>
        UiSafeAsync.Run(this, nameof(OnMainWindowLoaded), OnMainWindowLoadedAsync, false, "모두의크롤러");

    private async Task OnMainWindowLoadedAsync()
    {
        if (DataContext is MainViewModel vm)
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread.
            await vm.RefreshQuotaFromServerAsync().ConfigureAwait(true);
        }
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // The old view model is detached first; otherwise its events would keep rebuilding this
        // grid from the new DataContext.
        if (e.OldValue is MainViewModel oldVm)
        {
            oldVm.PropertyChanged -= MainVmOnPropertyChanged;
            oldVm.Columns.CollectionChanged -= Columns_CollectionChanged;
            foreach (var col in oldVm.Columns)
                col.PropertyChanged -= PreviewColumnOnPropertyChanged;
            oldVm.Preview.CollectionChanged -= OnPreviewOrFullChanged;
            oldVm.FullResults.CollectionChanged -= OnPreviewOrFullChanged;
        }

        // With a null or foreign DataContext, the grid keeps whatever it last showed and nothing
        // stays subscribed.
        if (DataContext is not MainViewModel vm)
            return;
        vm.PropertyChanged += MainVmOnPropertyChanged;
        vm.Columns.CollectionChanged += Columns_CollectionChanged;
        foreach (var col in vm.Columns)
            col.PropertyChanged += PreviewColumnOnPropertyChanged;
        vm.Preview.CollectionChanged += OnPreviewOrFullChanged;
        vm.FullResults.CollectionChanged += OnPreviewOrFullChanged;
        // Initial build, since the CollectionChanged handlers only fire for later changes.
        RebuildColumns(vm);
        UpdateGridSource(vm);
    }

    private void MainVmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.Step) && e.PropertyName != nameof(MainViewModel.Mode))
            return;
        // Auto-scroll applies only in manual mode at step 4 or later.
        if (sender is not MainViewModel vm || !vm.IsManualMode || vm.Step < 4)
            return;
        // ContextIdle waits until layout and rendering settle, so ScrollToEnd sees the extent of
        // newly shown content.
        _ = Dispatcher.BeginInvoke(() => MainWorkspaceScroll?.ScrollToEnd(), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void OnPreviewOrFullChanged(object? sender, EventArgs e)
    {
        // Both collections trigger this, because which one is shown depends on FullResults.Count.
        if (DataContext is MainViewModel vm)
            UpdateGridSource(vm);
    }

    private void Columns_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;
        // Per-column subscriptions follow the collection, so added columns can trigger rebuilds
        // and removed ones stop doing so.
        if (e.NewItems is not null)
        {
            foreach (PreviewColumn c in e.NewItems)
                c.PropertyChanged += PreviewColumnOnPropertyChanged;
        }
        if (e.OldItems is not null)
        {
            foreach (PreviewColumn c in e.OldItems)
                c.PropertyChanged -= PreviewColumnOnPropertyChanged;
        }
        RebuildColumns(vm);
    }

    private void PreviewColumnOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsEnabled changes which columns appear; other property changes are ignored.
        if (e.PropertyName != nameof(PreviewColumn.IsEnabled))
            return;
        if (DataContext is MainViewModel vm)
            RebuildColumns(vm);
    }

    private static string BindingPathForDictionaryValue(string columnName)
    {
        // XAML path= 값 안에는 작은따옴표를 쓰지 않습니다(로드 시 XamlParseException).
        // 인덱서 안의 ^ , ( ) ] 는 ^로 이스케이프합니다.
        string esc = System.Text.RegularExpressions.Regex.Replace(columnName, @"[\^,()\]]", "^$0");
        // Example: "Price (USD)" becomes "Values[Price ^(USD^)]", and "a,b" becomes
        // "Values[a^,b]".
        return "Values[" + esc + "]";
    }

    private void RebuildColumns(MainViewModel vm)
    {
        // Columns are recreated from scratch each time, in vm.Columns order, keeping only enabled
        // ones.
        ResultsGrid.Columns.Clear();
        var added = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in vm.Columns)
        {
            if (!c.IsEnabled)
                continue;
            // An empty StorageKey falls back to Name, so a column named "Title" with no key binds
            // Values[Title].
            string storageKey = string.IsNullOrEmpty(c.StorageKey) ? c.Name : c.StorageKey;
            // Keys compare ordinally; when two enabled columns share a key, only the first is
            // added, with its own header.
            if (!added.Add(storageKey))
                continue;
            ResultsGrid.Columns.Add(BuildResultColumn(storageKey, c.Name));
        }
    }

    private static DataGridTemplateColumn BuildResultColumn(string storageKey, string headerText)
    {
        string bindingValuePath = BindingPathForDictionaryValue(storageKey);
        // Each cell is a horizontal panel holding an image followed by the text, built with
        // factories because the template is made in code.
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.SetValue(FrameworkElement.MarginProperty, new System.Windows.Thickness(0, 2, 4, 2));

        var img = new FrameworkElementFactory(typeof(Image));
        // The same cell value drives the image source, its visibility and its tooltip, through the
        // two converters; FallbackValue null leaves no image when the binding fails.
        img.SetBinding(Image.SourceProperty, new Binding(bindingValuePath)
        {
            Converter = ImageUrlToThumbnailConverter.Instance,
            FallbackValue = null
        });
        img.SetBinding(Image.VisibilityProperty, new Binding(bindingValuePath)
        {
            Converter = ImageUrlToVisibilityConverter.Instance
        });
        img.SetValue(FrameworkElement.WidthProperty, 40.0);
        img.SetValue(FrameworkElement.HeightProperty, 40.0);
        img.SetValue(FrameworkElement.MarginProperty, new System.Windows.Thickness(0, 0, 8, 0));
        img.SetValue(Image.StretchProperty, System.Windows.Media.Stretch.Uniform);
        img.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The tooltips on the image and on the trimmed text show the whole value.
        img.SetBinding(FrameworkElement.ToolTipProperty, new Binding(bindingValuePath));

        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(bindingValuePath));
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
        text.SetValue(TextBlock.TextTrimmingProperty, System.Windows.TextTrimming.CharacterEllipsis);
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        text.SetBinding(FrameworkElement.ToolTipProperty, new Binding(bindingValuePath));

        panel.AppendChild(img);
        panel.AppendChild(text);

        var tpl = new DataTemplate { VisualTree = panel };
        return new DataGridTemplateColumn
        {
            Header = headerText,
            CellTemplate = tpl,
            MinWidth = 140,
            Width = new DataGridLength(220)
        };
    }

    private void UpdateGridSource(MainViewModel vm)
    {
        // FullResults wins whenever it has any items; otherwise Preview is shown, even when it is
        // empty.
        ResultsGrid.ItemsSource = vm.FullResults.Count > 0
            ? (IEnumerable)vm.FullResults
            : vm.Preview;
    }

    private void OnResultsGridPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // A non-DependencyObject sender returns without marking the event handled.
        if (sender is not DependencyObject root)
            return;
        ScrollViewer? sv = FindDescendantScrollViewer(root);
        if (sv == null)
        {
            // With no ScrollViewer, the wheel is still swallowed so nothing else scrolls.
            e.Handled = true;
            return;
        }
        // One step per 120 units of Delta, at least one: Delta 360 gives three LineUp calls, -60
        // gives one LineDown, and 0 gives one LineDown.
        int ticks = Math.Max(1, Math.Abs(e.Delta) / 120);
        for (int i = 0; i < ticks; i++)
        {
            if (e.Delta > 0)
                sv.LineUp();
            else
                sv.LineDown();
        }

        // Marking it handled stops the grid's own wheel scrolling and the routed MouseWheel event,
        // so only these line steps apply.
        e.Handled = true;
    }

    /// <summary>
    /// Depth-first in child order, returning the first ScrollViewer found below root; root itself
    /// is not tested.
    /// </summary>
    private static ScrollViewer? FindDescendantScrollViewer(DependencyObject root)
    {
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer sv)
                return sv;
            var nested = FindDescendantScrollViewer(child);
            if (nested != null)
                return nested;
        }

        return null;
    }

    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        // Starts at child itself, using visual parents for Visual nodes and logical parents
        // otherwise, since content elements such as Run are not Visuals.
        for (var current = child; current != null;
             current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            if (current is T match)
                return match;
        }

        return null;
    }

    private void OnHelpClicked(object sender, RoutedEventArgs e)
    {
        // A new resolve on each click; ShowDialog blocks until the dialog closes.
        var dlg = App.Services.GetRequiredService<HelpFlyout>();
        dlg.Owner = this;
        dlg.ShowDialog();
    }

    private void OnProjectsClicked(object sender, RoutedEventArgs e)
    {
        var win = App.Services.GetRequiredService<ProjectsWindow>();
        win.Owner = this;
        win.ShowDialog();
    }

    private void OnAccountClicked(object sender, RoutedEventArgs e) =>
        UiSafeAsync.Run(this, nameof(OnAccountClicked), OnAccountClickedAsync, showUserMessageOnFailure: true);

    /// <summary>
    /// ShowDialog returns only after the account window closes, so account and quota are refreshed
    /// afterwards.
    /// </summary>
    private async Task OnAccountClickedAsync()
    {
        var win = App.Services.GetRequiredService<AccountWindow>();
        win.Owner = this;
        win.ShowDialog();
        if (DataContext is MainViewModel vm)
        {
            vm.RefreshAccount();
            await vm.RefreshQuotaFromServerAsync().ConfigureAwait(true);
        }
    }

    private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // 최대화·최소화·닫기 등은 Button.Click 으로 처리; 타이틀 Border MouseDown이 같은 이벤트를 소비하지 않도록.
        if (FindParent<Button>(e.OriginalSource as DependencyObject) != null)
            return;
        // A double-click toggles maximize instead of starting a drag.
        if (e.ClickCount == 2)
        {
            ToggleMaximize();
            return;
        }

        // DragMove throws InvalidOperationException when the left button is no longer down; that
        // case is ignored.
        try
        {
            DragMove();
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void OnMinimizeClicked(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnMaximizeClicked(object sender, RoutedEventArgs e)
    {
        ToggleMaximize();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ToggleMaximize()
    {
        // Any state other than Maximized, including Minimized, goes to Maximized.
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
        UpdateMaximizeButton();
    }

    private void UpdateMaximizeButton()
    {
        // Skips the update if the named button has not been created.
        if (MaximizeBtn is null)
            return;
        // Maximized shows the restore glyph and tooltip; any other state shows the maximize ones.
        MaximizeBtn.Content = WindowState == WindowState.Maximized ? "❐" : "□";
        MaximizeBtn.ToolTip = WindowState == WindowState.Maximized ? "이전 크기로" : "최대화";
    }
}
