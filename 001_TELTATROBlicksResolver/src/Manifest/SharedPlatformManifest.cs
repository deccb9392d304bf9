/*
 * Holds the host's shared platform packages as a case-insensitive map from package id to exact
 * NuGet version and answers the lookups the preflights need. An instance is built either from
 * parsed versions or, through FromVersions, from strings whose invalid entries are dropped without
 * notice. The map is fixed at construction, and Provides, ProvidedVersion and Satisfies all read
 * that same copy.
 */
using System.Collections.Frozen;
using NuGet.Versioning;

namespace TELTATRO.Blicks.Resolver.Manifest;

/// <summary>
/// The Shell's authored shared platform manifest — the narrow contract the shared platform
/// packages own. A Blick's declared dependency on a shared-platform package is checked against
/// this manifest, not against the concrete version a particular candidate set happens to carry.
/// A Blick selection raising a shared-platform version without a compatible manifest update
/// fails <see cref="SharedManifestPreflight"/> with an actionable mismatch.
/// <para>
/// The manifest is a plain id-to-version map; the preflight works against the map it is given.
/// </para>
/// </summary>
public sealed class SharedPlatformManifest
{
    /// <summary>An empty manifest — it provides no shared-platform packages.</summary>
    public static readonly SharedPlatformManifest Empty =
        new(new Dictionary<string, NuGetVersion>());

    /// <summary>
    /// A private copy keyed case-insensitively; later changes to the caller's dictionary do not
    /// reach it.
    /// </summary>
    private readonly IReadOnlyDictionary<string, NuGetVersion> _provided;

    /// <summary>
    /// Builds a manifest from a caller-prepared package-id map. Ids compare ordinal-insensitive,
    /// matching NuGet package identity rules.
    /// </summary>
    public SharedPlatformManifest(IReadOnlyDictionary<string, NuGetVersion> providedVersions)
    {
        // Copying with a case-insensitive comparer throws ArgumentException if the input holds two
        // ids that differ only in letter case.
        _provided = new Dictionary<string, NuGetVersion>(providedVersions, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Builds a manifest from string versions, dropping entries that are not valid NuGet versions.</summary>
    public static SharedPlatformManifest FromVersions(IReadOnlyDictionary<string, string> providedVersions)
    {
        var providedDictionary = new Dictionary<string, NuGetVersion>(StringComparer.OrdinalIgnoreCase);
        // The indexer is used here instead, so ids that differ only in case do not throw;
        // whichever is enumerated last wins.
        foreach (var (packageId, version) in providedVersions)
        {
            // An entry such as "latest" fails TryParse and simply vanishes, so Provides later
            // reports that id as not shared.
            if (NuGetVersion.TryParse(version, out var nugetVersion))
            {
                providedDictionary[packageId] = nugetVersion;
            }
        }

        return new SharedPlatformManifest(providedDictionary);
    }

    /// <summary>True when the manifest carries no shared-platform package entries.</summary>
    public bool IsEmpty => _provided.Count == 0;

    /// <summary>The PackageIDs the manifest provides (ordinal-insensitive set).</summary>
    public IReadOnlySet<string> PackageIDs => _provided.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>True when <paramref name="packageID"/> is a shared-platform package the manifest names.</summary>
    public bool Provides(string packageID) => _provided.ContainsKey(packageID);

    /// <summary>
    /// The exact version the manifest provides for <paramref name="packageID"/>, or <see langword="null"/>
    /// when it is not shared-platform (a per-Blick library has no place in the manifest).
    /// </summary>
    public NuGetVersion? ProvidedVersion(string packageID) =>
        _provided.TryGetValue(packageID, out var version) ? version : null;

    /// <summary>
    /// Whether the manifest's version for <paramref name="packageID"/> satisfies a NuGet declared
    /// range. An empty or unparseable declared range is treated as "any version" — acceptance
    /// on presence.
    /// </summary>
    public bool Satisfies(string packageID, string declaredRange)
    {
        // An id absent from the map never satisfies any range, including an empty one.
        if (!_provided.TryGetValue(packageID, out var provided))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(declaredRange) || !VersionRange.TryParse(declaredRange, out var range))
        {
            return true;
        }

        // A bare version such as 1.2.0 parses as a minimum, so a provided 1.4.0 satisfies it,
        // while [1.0.0, 1.3.0) rejects 1.4.0.
        return range.Satisfies(provided);
    }
}
