namespace TELTATRO.Blicks.Contracts.Registry.Classification;

/// <summary>Reads the value of a package's <c>blick-tags:</c> tag.</summary>
public static class BlickTags
{
    /// <summary>The comma-separated tags, trimmed, without empty or repeated ones.</summary>
    public static IReadOnlyList<string> Parse(string value) =>
        value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
