/*
 * Turns a PreflightResult into one pipe-separated string for display and back again. Closure rows
 * and direct dependency identifiers are not encoded, so a decoded result has them empty. Decode
 * returns null instead of throwing on blank or malformed input.
 */
namespace TELTATRO.Blicks.Admin.UI.Preflight;

/// <summary>
/// The preflight result's display codec — one encoded value carries the result's outcome, reason,
/// detail, mismatch rows and fixes.
/// </summary>
internal static class PreflightResultCodec
{
    /// <summary>Encodes the live fields: outcome, refusal reason, detail, mismatch rows,
    /// fixes.</summary>
    public static string Encode(PreflightResult result)
    {
        // Every value is percent-escaped, so a '|', ';' or ',' inside it cannot break the field
        // split. A null detail is written as empty.
        string detail = Uri.EscapeDataString(result.Detail ?? "");
        string mismatches = string.Join(';',
            result.Mismatches.Select(m => $"{Uri.EscapeDataString(m.PackageID)},{Uri.EscapeDataString(m.RequiredRange)},{Uri.EscapeDataString(m.ProvidedVersion)}"));
        string fixes = string.Join(';',
            (result.Fixes ?? Array.Empty<string>()).Select(Uri.EscapeDataString));
        // For example, a plain OK result encodes as "OK|None|||".
        return $"{result.Outcome}|{result.Reason}|{detail}|{mismatches}|{fixes}";
    }

    /// <summary>Withholds an unknown or malformed value as <c>null</c>.</summary>
    public static PreflightResult? Decode(string? encoded)
    {
        if (string.IsNullOrWhiteSpace(encoded))
        {
            return null;
        }
        // The limit of 5 keeps any extra '|' inside the last field instead of creating a sixth
        // field.
        string[] fields = encoded.Split('|', 5);
        if (fields.Length != 5
            || !Enum.TryParse(fields[0], out PreflightOutcome outcome)
            || !Enum.TryParse(fields[1], out PreflightRefusalReason reason))
        {
            return null;
        }
        // An empty detail decodes to null, so an empty-string detail does not survive a round
        // trip.
        string? detail = fields[2].Length == 0 ? null : Uri.UnescapeDataString(fields[2]);
        List<PreflightMismatch> mismatches = new();
        if (fields[3].Length > 0)
        {
            foreach (string row in fields[3].Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = row.Split(',', 3);
                // Rows without exactly three parts are skipped silently rather than failing the
                // decode.
                if (parts.Length == 3)
                {
                    mismatches.Add(new PreflightMismatch(Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts[1]), Uri.UnescapeDataString(parts[2])));
                }
            }
        }
        // Empty entries are dropped, so an empty fix line is lost on decode.
        List<string> fixes = fields[4].Length == 0
            ? new List<string>()
            : fields[4].Split(';', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
        return new PreflightResult(outcome, reason, mismatches, detail, fixes);
    }
}
