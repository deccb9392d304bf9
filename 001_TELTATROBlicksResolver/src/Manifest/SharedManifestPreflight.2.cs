using TELTATRO.Blicks.Resolver.Packages;

namespace TELTATRO.Blicks.Resolver.Manifest;

/// <summary>
/// Enforces a Blick's declared shared dependency against the Shell's shared platform manifest, and
/// reports Blicks that declared versions the Shell cannot satisfy. Where <see cref="SharedPlatformResolver"/>
/// simply skips out-of-range shares (fail-soft, so the resolver stays useful during development), the
/// preflight is strict: every dependency the Blick declares under a package ID the Shell also shares
/// must be provided at a compatible version, unless the Blick opted out of sharing that package. The
/// check is entirely over metadata — the declared dependency list and the shared-package manifest — so
/// no assembly inspection is needed here; <see cref="BundledAssemblyPreflight"/> covers the assembly
/// side for overrides that opted out of sharing.
/// </summary>
public static class SharedManifestPreflight
{
	/// <summary>
	/// Checks every declared dependency the Shell shares against the Shell's provided version, returning
	/// one entry per package ID whose declared range the Shell cannot satisfy. An empty result
	/// means the Blick either did not declare the shared package or lines up with the Shell; a non-empty
	/// result is the blame payload for a host-side failure.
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
			// Packages the Shell does not share are left to the Blick's own layout and are not
			// this check's concern.
			if (!manifest.Provides(dependency.ID))
			{
				continue;
			}

			// An opted-out package is bundled privately, so the Shell's version has no bearing on
			// it.
			if (privateOverrides.Contains(dependency.ID))
			{
				continue;
			}

			// Satisfies passes empty or unparseable ranges, so only a parsed range that excludes
			// the provided version is reported.
			if (manifest.Satisfies(dependency.ID, dependency.Range))
			{
				continue;
			}

			// The null-forgiving operator holds because Provides has already confirmed the package
			// is in the manifest.
			mismatches.Add(new SharedManifestMismatch(
				BlickName: blickName,
				PackageID: dependency.ID,
				RequiredRange: dependency.Range,
				ProvidedVersion: manifest.ProvidedVersion(dependency.ID)!.ToString()));
		}

		return mismatches;
	}
}
