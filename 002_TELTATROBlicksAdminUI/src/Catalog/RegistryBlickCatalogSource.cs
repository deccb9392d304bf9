using TELTATRO.Blicks.Contracts.Registry.Catalog;

namespace TELTATRO.Blicks.Admin.UI.Catalog;

/// <summary>
/// Catalog source backed by the
/// <see cref="Registry.IBlickRegistryReadClient"/>, reachable through the
/// same <see cref="IBlickCatalogSource"/> abstraction the folder source
/// implements, so the two stay interchangeable behind it.
/// </summary>
public sealed class RegistryBlickCatalogSource : IBlickCatalogSource
{
    private readonly Registry.IBlickRegistryReadClient _registryClient;

    public RegistryBlickCatalogSource(Registry.IBlickRegistryReadClient registryClient)
    {
        _registryClient = registryClient;
    }

    public string Origin => "the registry";

    public IReadOnlyList<string> Limitations => [];

    public string UnreachableMessage(string reason) =>
        $"Registry unreachable{(reason is null ? "" : $" ({reason})")} — showing configured selection only; version list and pre-flight unavailable.";

    public string EmptyCatalogMessage => "No Blicks are published in the registry.";

    public Task<Registry.BlickLookupResult> Blick(string blickID, CancellationToken cancellationToken = default)
        => _registryClient.Blick(blickID, cancellationToken);

    public Task<Registry.CatalogListing> AllBlicks(CancellationToken cancellationToken = default)
        => _registryClient.AllBlicks(cancellationToken);
}
