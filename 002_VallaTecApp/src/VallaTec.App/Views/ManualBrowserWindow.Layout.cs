/*
 * Builds the window's visual tree in code: a WebView2 browser with a navigation toolbar fills the
 * left column, and a fixed-width side column holds the numbered step panels, with a
 * half-transparent overlay spanning both. InitializeComponent assigns the control fields and wires
 * their handlers, so nothing may touch those fields before it runs. Small factory helpers keep
 * buttons, texts, banners and labeled rows uniform, and two code-built DataTemplates render
 * StepDot and ColumnRow items. The async helpers run JavaScript through CoreWebView2 and
 * deserialize the JSON it returns, answering null or an empty list instead of throwing.
 * NavigationWaiter turns one NavigationCompleted event into an awaitable task.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;
using VallaTec.Ai;

namespace VallaTec.App.Views;

public partial class ManualBrowserWindow : Window
{
    private static readonly JsonSerializerOptions JsonCamel = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// These fields are set only by InitializeComponent; the null! initializer only silences
    /// nullable warnings, so dereferencing one before that call throws NullReferenceException.
    /// </summary>
    internal TextBox UrlBox = null!;
    internal WebView2 Browser = null!;
    internal ItemsControl StepDots = null!;
    internal Button PrevBtn = null!;
    internal Button NextBtn = null!;
    internal StackPanel LoginPanel = null!;
    internal Button LoginDoneBtn = null!;
    internal StackPanel Panel1 = null!;
    internal TextBlock ItemCountText = null!;
    internal TextBlock ItemSelText = null!;
    internal TextBlock ManualAiStatusText = null!;
    internal StackPanel SuggestedColumnsPanel = null!;
    internal ItemsControl SuggestedColumnsList = null!;
    internal StackPanel Panel2 = null!;
    internal RadioButton PageNone = null!;
    internal RadioButton PageUrl = null!;
    internal StackPanel UrlPatternBox = null!;
    internal TextBlock UrlStepHint = null!;
    internal TextBlock PaginationStatusText = null!;
    internal TextBox UrlPatternText = null!;
    internal RadioButton PageNext = null!;
    internal StackPanel NextActionPanel = null!;
    internal TextBlock NextTeachIntroText = null!;
    internal Button TeachNextBtn = null!;
    internal Border NextLearnedBanner = null!;
    internal TextBlock NextLearnedTitle = null!;
    internal TextBlock NextLearnedText = null!;
    internal Button ReteachNextBtn = null!;
    internal RadioButton PageInfinite = null!;
    internal StackPanel Panel3 = null!;
    internal ItemsControl ColumnsList = null!;
    internal TextBlock EmptyColumnsHint = null!;
    internal StackPanel Panel4 = null!;
    internal CheckBox DetailToggle = null!;
    internal StackPanel DetailBlock = null!;
    internal Button TeachDetailLinkBtn = null!;
    internal Border DetailLinkLearnedBanner = null!;
    internal TextBlock DetailLinkLearnedTitle = null!;
    internal TextBlock DetailLinkLearnedText = null!;
    internal Button ReteachDetailLinkBtn = null!;
    internal Button OpenDetailBtn = null!;
    internal TextBlock ManualDetailAiStatusText = null!;
    internal ItemsControl DetailColumnsList = null!;
    internal Button BackToListBtn = null!;
    internal StackPanel Panel5 = null!;
    internal TextBox MaxPagesInput = null!;
    internal TextBox PageDelayInput = null!;
    internal TextBlock PageDelayHintText = null!;
    internal Button StartCrawlBtn = null!;
    internal Button PauseCrawlBtn = null!;
    internal Button StopCrawlBtn = null!;
    internal TextBlock CrawlStatusText = null!;
    internal ProgressBar CrawlProgressBar = null!;
    internal TextBlock CrawlDetailText = null!;
    internal TextBlock CrawlAdvisoryText = null!;
    internal TextBlock DetailLinkAdvisoryText = null!;
    internal Button UseResultsBtn = null!;
    internal Grid AiBusyOverlay = null!;
    internal TextBlock AiBusyTitle = null!;
    internal TextBlock AiBusyText = null!;

    /// <summary>
    /// Child order matters here because each DockPanel gives its last child the remaining space:
    /// the URL box fills the toolbar, the browser fills the area under it, and the scrolling step
    /// list fills the space between the step dots and the prev/next bar. The four page radio
    /// buttons have no GroupName but share Panel2 as their parent, so WPF makes them mutually
    /// exclusive. The overlay is added last with a column span of 2, so it draws above both columns
    /// and, having a background, takes clicks while visible.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });

        var browserArea = new DockPanel();
        var toolbar = new DockPanel { Margin = new Thickness(4) };
        DockPanel.SetDock(toolbar, Dock.Top);
        foreach (var navButton in new[] { MakeButton("◀", OnBack), MakeButton("▶", OnForward), MakeButton("⟳", OnReload) })
        {
            DockPanel.SetDock(navButton, Dock.Left);
            toolbar.Children.Add(navButton);
        }

        UrlBox = new TextBox { Margin = new Thickness(4, 2, 2, 2), VerticalContentAlignment = VerticalAlignment.Center };
        UrlBox.KeyDown += OnUrlKeyDown;
        toolbar.Children.Add(UrlBox);
        browserArea.Children.Add(toolbar);
        Browser = new WebView2();
        browserArea.Children.Add(Browser);
        root.Children.Add(browserArea);

        var side = new DockPanel { Margin = new Thickness(8) };
        Grid.SetColumn(side, 1);

        StepDots = new ItemsControl
        {
            Margin = new Thickness(0, 0, 0, 8),
            ItemTemplate = StepDotTemplate(),
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)))
        };
        DockPanel.SetDock(StepDots, Dock.Top);
        side.Children.Add(StepDots);

        var stepNav = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(stepNav, Dock.Bottom);
        PrevBtn = MakeButton("이전", OnPrev);
        NextBtn = MakeButton("다음", OnNext);
        stepNav.Children.Add(PrevBtn);
        stepNav.Children.Add(NextBtn);
        side.Children.Add(stepNav);

        var steps = new StackPanel();

        LoginPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        LoginPanel.Children.Add(MakeHeader("로그인"));
        LoginPanel.Children.Add(MakeText("필요하면 브라우저에서 로그인한 뒤 완료를 눌러 주세요."));
        LoginDoneBtn = MakeButton("로그인 완료", OnLoginDone);
        LoginPanel.Children.Add(LoginDoneBtn);
        steps.Children.Add(LoginPanel);

        Panel1 = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        Panel1.Children.Add(MakeHeader("1. 목록 선택"));
        ItemCountText = MakeText("0개");
        ItemSelText = MakeText("-");
        ItemSelText.Foreground = Brushes.Gray;
        Panel1.Children.Add(ItemCountText);
        Panel1.Children.Add(ItemSelText);
        Panel1.Children.Add(MakeButton("다시 선택", OnReselectItems));
        ManualAiStatusText = MakeText();
        Panel1.Children.Add(ManualAiStatusText);
        SuggestedColumnsPanel = new StackPanel { Visibility = Visibility.Collapsed };
        SuggestedColumnsList = new ItemsControl();
        SuggestedColumnsPanel.Children.Add(SuggestedColumnsList);
        Panel1.Children.Add(SuggestedColumnsPanel);
        steps.Children.Add(Panel1);

        Panel2 = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        Panel2.Children.Add(MakeHeader("2. 페이지 넘김"));
        PageNone = new RadioButton { Content = "없음", Margin = new Thickness(0, 2, 0, 2) };
        PageNone.Checked += OnPageRadio;
        Panel2.Children.Add(PageNone);
        PageUrl = new RadioButton { Content = "주소 규칙", Margin = new Thickness(0, 2, 0, 2) };
        PageUrl.Checked += OnPageRadio;
        Panel2.Children.Add(PageUrl);
        UrlPatternBox = new StackPanel { Margin = new Thickness(18, 0, 0, 4) };
        UrlStepHint = MakeText();
        PaginationStatusText = MakeText();
        UrlPatternText = new TextBox { Margin = new Thickness(0, 2, 0, 2) };
        UrlPatternBox.Children.Add(UrlStepHint);
        UrlPatternBox.Children.Add(PaginationStatusText);
        UrlPatternBox.Children.Add(UrlPatternText);
        UrlPatternBox.Children.Add(MakeButton("현재 페이지를 기준으로 저장", OnSavePaginationBaseline));
        UrlPatternBox.Children.Add(MakeButton("주소 규칙 자동으로 찾기", OnAutoDerivePaginationUrl));
        Panel2.Children.Add(UrlPatternBox);
        PageNext = new RadioButton { Content = "다음 버튼", Margin = new Thickness(0, 2, 0, 2) };
        PageNext.Checked += OnPageRadio;
        Panel2.Children.Add(PageNext);
        NextActionPanel = new StackPanel { Margin = new Thickness(18, 0, 0, 4) };
        NextTeachIntroText = MakeText();
        TeachNextBtn = MakeButton("다음 버튼 알려주기", OnTeachNext);
        NextLearnedTitle = MakeHeader("");
        NextLearnedText = MakeText();
        ReteachNextBtn = MakeButton("다시 알려주기", OnReteachNext);
        NextLearnedBanner = MakeBanner(NextLearnedTitle, NextLearnedText, ReteachNextBtn);
        NextActionPanel.Children.Add(NextTeachIntroText);
        NextActionPanel.Children.Add(TeachNextBtn);
        NextActionPanel.Children.Add(NextLearnedBanner);
        Panel2.Children.Add(NextActionPanel);
        PageInfinite = new RadioButton { Content = "무한 스크롤", Margin = new Thickness(0, 2, 0, 2) };
        PageInfinite.Checked += OnPageRadio;
        Panel2.Children.Add(PageInfinite);
        steps.Children.Add(Panel2);

        Panel3 = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        Panel3.Children.Add(MakeHeader("3. 열"));
        Panel3.Children.Add(MakeButton("열 추가", OnAddColumn));
        ColumnsList = new ItemsControl { ItemTemplate = ColumnRowTemplate(OnRemoveColumn, OnRenameColumn) };
        Panel3.Children.Add(ColumnsList);
        EmptyColumnsHint = MakeText();
        EmptyColumnsHint.Foreground = Brushes.Gray;
        Panel3.Children.Add(EmptyColumnsHint);
        steps.Children.Add(Panel3);

        Panel4 = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        Panel4.Children.Add(MakeHeader("4. 상세 페이지"));
        DetailToggle = new CheckBox { Content = "상세 페이지도 수집", Margin = new Thickness(0, 2, 0, 2) };
        DetailToggle.Checked += OnDetailToggle;
        DetailToggle.Unchecked += OnDetailToggle;
        Panel4.Children.Add(DetailToggle);
        DetailBlock = new StackPanel { Margin = new Thickness(18, 0, 0, 4), Visibility = Visibility.Collapsed };
        TeachDetailLinkBtn = MakeButton("상세 링크 알려주기", OnTeachDetailLink);
        DetailLinkLearnedTitle = MakeHeader("");
        DetailLinkLearnedText = MakeText();
        ReteachDetailLinkBtn = MakeButton("다시 알려주기", OnReteachDetailLink);
        DetailLinkLearnedBanner = MakeBanner(DetailLinkLearnedTitle, DetailLinkLearnedText, ReteachDetailLinkBtn);
        OpenDetailBtn = MakeButton("상세 페이지 열기", OnOpenDetail);
        ManualDetailAiStatusText = MakeText();
        DetailColumnsList = new ItemsControl { ItemTemplate = ColumnRowTemplate(OnRemoveDetailColumn, OnRenameDetailColumn) };
        BackToListBtn = MakeButton("목록으로 돌아가기", OnBackToList);
        DetailBlock.Children.Add(TeachDetailLinkBtn);
        DetailBlock.Children.Add(DetailLinkLearnedBanner);
        DetailLinkAdvisoryText = MakeText();
        DetailLinkAdvisoryText.Visibility = Visibility.Collapsed;
        DetailBlock.Children.Add(DetailLinkAdvisoryText);
        DetailBlock.Children.Add(OpenDetailBtn);
        DetailBlock.Children.Add(ManualDetailAiStatusText);
        DetailBlock.Children.Add(DetailColumnsList);
        DetailBlock.Children.Add(BackToListBtn);
        Panel4.Children.Add(DetailBlock);
        steps.Children.Add(Panel4);

        Panel5 = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        Panel5.Children.Add(MakeHeader("5. 실행"));
        MaxPagesInput = new TextBox { Width = 80 };
        Panel5.Children.Add(MakeLabeledRow("최대 페이지", MaxPagesInput));
        PageDelayInput = new TextBox { Width = 80 };
        PageDelayInput.TextChanged += OnPageDelayInputChanged;
        Panel5.Children.Add(MakeLabeledRow("페이지 간격(초)", PageDelayInput));
        PageDelayHintText = MakeText();
        PageDelayHintText.Foreground = Brushes.Gray;
        Panel5.Children.Add(PageDelayHintText);
        StartCrawlBtn = MakeButton("실행하기", OnStartCrawl);
        Panel5.Children.Add(StartCrawlBtn);
        var runButtons = new StackPanel { Orientation = Orientation.Horizontal };
        PauseCrawlBtn = MakeButton("일시정지", OnPauseCrawl);
        StopCrawlBtn = MakeButton("중지", OnStopCrawl);
        runButtons.Children.Add(PauseCrawlBtn);
        runButtons.Children.Add(StopCrawlBtn);
        Panel5.Children.Add(runButtons);
        CrawlStatusText = MakeText();
        CrawlProgressBar = new ProgressBar { Height = 8, Margin = new Thickness(0, 4, 0, 4) };
        CrawlDetailText = MakeText();
        UseResultsBtn = MakeButton("결과 사용하기", OnUseResults);
        Panel5.Children.Add(CrawlStatusText);
        Panel5.Children.Add(CrawlProgressBar);
        Panel5.Children.Add(CrawlDetailText);
        CrawlAdvisoryText = MakeText();
        Panel5.Children.Add(CrawlAdvisoryText);
        Panel5.Children.Add(UseResultsBtn);
        steps.Children.Add(Panel5);

        side.Children.Add(new ScrollViewer { Content = steps, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        root.Children.Add(side);

        AiBusyTitle = new TextBlock { FontWeight = FontWeights.Bold, FontSize = 16, TextAlignment = TextAlignment.Center };
        AiBusyText = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        var busyContent = new StackPanel();
        busyContent.Children.Add(AiBusyTitle);
        busyContent.Children.Add(AiBusyText);
        AiBusyOverlay = new Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)),
            Visibility = Visibility.Collapsed
        };
        AiBusyOverlay.Children.Add(new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(24),
            MaxWidth = 360,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = busyContent
        });
        Grid.SetColumnSpan(AiBusyOverlay, 2);
        root.Children.Add(AiBusyOverlay);

        Content = root;
    }

    /// <summary>
    /// Every button gets the same margin and padding and is subscribed to its handler here, so
    /// callers never attach Click themselves; content is an object so glyphs and text both work.
    /// </summary>
    private static Button MakeButton(object content, RoutedEventHandler onClick)
    {
        var button = new Button { Content = content, Margin = new Thickness(2), Padding = new Thickness(8, 3, 8, 3) };
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// The default empty text lets status lines be created blank and filled in later by other code.
    /// </summary>
    private static TextBlock MakeText(string text = "")
        => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };

    private static TextBlock MakeHeader(string text)
        => new() { Text = text, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) };

    /// <summary>
    /// Stacks title, text and action button inside a green-bordered box that starts Collapsed, so
    /// it stays hidden until other code changes its Visibility.
    /// </summary>
    private static Border MakeBanner(TextBlock title, TextBlock text, Button action)
    {
        var content = new StackPanel();
        content.Children.Add(title);
        content.Children.Add(text);
        content.Children.Add(action);
        return new Border
        {
            BorderBrush = Brushes.SeaGreen,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 4, 0, 4),
            Visibility = Visibility.Collapsed,
            Child = content
        };
    }

    /// <summary>
    /// The caption is docked left at a fixed 120 width so the inputs of stacked rows line up; the
    /// input is added last and takes the remaining space.
    /// </summary>
    private static DockPanel MakeLabeledRow(string label, UIElement input)
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var caption = new TextBlock { Text = label, Width = 120, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(caption, Dock.Left);
        row.Children.Add(caption);
        row.Children.Add(input);
        return row;
    }

    /// <summary>
    /// Builds the template for step indicators: a 22×22 border whose corner radius of 11 (half the
    /// size) makes it a circle, holding the number, followed by the label. Each binding uses nameof
    /// on StepDot, so renaming a property keeps the template in step, and the colors all come from
    /// the item rather than the template.
    /// </summary>
    private static DataTemplate StepDotTemplate()
    {
        var number = new FrameworkElementFactory(typeof(TextBlock));
        number.SetBinding(TextBlock.TextProperty, new Binding(nameof(StepDot.Number)));
        number.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(StepDot.DotFg)));
        number.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        number.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var dot = new FrameworkElementFactory(typeof(Border));
        dot.SetValue(FrameworkElement.WidthProperty, 22.0);
        dot.SetValue(FrameworkElement.HeightProperty, 22.0);
        dot.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
        dot.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        dot.SetBinding(Border.BackgroundProperty, new Binding(nameof(StepDot.DotBg)));
        dot.SetBinding(Border.BorderBrushProperty, new Binding(nameof(StepDot.DotBorder)));
        dot.AppendChild(number);

        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new Binding(nameof(StepDot.Label)));
        label.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(StepDot.TextFg)));
        label.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 10, 0));
        label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var item = new FrameworkElementFactory(typeof(StackPanel));
        item.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        item.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 2));
        item.AppendChild(dot);
        item.AppendChild(label);
        return new DataTemplate(typeof(StepDot)) { VisualTree = item };
    }

    /// <summary>
    /// The remove and rename buttons bind Tag to the whole item (a Binding with no path), so a
    /// click handler can read the ColumnRow back from the sender's Tag. Right-docked children stack
    /// inward in order, so remove ends up outermost; the name and selector block comes last and
    /// fills the rest. The same layout serves both column lists, with only the handlers differing.
    /// </summary>
    private static DataTemplate ColumnRowTemplate(RoutedEventHandler onRemove, RoutedEventHandler onRename)
    {
        var remove = new FrameworkElementFactory(typeof(Button));
        remove.SetValue(DockPanel.DockProperty, Dock.Right);
        remove.SetValue(ContentControl.ContentProperty, "삭제");
        remove.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 0, 0));
        remove.SetBinding(FrameworkElement.TagProperty, new Binding());
        remove.AddHandler(ButtonBase.ClickEvent, onRemove);

        var rename = new FrameworkElementFactory(typeof(Button));
        rename.SetValue(DockPanel.DockProperty, Dock.Right);
        rename.SetValue(ContentControl.ContentProperty, "이름");
        rename.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 0, 0));
        rename.SetBinding(FrameworkElement.TagProperty, new Binding());
        rename.AddHandler(ButtonBase.ClickEvent, onRename);

        var index = new FrameworkElementFactory(typeof(TextBlock));
        index.SetValue(DockPanel.DockProperty, Dock.Left);
        index.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        index.SetBinding(TextBlock.TextProperty, new Binding(nameof(ColumnRow.Index)));

        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(ColumnRow.Name)));

        var selector = new FrameworkElementFactory(typeof(TextBlock));
        selector.SetValue(TextBlock.ForegroundProperty, Brushes.Gray);
        selector.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        selector.SetBinding(TextBlock.TextProperty, new Binding(nameof(ColumnRow.Selector)));

        var texts = new FrameworkElementFactory(typeof(StackPanel));
        texts.AppendChild(name);
        texts.AppendChild(selector);

        var row = new FrameworkElementFactory(typeof(DockPanel));
        row.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 2));
        row.AppendChild(remove);
        row.AppendChild(rename);
        row.AppendChild(index);
        row.AppendChild(texts);
        return new DataTemplate(typeof(ColumnRow)) { VisualTree = row };
    }

    /// <summary>
    /// The script works on a clone, so the live page is untouched, and it drops scripts, styles,
    /// frames and similar nodes, every on* and style attribute, and cuts longer attribute values to
    /// 1024 characters. ExecuteScriptAsync returns a JSON-encoded string, hence the Deserialize.
    /// The result is then cut to maxChars: with maxChars 50000 and 80000 characters of HTML, the
    /// first 50000 are kept. A missing web view, an empty result or any exception yields null, and
    /// a negative maxChars throws inside the slice and also ends as null.
    /// </summary>
    private async Task<string?> TryGetCleanedPageHtmlAsync(int maxChars)
    {
        if (Browser.CoreWebView2 == null)
        {
            return null;
        }

        try
        {
            var json = await Browser.CoreWebView2
                .ExecuteScriptAsync(
                    @"(function(){
                try {
                    const clone = document.documentElement.cloneNode(true);
                    const drop = clone.querySelectorAll('script,style,noscript,iframe,svg,canvas,template,link[rel=stylesheet]');
                    drop.forEach(n => n.remove());
                    clone.querySelectorAll('*').forEach(el => {
                        try {
                            for (const a of Array.from(el.attributes)) {
                                if (a.name.startsWith('on') || a.name === 'style') el.removeAttribute(a.name);
                                else if (a.value && a.value.length > 1024) el.setAttribute(a.name, a.value.slice(0, 1024));
                            }
                        } catch (_) {}
                    });
                    return clone.outerHTML || '';
                } catch (e) { return ''; }
            })()")
                .ConfigureAwait(true);
            var html = JsonSerializer.Deserialize<string>(json);
            if (string.IsNullOrEmpty(html))
            {
                return null;
            }

            return html.Length <= maxChars ? html : html[..maxChars];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the title decoded from JSON; a page without a title gives an empty string, while
    /// only a missing web view or an exception gives null.
    /// </summary>
    private async Task<string?> TryGetPageTitleAsync()
    {
        if (Browser.CoreWebView2 == null)
        {
            return null;
        }

        try
        {
            var json = await Browser.CoreWebView2.ExecuteScriptAsync("document.title || ''").ConfigureAwait(true);
            return JsonSerializer.Deserialize<string>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Walks the listed element types in document order, keeps only those with a non-zero on-screen
    /// box, collapses whitespace, and keeps texts of 2 to 299 characters that were not seen before,
    /// stopping at 200. A container and its child both qualify when their texts differ, so
    /// overlapping text can appear.
    /// </summary>
    private async Task<List<string>> TryGetVisibleTextBlocksAsync()
    {
        if (Browser.CoreWebView2 == null)
        {
            return new List<string>();
        }

        try
        {
            var json = await Browser.CoreWebView2
                .ExecuteScriptAsync(
                    @"(function(){
                const out = [];
                const seen = new Set();
                const nodes = document.querySelectorAll('p,h1,h2,h3,h4,li,span,div,td,th,a');
                for (const n of nodes) {
                    const r = n.getBoundingClientRect && n.getBoundingClientRect();
                    if (!r || r.width <= 0 || r.height <= 0) continue;
                    const t = (n.innerText || n.textContent || '').replace(/\s+/g, ' ').trim();
                    if (t.length <= 1 || t.length >= 300 || seen.has(t)) continue;
                    seen.add(t);
                    out.push(t);
                    if (out.length >= 200) break;
                }
                return out;
            })()")
                .ConfigureAwait(true);
            return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Collects the raw href attribute as written in the page, so relative links stay relative and
    /// need MakeAbsolute later; javascript: links are skipped regardless of case, empty link text
    /// and missing rel become null, and collection stops at 200 entries.
    /// </summary>
    private async Task<List<LinkCandidate>> TryGetLinkCandidatesAsync()
    {
        if (Browser.CoreWebView2 == null)
        {
            return new List<LinkCandidate>();
        }

        try
        {
            var json = await Browser.CoreWebView2
                .ExecuteScriptAsync(
                    @"(function(){
                const out = [];
                for (const a of document.querySelectorAll('a[href]')) {
                    const href = a.getAttribute('href') || '';
                    if (!href || /^javascript:/i.test(href)) continue;
                    out.push({
                        href: href,
                        text: (a.innerText || a.textContent || '').replace(/\s+/g, ' ').trim() || null,
                        rel: a.getAttribute('rel') || null
                    });
                    if (out.length >= 200) break;
                }
                return out;
            })()")
                .ConfigureAwait(true);
            return JsonSerializer.Deserialize<List<LinkCandidate>>(json) ?? new List<LinkCandidate>();
        }
        catch
        {
            return new List<LinkCandidate>();
        }
    }

    /// <summary>
    /// Reads a script result as a boolean, giving false for anything but a true value: " TRUE "
    /// trims to true, "1" parses as a JSON number and yields false, a quoted "true" is a JSON
    /// string and yields false, and unparsable text is caught and yields false.
    /// </summary>
    private static bool ParseWebViewScriptBoolean(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var t = raw.Trim();
        if (t.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (t.Equals("false", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(t);
            if (doc.RootElement.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (doc.RootElement.ValueKind == JsonValueKind.False)
            {
                return false;
            }
        }
        catch (JsonException)
        {
        }

        return false;
    }

    /// <summary>
    /// An href that is already absolute is returned normalized; otherwise it is resolved against
    /// baseUrl, so "?page=3" keeps the base path and replaces only the query. baseUrl must itself
    /// parse as an absolute URI, because the Uri constructor throws otherwise, and an href that
    /// still cannot be combined comes back unchanged.
    /// </summary>
    private static string MakeAbsolute(string href, string baseUrl)
    {
        if (Uri.TryCreate(href, UriKind.Absolute, out var abs))
        {
            return abs.AbsoluteUri;
        }

        if (Uri.TryCreate(new Uri(baseUrl), href, out var rel))
        {
            return rel.AbsoluteUri;
        }

        return href;
    }

    /// <summary>
    /// Unlike MakeAbsolute, a blank target or a current URL that cannot serve as a base yields null
    /// instead of throwing or echoing the input, and the result uses ToString, the unescaped form,
    /// rather than AbsoluteUri.
    /// </summary>
    private static string? ResolvePaginationUrl(string currentPageUrl, string? target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return null;
        }

        target = target.Trim();
        if (Uri.TryCreate(target, UriKind.Absolute, out var abs))
        {
            return abs.ToString();
        }

        try
        {
            return new Uri(new Uri(currentPageUrl), target).ToString();
        }
        catch (UriFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Item type rendered by ColumnRowTemplate, which shows Index, Name and Selector; Source starts
    /// as "text" and Attribute may stay null.
    /// </summary>
    public sealed class ColumnRow
    {
        public string Name { get; set; } = "";
        public string Selector { get; set; } = "";
        public string? Attribute { get; set; }
        public string Source { get; set; } = "text";
        public int Index { get; set; }
    }

    /// <summary>
    /// Display data for one step indicator; the brushes default to a transparent dot and border
    /// with white text until the caller sets them.
    /// </summary>
    public sealed class StepDot
    {
        public string Number { get; set; } = "";
        public string Label { get; set; } = "";
        public Brush DotBg { get; set; } = Brushes.Transparent;
        public Brush DotFg { get; set; } = Brushes.White;
        public Brush DotBorder { get; set; } = Brushes.Transparent;
        public Brush TextFg { get; set; } = Brushes.White;
    }

    private sealed record LiveFieldValidation(List<FieldRule> Fields, int PaintedCount);

    /// <summary>
    /// Create the waiter before starting a navigation so the event cannot fire before the
    /// subscription exists. Completion finishes true on the first NavigationCompleted, whatever
    /// that navigation's outcome, or false when the waiter is disposed first or gets no web view;
    /// TrySetResult lets whichever happens first win.
    /// </summary>
    private sealed class NavigationWaiter : IDisposable
    {
        private readonly Microsoft.Web.WebView2.Core.CoreWebView2 _cw;
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting Completion from running inline inside
        /// the event handler or inside Dispose.
        /// </summary>
        private readonly TaskCompletionSource<bool> _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs>? _handler;
        public Task Completion => _tcs.Task;

        public NavigationWaiter(Microsoft.Web.WebView2.Core.CoreWebView2 cw)
        {
            _cw = cw;
            if (_cw == null)
            {
                _tcs.TrySetResult(false);
                return;
            }

            // The handler removes itself once it fires, so each waiter reacts to exactly one
            // navigation.
            _handler = (_, __) =>
            {
                _tcs.TrySetResult(true);
                if (_cw != null && _handler != null)
                {
                    _cw.NavigationCompleted -= _handler;
                }
            };
            _cw.NavigationCompleted += _handler;
        }

        /// <summary>
        /// Unsubscribes even when no navigation happened and releases any awaiter with false;
        /// repeat calls are harmless because TrySetResult ignores a task that is already complete.
        /// </summary>
        public void Dispose()
        {
            if (_cw != null && _handler != null)
            {
                try { _cw.NavigationCompleted -= _handler; } catch { }
            }

            _tcs.TrySetResult(false);
        }
    }
}
