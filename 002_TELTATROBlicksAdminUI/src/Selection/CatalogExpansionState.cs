namespace TELTATRO.Blicks.Admin.UI.Selection;

/// <summary>
/// Round-trips the set of Blick ids expanded in the catalog through the single <c>expand</c>
/// value — URI-escaped ids joined by semicolons, decoded up to a cap of 100 ids.
/// </summary>
internal static class CatalogExpansionState
{
    /// <summary>The cardinality cap on one request's expanded set.</summary>
    public const int MaxEntries = 100;

    public static string Encode(IEnumerable<string> blickIDs) => string.Join(';', blickIDs.Select(Uri.EscapeDataString));

    public static HashSet<string> Decode(string? encoded)
    {
        HashSet<string> expanded = new(StringComparer.OrdinalIgnoreCase);
        foreach (string blickID in (encoded ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString))
        {
            if (expanded.Count >= MaxEntries) break;
            if (!string.IsNullOrWhiteSpace(blickID)) expanded.Add(blickID);
        }
        return expanded;
    }
}
