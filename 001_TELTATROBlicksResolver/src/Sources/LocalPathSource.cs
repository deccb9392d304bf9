/*
 * Resolves packages from one directory without downloading anything. It scans for files named
 * id.version.nupkg, lets BlickVersionSelection choose among the parsed versions, and returns the
 * chosen file in place, with a hash from an optional .sha512 sidecar. When no nupkg version fits,
 * a bare id.dll is returned as version 0.0.0 with no hash. Dependencies come from the nupkg's
 * nuspec group nearest to net10.0; a dll reports none.
 */
using System.IO;
using System.Linq;
using TELTATRO.Blicks.Resolver.Selection;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Frameworks;
using NuGet.Versioning;

namespace TELTATRO.Blicks.Resolver.Sources;

/// <summary>
/// A reader-only local-folder source: the directory may contain
/// <c>{blickId}.{version}.nupkg</c> files, whose versions are determined by
/// scanning the filenames and whose hashes come from an optional
/// <c>.sha512</c> sidecar, or a bare <c>{blickId}.dll</c>. Used for local
/// layouts that already have their packages materialized.
/// </summary>
public sealed class LocalPathSource : BlickSource
{
    private static readonly NuGetFramework TargetFramework = NuGetFramework.Parse("net10.0");

    private readonly string _directory;

    public LocalPathSource(string directory)
    {
        // Resolved once, so Origin and later scans do not depend on the working directory at call
        // time.
        this._directory = Path.GetFullPath(directory);
    }

    /// <inheritdoc />
    public override string Origin => this._directory;

    /// <inheritdoc />
    public override bool ProvidesContentHash => false;

    /// <inheritdoc />
    public override Task<Packages.ResolvedPackage?> Resolve(
        string            packageID,
        string            versionConstraint,
        bool              allowPrerelease,
        bool              allowCandidates,
        bool              preferHighest,
        string            cacheDirectory,
        CancellationToken cancellationToken)
    {
        // A missing directory means "not found here", not an error.
        if (!Directory.Exists(this._directory)) return Task.FromResult<Packages.ResolvedPackage?>(null);

        // An invalid id is rejected before it is placed into a file search pattern or a dll name.
        if (!Contracts.Registry.Classification.BlickIdentity.IsValidBlickID(packageID))
            return Task.FromResult<Packages.ResolvedPackage?>(null);

        // Materialized into a list so the chosen version can be looked up again after selection.
        var candidates   = this.ScanNupkgs(packageID, this._directory).ToList();
        var versionStrings = candidates.Select(c => c.Version.ToNormalizedString());
        var chosen       = BlickVersionSelection.Select(
            availableVersions: versionStrings,
            versionConstraint: versionConstraint,
            allowPrerelease:   allowPrerelease,
            preferHighest:     preferHighest);

        if (chosen != null)
        {
            // The chosen version came from these candidates, so First finds it. If both
            // "a.1.0.nupkg" and "a.1.0.0.nupkg" exist, both parse as 1.0.0 and the first one
            // enumerated wins.
            var hit = candidates.First(c => c.Version.Equals(chosen));
            return Task.FromResult<Packages.ResolvedPackage?>(this.ToResolved(packageID, hit.Version, hit.Path));
        }

        // Tried even when nupkgs exist but none meets the constraint.
        var dll = Path.Combine(this._directory, $"{packageID}.dll");
        if (File.Exists(dll))
        {
            // NupkgPath carries the dll path here, which is why ReadDependencies checks the
            // extension.
            return Task.FromResult<Packages.ResolvedPackage?>(new Packages.ResolvedPackage(
                ID:          packageID,
                Version:     "0.0.0",
                NupkgPath:   dll,
                ExpectedHash: null));
        }

        return Task.FromResult<Packages.ResolvedPackage?>(null);
    }

    /// <inheritdoc />
    public override IReadOnlyList<Packages.PackageDependency> ReadDependencies(Packages.ResolvedPackage package)
    {
        // Dll results and anything else that is not a nupkg have no nuspec, so they report no
        // dependencies.
        if (!package.NupkgPath.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase))
            return Array.Empty<Packages.PackageDependency>();

        using var source  = File.OpenRead(package.NupkgPath);
        using var archive = new PackageArchiveReader(source);
        var nearest = NuGetFrameworkUtility.GetNearest(
            items:                archive.NuspecReader.GetDependencyGroups(),
            framework:            TargetFramework,
            selector:             d => d.TargetFramework);

        if (nearest == null) return Array.Empty<Packages.PackageDependency>();

        return nearest.Packages
                      .Select(d => new Packages.PackageDependency(
                          d.Id, d.VersionRange?.ToString() ?? "(, )"))
                      .ToList();
    }

    private Packages.ResolvedPackage ToResolved(
        string            packageID,
        NuGetVersion      version,
        string            nupkgPath)
    {
        var sidecar = nupkgPath + ".sha512";
        // The sidecar text is trimmed; without a sidecar the hash is null.
        var hash    = File.Exists(sidecar) ? File.ReadAllText(sidecar).Trim() : null;

        return new Packages.ResolvedPackage(
            ID:          packageID,
            Version:     version.ToNormalizedString(),
            NupkgPath:   nupkgPath,
            ExpectedHash: hash);
    }

    private IEnumerable<NupkgEntry> ScanNupkgs(string packageID, string materializedDirectory)
    {
        // The pattern also matches longer ids such as "My.Blick.Extra.1.0.nupkg" for "My.Blick";
        // VersionFromFileName returns null for those because "Extra.1.0" is not a version.
        foreach (var file in Directory.EnumerateFiles(materializedDirectory, $"{packageID}.*.nupkg"))
        {
            var version = NupkgFilenameIdentity.VersionFromFileName(Path.GetFileName(file), packageID);
            if (version != null)
                yield return new NupkgEntry(version, file);
        }
    }

    private sealed record NupkgEntry(NuGetVersion Version, string Path);
}
