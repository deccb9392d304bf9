namespace TELTATRO.Blicks.Contracts.Registry.Classification;

/// <summary>Reads what a Blick's group says about it.</summary>
public static class BlickGroups
{
    /// <summary>The group of the B3 platform's own Blicks.</summary>
    private const string B3Platform = "B3";

    /// <summary>True for the B3 platform's group and the groups nested under it ("B3.Admin").</summary>
    public static bool IsB3Platform(string? group) =>
        string.Equals(group, B3Platform, StringComparison.OrdinalIgnoreCase)
        || (group?.StartsWith(B3Platform + ".", StringComparison.OrdinalIgnoreCase) ?? false);
}
