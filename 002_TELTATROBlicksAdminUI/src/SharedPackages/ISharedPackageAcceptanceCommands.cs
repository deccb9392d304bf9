using TELTATRO.Blicks.Resolver.Manifest;

namespace TELTATRO.Blicks.Admin.UI.SharedPackages;

/// <summary>The host's write side for the shared packages an operator accepts on the page.</summary>
public interface ISharedPackageAcceptanceCommands
{
    /// <summary>Raises the Shell's shared platform to <paramref name="packages"/>.</summary>
    Task<SharedPackageAcceptanceResult> Accept(IReadOnlyList<ResolvedSharedPackage> packages, CancellationToken cancellationToken = default);
}
