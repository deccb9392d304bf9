using TELTATRO.Blicks.Admin.UI.Registry;

namespace TELTATRO.Blicks.Admin.UI.Catalog;

/// <summary>
/// Where the page's catalog comes from: the registry or a package folder. Each says in its own
/// words what it cannot tell and why it shows nothing.
/// </summary>
public interface IBlickCatalogSource
{
    /// <summary>The catalog's origin, as the page names it.</summary>
    string Origin { get; }

    /// <summary>What this source cannot tell compared with the registry; empty when nothing.</summary>
    IReadOnlyList<string> Limitations { get; }

    /// <summary>The page's message when the catalog could not be read, with the reason if known.</summary>
    string UnreachableMessage(string? reason);

    /// <summary>The page's message when the catalog was read and holds no Blick.</summary>
    string EmptyCatalogMessage { get; }

    Task<BlickLookupResult> Blick(string blickID, CancellationToken cancellationToken = default);

    Task<CatalogListing> AllBlicks(CancellationToken cancellationToken = default);
}
