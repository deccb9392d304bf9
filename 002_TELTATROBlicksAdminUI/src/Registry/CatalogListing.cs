namespace TELTATRO.Blicks.Admin.UI.Registry;

using TELTATRO.Blicks.Contracts.Registry.Catalog;

/// <summary>
/// The catalogue-listing outcome of <see cref="IBlickRegistryReadClient.AllBlicks"/>. It tells a
/// reachable registry apart from an unreachable one, so that an unreachable registry marks its
/// listing as unverifiable instead of failing the page. Listing the catalogue is the one registry
/// call made by the always-up host app, not by a Blick's boot. An unreachable catalogue therefore
/// does not mean that a loaded Blick's own connectivity is impaired.
/// </summary>
public sealed record CatalogListing(
    IReadOnlyList<BlickSummary>? Blicks,
    string? UnreachableReason)
{
    /// <summary>A reachable outcome — even when the catalogue is genuinely empty.</summary>
    public static CatalogListing Reached(IReadOnlyList<BlickSummary> blicks) =>
        new(blicks, null);

    /// <summary>
    /// The catalogue could not be determined — the registry was unreachable or errored — distinct
    /// from a reachable, genuinely empty catalogue (<see cref="Reached"/> with an empty list).
    /// </summary>
    public static CatalogListing Unreachable(string? reason = null) => new(null, reason);
}
