/*
 * Defines data holders for manual selection and result preview. A selection records the item
 * selector, its columns, preview rows and pagination settings. Preview rows map column keys to
 * cell text.
 */
using System.Collections.Generic;

namespace VallaTec.App.ViewModels;

public sealed partial class PreviewColumn : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public string Name { get; set; } = string.Empty;
    public string StorageKey { get; set; } = string.Empty;
    public string Selector { get; set; } = string.Empty;
    public string? Attribute { get; set; }
    public string Source { get; set; } = "list";

    /// <summary>
    /// Only IsEnabled is generated as a change-notifying property, so toggling a column updates
    /// bound views. The other properties raise no notifications.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isEnabled = true;
}

public sealed class PreviewRow
{
    /// <summary>
    /// Keys are compared ordinally, so lookups are case-sensitive.
    /// </summary>
    public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);
}

public sealed class ManualColumn
{
    public string Name { get; set; } = string.Empty;
    public string Selector { get; set; } = string.Empty;
    public int Index { get; set; }
    public string? Attribute { get; set; }
    public string Source { get; set; } = "list";
}

public sealed class ManualSelection
{
    public string ItemSelector { get; set; } = string.Empty;
    public List<ManualColumn> Columns { get; set; } = [];
    public List<Dictionary<string, string>> PreviewRows { get; set; } = [];
    public int ItemCount { get; set; }
    /// <summary>
    /// Starts as none, meaning no pagination has been chosen.
    /// </summary>
    public string PaginationMode { get; set; } = "none";
    public string? DetailLinkSelector { get; set; }
    public string? NextSelector { get; set; }
    public string? UrlPattern { get; set; }
    public int PagesCrawled { get; set; }
}
