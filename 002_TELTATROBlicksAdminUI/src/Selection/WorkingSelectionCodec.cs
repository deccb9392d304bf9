using System;
using System.Collections.Generic;
using System.Linq;

namespace TELTATRO.Blicks.Admin.UI.Selection;

/// <summary>
/// Round-trips the (identity, version) working-selection list through a single string argument —
/// one semicolon-joined, <c>|</c>-versioned, URI-escaped set, decoded up to a cap of 100 entries.
/// </summary>
public static class WorkingSelectionCodec
{
    /// <summary>The cardinality cap on one transient selection request.</summary>
    public const int MaxEntries = 100;

    public static string Encode(IEnumerable<DesiredBlickSelectionEntry> entries) =>
        string.Join(';', entries.Select(entry =>
            Uri.EscapeDataString(entry.BlickID) + "|" + Uri.EscapeDataString(entry.Version)));

    public static List<DesiredBlickSelectionEntry> Decode(string? encoded)
    {
        List<DesiredBlickSelectionEntry> entries = [];
        if (string.IsNullOrWhiteSpace(encoded)) return entries;
        foreach (string pair in encoded.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            if (entries.Count >= MaxEntries) break;
            string[] parts = pair.Split('|', 2);
            if (parts.Length != 2) continue;
            string blickID = Uri.UnescapeDataString(parts[0]);
            string version = Uri.UnescapeDataString(parts[1]);
            if (string.IsNullOrWhiteSpace(blickID) || string.IsNullOrWhiteSpace(version)) continue;
            entries.Add(new DesiredBlickSelectionEntry(blickID, version));
        }
        return entries;
    }
}
