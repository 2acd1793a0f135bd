/*
 * Holds the fallback delay between page loads: one second.
 */
namespace VallaTec.Core;

public static class CrawlPaceDefaults
{
    public const double DefaultPageDelaySeconds = 1.0;
}
