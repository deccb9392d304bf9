using TELTATRO.Blicks.Contracts.Registry.Classification;

namespace TELTATRO.Blicks.Contracts.Registry.Catalog;

/// <summary>
/// Lightweight listing item for the catalog.
/// Full version list is not included.
/// </summary>
public record BlickSummary(
    string BlickID,
    string Group,
    BlickType Type,
    string DisplayName,
    string LatestVersion,
    int VersionCount,
    long TotalSizeBytes,
    DateTime LastPublished,
    IReadOnlyList<string> Tags);

/// <summary>Per-version metadata of a package.</summary>
public record BlickVersionInfo(
    string Version,
    string SHA512,
    long SizeBytes,
    DateTime DatePublished,
    string PublishedBy,
    IReadOnlyList<string> Dependencies,
    string? Summary,
    IReadOnlyList<BlickChange> Changes,
    BlickLifecycle Lifecycle);

/// <summary>Group-level aggregate returned by the portal's group listing.</summary>
public record GroupSummary(
    string Name,
    bool IsB3Platform,
    int BlickCount,
    int VersionCount,
    DateTime? LastPublished);

/// <summary>
/// A PackageID that several Blicks depend on — a shared-dependency candidate.
/// </summary>
public record SharedDependencyCandidate(
    string PackageID,
    string SuggestedVersion,
    IReadOnlyList<string> UsedByBlicks,
    bool HasVersionSpread)
{
    public int BlickCount => UsedByBlicks.Count;
}

/// <summary>Immutable record of a Blick's Lifecycle state change.</summary>
public record StatusChange(string By, DateTime Date, string? Reason = null);
