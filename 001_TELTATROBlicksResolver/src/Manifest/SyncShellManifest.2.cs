using System.Linq;
using NuGet.Versioning;

namespace TELTATRO.Blicks.Resolver.Manifest;

/// <summary>
/// Computes the shared platform packages the Shell must reference to satisfy a chosen set of Blicks.
/// For each package eligible to be shared, the Shell manifest entry is the floor version the Blicks
/// require, unless the Blicks' declared floors disagree and the highest version must be picked (the
/// "resolver chooses the higher version on a conflict" rule). Deterministic — same Blicks produce the
/// same Shell manifest.
/// </summary>
/// <remarks>
/// Reading each Blick's <c>nuspec</c> and patching the platform <c>.csproj</c> happen elsewhere; keeping
/// the resolution logic here in the resolver library keeps it unit-testable without a filesystem walk.
/// </remarks>
public static class SyncShellManifest
{
	/// <summary>
	/// Computes the Shell manifest additions for the given Blicks.
	/// </summary>
	/// <param name="blicks">Selected Blicks and their declared shared dependencies.</param>
	/// <param name="isSharedEligible">
	/// Whether a package ID is eligible to appear in the Shell manifest at all, per
	/// <see cref="SharedPlatformResolver"/>. A package the resolver would not share should not be
	/// added to the shared platform, so its absence is not a conflict.
	/// </param>
	public static SyncShellManifestResult Generate(
		IReadOnlyList<(string BlickName, IReadOnlyList<Packages.PackageDependency> Dependencies)> blicks,
		Func<string, bool> isSharedEligible)
	{
		var floors = new Dictionary<string, NuGetVersion>(StringComparer.OrdinalIgnoreCase);
		var byPackage = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		var differingFloors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		foreach (var (blickName, dependencies) in blicks)
		{
			foreach (var dependency in dependencies)
			{
				// Ineligible packages are skipped before any floor is recorded, so they never
				// reach the script or the conflict list.
				if (!isSharedEligible(dependency.ID))
				{
					continue;
				}

				// An unparseable range, or one with no lower bound such as "(, 2.0)", has a null
				// floor and is skipped.
				var floor = FloorOf(dependency.Range);
				if (floor is null)
				{
					continue;
				}

				if (!byPackage.TryGetValue(dependency.ID, out var names))
				{
					// The requirer list is created only once a valid floor exists, so every key in
					// floors also has an entry here.
					byPackage[dependency.ID] = names = [];
				}

				names.Add($"{blickName} ≥ {floor}");

				// A floor unlike one already recorded for the package means the floors differ.
				if (floors.TryGetValue(dependency.ID, out var recorded) && floor != recorded)
				{
					differingFloors.Add(dependency.ID);
				}

				// The higher floor wins: "[1.2, )" and "[1.5, )" record 1.5.
				if (!floors.TryGetValue(dependency.ID, out var existing) || floor > existing)
				{
					floors[dependency.ID] = floor;
				}
			}
		}

		var lines = new List<string>
		{
			"# Sync-ShellManifest — align the Shell .csproj to the selected Blicks' shared platform packages.",
			"# Run from the Shell project directory. Generated from each Blick's declared dependency floors.",
		};

		var conflicts = new List<string>();
		var packages = new List<ResolvedSharedPackage>();

		// Ordering by package ID makes the script and the package list deterministic, whatever
		// order the Blicks come in.
		foreach (var packageID in floors.Keys.OrderBy(static id => id, StringComparer.OrdinalIgnoreCase))
		{
			var best = floors[packageID];
			lines.Add($"dotnet add ./Shell.csproj package {packageID} --version {best}");
			packages.Add(new ResolvedSharedPackage(packageID, best.ToString()));

			// Distinct folds identical "name ≥ floor" strings, so a Blick declaring the same floor
			// twice is not counted as a conflict.
			var requirers = byPackage[packageID].Distinct().ToList();
			// Only differing floors are reported; "A ≥ 1.0" and "B ≥ 1.0" agree.
			if (differingFloors.Contains(packageID))
			{
				conflicts.Add(
					$"{packageID}: " +
					$"{string.Join(", ", requirers)} → using {best} (highest); " +
					"rebuild the lower Blicks against it.");
			}
		}

		return new SyncShellManifestResult(string.Join("\n", lines), conflicts, packages);
	}

	/// <summary>Formats the resolved packages as <c>&lt;PackageReference&gt;</c> lines for an <c>&lt;ItemGroup&gt;</c>.</summary>
	public static string FormatAsCsprojBlock(IReadOnlyList<ResolvedSharedPackage> packages)
	{
		return string.Join(Environment.NewLine,
			packages.Select(p => $"    <PackageReference Include=\"{p.PackageID}\" Version=\"{p.Version}\" />"));
	}

	/// <summary>Computes the minimum-version floor of a range, or <c>null</c> if unparseable.</summary>
	public static string? ResolveFloor(string declaredRange) => FloorOf(declaredRange)?.ToString();

	static NuGetVersion? FloorOf(string declaredRange)
	{
		// Only the range's lower bound counts, so any upper bound on the range has no effect on
		// the chosen version.
		return VersionRange.TryParse(declaredRange, out var range) ? range.MinVersion : null;
	}
}

/// <summary>Result of computing the Shell manifest for a set of Blicks.</summary>
public sealed record SyncShellManifestResult(
	string Script,
	IReadOnlyList<string> Conflicts,
	IReadOnlyList<ResolvedSharedPackage> Packages);

/// <summary>The Shell manifest entry chosen for a single shared package.</summary>
public sealed record ResolvedSharedPackage(string PackageID, string Version);
