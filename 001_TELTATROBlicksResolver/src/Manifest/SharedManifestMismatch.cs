namespace TELTATRO.Blicks.Resolver.Manifest;

/// <summary>
/// A single conflict between a Blick's declared dependency and the Shell's shared platform manifest. The
/// Blick declares a version range under a package ID the Shell also shares; when the Shell's provided
/// version does not fall inside that range, the Blick will bind to a different assembly in process and
/// may fail at runtime. This record names the pieces of the conflict so the error can tell the developer
/// what to change — either rebuild the Blick or bump the Shell's platform manifest.
/// </summary>
/// <param name="BlickName">Package ID of the Blick whose declared range is unsatisfied.</param>
/// <param name="PackageID">Shared platform package ID the conflict concerns.</param>
/// <param name="RequiredRange">Version range the Blick's manifest declares for this package.</param>
/// <param name="ProvidedVersion">Version the Shell's manifest provides for this package.</param>
public sealed record SharedManifestMismatch(
	string BlickName,
	string PackageID,
	string RequiredRange,
	string ProvidedVersion)
{
	/// <summary>
	/// Developer-facing guidance on how to resolve the mismatch, embedded so every surface that reports a
	/// conflict says the same thing without restating the blame logic.
	/// </summary>
	public string Remediation =>
		$"Blick '{BlickName}' needs {PackageID} {RequiredRange}; the Shell shares {ProvidedVersion}. " +
		$"Rebuild '{BlickName}' against {ProvidedVersion}, or bump the Shell's platform manifest (run Sync-ShellManifest) and rebuild the Blicks.";
}
