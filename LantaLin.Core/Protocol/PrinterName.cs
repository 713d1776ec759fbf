namespace LantaLin.Core.Protocol;

/// <summary>
/// The names the printer advertises under; a scanned name
/// matches when it starts with one of the prefixes.
/// </summary>
public static class PrinterName
{
    /// <summary>
    /// Prefixes are matched, and shown by Looking, in this order.
    /// </summary>
    public static readonly IReadOnlyList<string> Prefixes = ["MXW-", "MXW01"];

    /// <summary>
    /// Ordinal matching is case-sensitive, so "MXW01-A" matches and "mxw01-A" does not.
    /// </summary>
    public static bool Matches(string name) =>
        Prefixes.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>
    /// What a client waiting for the printer shows: every
    /// prefix followed by an ellipsis.
    /// </summary>
    public static string Looking => string.Join(" or ", Prefixes.Select(prefix => prefix + "…"));
}
