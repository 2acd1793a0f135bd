/*
 * Defines the JSON contract for page analysis, with snake_case names fixed by JsonPropertyName for
 * System.Text.Json. AnalyzeRequest carries evidence gathered from a page: cleaned DOM, visible
 * text, link and repeated-node candidates, and metadata. AnalyzeResponse returns an extraction
 * plan: a container selector, field rules, pagination, a detail-page strategy, confidence and
 * reason. Lists and nested objects start as empty instances, so JSON that omits them deserializes
 * to empty values rather than null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VallaTec.Ai;

/// <summary>
/// Describes one selector that matched repeated elements, with the text and HTML samples taken from
/// them.
/// </summary>
public sealed class RepeatedNode
{
    [JsonPropertyName("selector")]
    public string Selector { get; set; } = string.Empty;

    [JsonPropertyName("sample_count")]
    public int SampleCount { get; set; }

    [JsonPropertyName("sample_text")]
    public List<string> SampleText { get; set; } = new();

    [JsonPropertyName("sample_html")]
    public List<string> SampleHtml { get; set; } = new();
}

public sealed class AnalyzeRequest
{
    /// <summary>
    /// Holds "list" whenever the incoming JSON leaves the property out.
    /// </summary>
    [JsonPropertyName("analysis_mode")]
    public string AnalysisMode { get; set; } = "list";

    /// <summary>
    /// Nullable, so a request may carry no hint at all.
    /// </summary>
    [JsonPropertyName("user_hint")]
    public string? UserHint { get; set; }

    /// <summary>Free-text what to crawl on this site (e.g. 제목, 가격, 이미지).</summary>
    [JsonPropertyName("user_extraction_goal")]
    public string? UserExtractionGoal { get; set; }

    [JsonPropertyName("cleaned_dom")]
    public string CleanedDom { get; set; } = string.Empty;

    [JsonPropertyName("visible_text_blocks")]
    public List<string> VisibleTextBlocks { get; set; } = new();

    [JsonPropertyName("link_candidates")]
    public List<LinkCandidate> LinkCandidates { get; set; } = new();

    [JsonPropertyName("repeated_node_candidates")]
    public List<RepeatedNode> RepeatedNodeCandidates { get; set; } = new();

    [JsonPropertyName("page_metadata")]
    public PageMetadata PageMetadata { get; set; } = new();
}

/// <summary>
/// Names one value to extract and the selector that finds it; Attribute and Transform are nullable,
/// so a rule may leave either unset.
/// </summary>
public sealed class FieldRule
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("selector")]
    public string Selector { get; set; } = string.Empty;

    [JsonPropertyName("attribute")]
    public string? Attribute { get; set; }

    [JsonPropertyName("transform")]
    public string? Transform { get; set; }

    [JsonPropertyName("optional")]
    public bool Optional { get; set; }
}

/// <summary>
/// Kind falls back to "none" when absent, and every other member is nullable, so JSON needs only
/// the members that matter for its kind.
/// </summary>
public sealed class PaginationStrategy
{
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "none";

    [JsonPropertyName("next_selector")]
    public string? NextSelector { get; set; }

    [JsonPropertyName("url_template")]
    public string? UrlTemplate { get; set; }

    [JsonPropertyName("page_param")]
    public string? PageParam { get; set; }

    /// <summary>
    /// Nullable, so an absent limit stays distinct from an explicit 0.
    /// </summary>
    [JsonPropertyName("max_pages")]
    public int? MaxPages { get; set; }

    [JsonPropertyName("scroll_pause_ms")]
    public int? ScrollPauseMs { get; set; }
}

/// <summary>
/// PageType reads "unknown" and Confidence 0 unless the JSON supplies them.
/// </summary>
public sealed class AnalyzeResponse
{
    [JsonPropertyName("page_type")]
    public string PageType { get; set; } = "unknown";

    [JsonPropertyName("item_container_selector")]
    public string? ItemContainerSelector { get; set; }

    [JsonPropertyName("fields")]
    public List<FieldRule> Fields { get; set; } = new();

    [JsonPropertyName("pagination")]
    public PaginationStrategy Pagination { get; set; } = new();

    [JsonPropertyName("detail_page")]
    public DetailPageStrategy DetailPage { get; set; } = new();

    /// <summary>
    /// Kept as an unparsed JsonElement so any JSON shape is accepted; null when the property is
    /// missing.
    /// </summary>
    [JsonPropertyName("wait_policy")]
    public JsonElement? WaitPolicy { get; set; }

    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = string.Empty;

    [JsonPropertyName("raw_model")]
    public string RawModel { get; set; } = string.Empty;
}

/// <summary>
/// Enabled is false by default, so a response that omits this object has detail-page handling
/// turned off.
/// </summary>
public sealed class DetailPageStrategy
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("link_selector")]
    public string? LinkSelector { get; set; }

    [JsonPropertyName("fields")]
    public List<FieldRule> Fields { get; set; } = new();
}

public sealed class LinkCandidate
{
    [JsonPropertyName("href")]
    public string Href { get; set; } = string.Empty;

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("rel")]
    public string? Rel { get; set; }
}

public sealed class PageMetadata
{
    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("final_url")]
    public string? FinalUrl { get; set; }
}
