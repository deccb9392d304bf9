/*
 * Builds the package-add commands that would let the host project meet the selected Blicks'
 * shared-platform needs. Generate walks every Blick's dependencies and keeps those the caller's
 * predicate accepts. It reduces each declared range to its lower bound through FloorOf and tracks
 * the highest floor per id, along with a list of which Blick asked for what. A second pass over
 * the ids in sorted order turns those floors into script lines, structured package records and
 * conflict notes. FormatAsCsprojBlock and ResolveFloor reuse those records and the same floor
 * rule.
 */
using NuGet.Versioning;
using TELTATRO.Blicks.Resolver.Packages;

namespace TELTATRO.Blicks.Resolver.Manifest;

/// <summary>
/// One shared-platform package the <see cref="SyncShellManifest.Generate">tool</see> wants the
/// Shell project to carry: the id and the version it resolved to (the highest <b>floor</b> across
/// the selected Blicks).
/// </summary>
public sealed record ResolvedSharedPackage(string PackageID, string Version);

/// <summary>
/// The result of merging the selected Blicks' floors for the shared-platform package ids: the
/// generated add script, the conflicts between differing floors, and the recommended packages.
/// The Shell's recommended version for a package is the highest floor across the selected
/// Blick set.
/// </summary>
public sealed record SyncShellManifestResult(
    string Script,
    IReadOnlyList<string> Conflicts,
    IReadOnlyList<ResolvedSharedPackage> Packages);

/// <summary>
/// Generator for the Shell's shared platform package set. Given the selected Blicks' floors for
/// each shared-platform package id, the tool emits the exact <c>dotnet add package</c> commands
/// (or <c>PackageReference</c> additions) the Shell project should carry so
/// <see cref="SharedManifestPreflight.Validate"/> passes. It does not mutate the Shell's
/// <c>.csproj</c> — the caller decides how to apply it.
/// </summary>
public static class SyncShellManifest
{
    /// <summary>
    /// Merges the selected Blicks' declared floors per shared-platform package id, keeping the
    /// highest, and reports ids whose floors differ. Packages the caller does not mark as
    /// shared-eligible are ignored rather than emitted as a noisy add command.
    /// </summary>
    public static SyncShellManifestResult Generate(
        IReadOnlyList<(string BlickName, IReadOnlyList<PackageDependency> Deps)> blicks,
        Func<string, bool> isSharedEligible)
    {
        // Both maps compare ids case-insensitively, so Foo and foo merge into one entry keyed by
        // whichever spelling arrived first.
        var recommended = new Dictionary<string, NuGetVersion>(StringComparer.OrdinalIgnoreCase);
        var requirements = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var differingFloors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (blickName, deps) in blicks)
        {
            foreach (var dependency in deps)
            {
                if (!isSharedEligible(dependency.ID))
                {
                    continue;
                }

                var floor = FloorOf(dependency.Range);
                // A range that does not parse, or that has no lower bound such as (, 2.0.0],
                // yields no floor, so the dependency is skipped and adds neither a recommendation
                // nor a reason.
                if (floor is null)
                {
                    continue;
                }

                if (!requirements.TryGetValue(dependency.ID, out var reasons))
                {
                    requirements[dependency.ID] = reasons = [];
                }

                // Each reason records the Blick name beside its floor, for example A ≥ 1.0.0.
                reasons.Add($"{blickName} ≥ {floor}");

                // A floor unlike one already recorded for the id means the Blicks' floors differ.
                if (recommended.TryGetValue(dependency.ID, out var recorded) && floor != recorded)
                {
                    differingFloors.Add(dependency.ID);
                }

                // NuGetVersion comparison picks the winner: floors of 1.0.0 from A and 2.1.0 from
                // B leave 2.1.0.
                if (!recommended.TryGetValue(dependency.ID, out var current) || floor > current)
                {
                    recommended[dependency.ID] = floor;
                }
            }
        }

        var script = new List<string>
        {
            "# Sync-ShellManifest — align the Shell .csproj to the selected Blicks' shared platform packages.",
            "# Run from the Shell project directory. Generated from each Blick's declared dependency floors."
        };
        var conflicts = new List<string>();
        var packages = new List<ResolvedSharedPackage>();
        // Sorting the ids makes the script and package list deterministic regardless of dictionary
        // or Blick order.
        foreach (var id in recommended.Keys.OrderBy(id => id, StringComparer.OrdinalIgnoreCase))
        {
            // The command expects a project file named Shell.csproj in the current directory, as
            // the script header asks.
            script.Add($"dotnet add ./Shell.csproj package {id} --version {recommended[id]}");
            packages.Add(new ResolvedSharedPackage(id, recommended[id].ToString()));

            // Identical reason strings collapse, so a Blick that lists the same dependency twice
            // at one floor is named once; only differing floors produce a conflict line.
            var distinctReasons = requirements[id].Distinct().ToList();
            if (differingFloors.Contains(id))
            {
                conflicts.Add($"{id}: {string.Join(", ", distinctReasons)} → using {recommended[id]} (highest); rebuild the lower Blicks against it.");
            }
        }

        // Script lines are joined with a single newline character on every platform, whereas
        // FormatAsCsprojBlock uses Environment.NewLine.
        return new SyncShellManifestResult(
            string.Join('\n', script),
            conflicts,
            packages);
    }

    /// <summary>
    /// Renders the packages as an msbuild <c>PackageReference</c> block the Shell project can
    /// paste into its own <c>.csproj</c>. Consumes the structured
    /// <see cref="ResolvedSharedPackage"/> list directly.
    /// </summary>
    public static string FormatAsCsprojBlock(IReadOnlyList<ResolvedSharedPackage> packages) =>
        string.Join(
            Environment.NewLine,
            packages.Select(p => $"    <PackageReference Include=\"{p.PackageID}\" Version=\"{p.Version}\" />"));

    // The tool produces version-floor declarations, not a resolved graph. Floor =
    // declared range's MinVersion, parsed with NuGet's VersionRange parser for
    // consistent semantics (floors, ranges, brackets).
    private static NuGetVersion? FloorOf(string declaredRange) =>
        VersionRange.TryParse(declaredRange, out var range) ? range.MinVersion : null;

    /// <summary>
    /// Parses one of the NuGet range formats (exact, floor, closed/half-open bracket) and returns
    /// its floor, or <see langword="null"/> when the range cannot be parsed.
    /// </summary>
    public static string? ResolveFloor(string declaredRange) => FloorOf(declaredRange)?.ToString();
}
