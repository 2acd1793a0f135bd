/*
 * Scores a rule set against a live Playwright page. It counts the elements matched by the item
 * container selector, then tests each field selector inside the first match only. The result is a
 * row count plus a container flag and a majority flag.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Playwright;
using VallaTec.Ai;
using VallaTec.Session;

namespace VallaTec.Core;

public sealed class SelectorValidator
{
    public async Task<ValidationResult> ValidateAsync(IPage page, AnalyzeResponse rules)
    {
        // A null or empty container selector yields zero rows with both flags false.
        if (string.IsNullOrEmpty(rules.ItemContainerSelector))
        {
            return new ValidationResult(0, false, false);
        }

        var container = page.Locator(rules.ItemContainerSelector);
        int count;
        try
        {
            count = await container.CountAsync().ConfigureAwait(false);
        }
        catch (PlaywrightException)
        {
            return new ValidationResult(0, false, false);
        }

        if (count == 0)
        {
            return new ValidationResult(0, false, false);
        }
        if (rules.Fields.Count == 0)
        {
            // With no fields there is nothing to vote on, so the majority flag stays false.
            return new ValidationResult(count, true, false);
        }

        var first = container.First;
        var hits = 0;
        foreach (var f in rules.Fields)
        {
            try
            {
                if (await first.Locator(f.Selector).CountAsync().ConfigureAwait(false) > 0)
                {
                    hits++;
                }
            }
            catch (PlaywrightException)
            {
            }
        }
        // This is a strict majority through integer division: 5 fields gives 5/2 = 2, so 3 hits
        // are needed, and 4 fields also needs 3.
        var majority = hits > rules.Fields.Count / 2;
        return new ValidationResult(count, true, majority);
    }

    public sealed record ValidationResult(int RowCount, bool ItemContainerOk, bool MajorityFieldsHit);
}
