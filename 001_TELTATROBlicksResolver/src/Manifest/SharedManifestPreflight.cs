/*
 * Compares one Blick's declared package dependencies with the versions the host's shared platform
 * manifest provides and collects a SharedManifestMismatch for each one that fails. Validate skips
 * ids the manifest does not name and ids the Blick overrides privately. It then asks the manifest
 * whether its version meets the declared range. The caller passes in dependencies it has already
 * gathered; nothing is fetched here.
 */
using NuGet.Versioning;
using TELTATRO.Blicks.Resolver.Packages;
using TELTATRO.Blicks.Resolver.Loading;

namespace TELTATRO.Blicks.Resolver.Manifest;

/// <summary>
/// Walks every candidate Blick's declared package dependencies and
/// validates each shared-platform declaration against a <see cref="SharedPlatformManifest"/> —
/// the narrow contract the shared platform packages own. Pure metadata: never loads, runs, or
/// drops files.
/// </summary>
public static class SharedManifestPreflight
{
    /// <summary>
    /// Filters the caller-resolved declared dependencies (every package the Blick transitively
    /// declares from its own <c>.nupkg</c> nuspecs) to shared-platform packages whose declared
    /// range the manifest does not satisfy. Private-override packages are exempt: the Blick
    /// carries its own copy regardless of any version bump.
    /// </summary>
    public static IReadOnlyList<SharedManifestMismatch> Validate(
        string blickName,
        IReadOnlyList<PackageDependency> declaredDependencies,
        SharedPlatformManifest manifest,
        IReadOnlySet<string> privateOverrides)
    {
        var mismatches = new List<SharedManifestMismatch>();

        foreach (var dependency in declaredDependencies)
        {
            // Provides runs before Satisfies so that a per-Blick library, which Satisfies would
            // reject for lack of an entry, never shows up as a mismatch.
            if (!manifest.Provides(dependency.ID))
            {
                // Not a shared-platform package — a per-Blick library.
                continue;
            }

            if (privateOverrides.Contains(dependency.ID))
            {
                // The Blick ships its own (layout-resident) copy — the shared range does
                // not impose the host's version on it.
                continue;
            }

            // For example, a declared range of [2.0.0, 3.0.0) against a provided 1.5.0 fails and
            // is reported, while an empty range always passes.
            if (!manifest.Satisfies(dependency.ID, dependency.Range))
            {
                // The null-forgiving operator holds because Provides has already confirmed the id
                // has an entry. The range is passed through verbatim so the remediation quotes
                // what the Blick declared.
                mismatches.Add(new SharedManifestMismatch(
                    blickName,
                    dependency.ID,
                    dependency.Range,
                    manifest.ProvidedVersion(dependency.ID)!.ToString()));
            }
        }

        // Repeated declarations of the same id each produce their own mismatch.
        return mismatches;
    }
}
