namespace VallaTec.Core;

/// <summary>
/// Storage keys of the result row cells: list column i is <c>__c{i}</c>, detail column j is <c>__d{j}</c>,
/// so two columns with the same display name never collide.
/// </summary>
public static class RowStorageKeys
{
    public static string ListColumn(int index) => "__c" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static string DetailColumn(int index) => "__d" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
