using TELTATRO.Blicks.Resolver.Packages;

namespace TELTATRO.Blicks.Resolver.Sources;

/// <summary>
/// One place Blick packages come from. BlickResolver asks its sources in order, so each source
/// answers only for itself: null when it does not have a match, an exception when it could not be
/// asked at all, which the resolver counts as a transport failure rather than as "not found".
/// </summary>
public abstract class BlickSource
{
    /// <summary>Where the packages come from, safe to log: no user info.</summary>
    public abstract string Origin { get; }

    /// <summary>Whether the source publishes a content hash for the packages it resolves.</summary>
    public abstract bool ProvidesContentHash { get; }

    /// <summary>
    /// Whether a package from a hash-publishing source must be refused when its hash is absent.
    /// </summary>
    public virtual bool RequireHashWhenAbsent => true;

    /// <summary>
    /// Picks the version <paramref name="versionConstraint"/> resolves to and makes its package
    /// available on disk (in <paramref name="cacheDirectory"/> when it has to be fetched).
    /// </summary>
    public abstract Task<ResolvedPackage?> Resolve(
        string packageID,
        string versionConstraint,
        bool allowPrerelease,
        bool allowCandidates,
        bool preferHighest,
        string cacheDirectory,
        CancellationToken cancellationToken);

    /// <summary>The package's own declared dependency edges.</summary>
    public abstract IReadOnlyList<PackageDependency> ReadDependencies(ResolvedPackage package);

    /// <summary>
    /// The version and dependency edges a constraint resolves to. A source that can answer from
    /// metadata alone overrides this; the base resolves the package and reads its edges.
    /// </summary>
    public virtual async Task<DependencyOnlyResolution?> ResolveDependenciesOnly(
        string packageID,
        string versionConstraint,
        bool allowPrerelease,
        bool allowCandidates,
        bool preferHighest,
        string cacheDirectory,
        CancellationToken cancellationToken)
    {
        ResolvedPackage? package = await Resolve(packageID, versionConstraint, allowPrerelease, allowCandidates, preferHighest, cacheDirectory, cancellationToken);
        return package is null ? null : new DependencyOnlyResolution(package.ID, package.Version, ReadDependencies(package));
    }

    /// <summary>Whether the source has a version that <paramref name="versionOrRange"/> resolves to.</summary>
    public async Task<bool> Exists(
        string packageID,
        string versionOrRange,
        bool allowPrerelease,
        bool allowCandidates,
        bool preferHighest,
        string cacheDirectory,
        CancellationToken cancellationToken)
        => await ResolveDependenciesOnly(packageID, versionOrRange, allowPrerelease, allowCandidates, preferHighest, cacheDirectory, cancellationToken) is not null;
}
