using System.Linq;
using NuGet.Versioning;

namespace TELTATRO.Blicks.Resolver.Manifest;

/// <summary>
/// Read view of the shared-platform manifest the Shell is building against: the Shell-owned packages it
/// will load into the default <c>AssemblyLoadContext</c>. Every Blick that declares a dependency on one
/// of these package IDs will see the Shell's exact version at runtime, so the build- and installation-time
/// preflight must be able to ask whether a Blick's declared range is satisfied. Kept immutable so
/// callers can hold independently observed snapshots without coordinating shared state.
/// </summary>
public sealed class SharedPlatformManifest
{
	readonly IReadOnlyDictionary<string, NuGetVersion> _provided;

	/// <summary>Shared empty manifest, used when a caller has no platform manifest to check against.</summary>
	public static readonly SharedPlatformManifest Empty = new(
		new Dictionary<string, NuGetVersion>());

	public SharedPlatformManifest(IReadOnlyDictionary<string, NuGetVersion> providedVersions)
	{
		// The copy uses a case-insensitive comparer whatever comparer the caller's dictionary has,
		// and later changes to that dictionary do not reach this manifest.
		_provided = new Dictionary<string, NuGetVersion>(providedVersions, StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Builds a manifest from raw <c>package id → version</c> string pairs, silently dropping any entry
	/// whose version does not parse as a <see cref="NuGetVersion"/>. String input lets callers populate
	/// the manifest without taking a NuGet type dependency of their own.
	/// </summary>
	public static SharedPlatformManifest FromVersions(IReadOnlyDictionary<string, string> providedVersions)
	{
		var parsed = new Dictionary<string, NuGetVersion>(StringComparer.OrdinalIgnoreCase);
		foreach (var (packageId, versionText) in providedVersions)
		{
			// An entry whose version does not parse is dropped, so Provides reports that package
			// as not shared at all.
			if (NuGetVersion.TryParse(versionText, out var version))
			{
				// If keys differ only by case, the last one enumerated wins.
				parsed[packageId] = version;
			}
		}

		return new SharedPlatformManifest(parsed);
	}

	public bool IsEmpty => _provided.Count == 0;

	/// <summary>
	/// A new set is built on each access, so callers cannot change the manifest through it.
	/// </summary>
	public IReadOnlySet<string> PackageIDs => _provided.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);

	/// <summary>True when the manifest exports a version for the given package ID. Case-insensitive.</summary>
	public bool Provides(string packageID) => _provided.ContainsKey(packageID);

	/// <summary>
	/// Version the Shell provides for the given package ID, or <c>null</c> when the package is not
	/// shared.
	/// </summary>
	public NuGetVersion? ProvidedVersion(string packageID)
	{
		return _provided.TryGetValue(packageID, out var version) ? version : null;
	}

	/// <summary>
	/// Whether the Shell's provided version falls inside a Blick's declared <paramref name="declaredRange"/>.
	/// Fails open on empty or malformed ranges (returns <c>true</c>) so a single bad manifest entry does not mask
	/// other genuine violations. Returns <c>false</c> for packages the Shell does not share.
	/// </summary>
	public bool Satisfies(string packageID, string declaredRange)
	{
		if (!_provided.TryGetValue(packageID, out var version))
		{
			// An unshared package can never be satisfied, which differs from the fail-open
			// handling of bad ranges below.
			return false;
		}

		// A malformed range passes here, so it produces no mismatch and cannot hide the other real
		// violations.
		if (string.IsNullOrWhiteSpace(declaredRange) || !VersionRange.TryParse(declaredRange, out var range))
		{
			return true;
		}

		return range.Satisfies(version);
	}
}

/// <summary>
/// Raised when the Shell's shared-platform manifest would leave a Blick's assembly references
/// inconsistent at runtime, or when a Blick's declared dependency range cannot be satisfied by what the
/// Shell shares. The message tells the developer what to re-package or rebuild.
/// </summary>
public sealed class SharedPlatformMismatchException : Exception
{
	public SharedPlatformMismatchException(string message) : base(message)
	{
	}
}
