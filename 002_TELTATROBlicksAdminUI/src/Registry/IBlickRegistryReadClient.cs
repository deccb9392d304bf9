namespace TELTATRO.Blicks.Admin.UI.Registry;

/// <summary>The registry's read side as the Admin UI uses it; an outage is an answer, never an exception.</summary>
public interface IBlickRegistryReadClient
{
    /// <summary>One Blick's full catalog row, or why there is none.</summary>
    Task<BlickLookupResult> Blick(string blickID, CancellationToken cancellationToken = default);

    /// <summary>The whole catalog list, or why it could not be read.</summary>
    Task<CatalogListing> AllBlicks(CancellationToken cancellationToken = default);
}
