namespace TELTATRO.Blicks.Admin.UI.Preflight;

/// <summary>
/// One mismatch row: a selection closure package that does not satisfy the host's manifest
/// (missing, or its exact version falls outside the range the host's manifest declares), or one
/// deliverability failure.
/// </summary>
/// <param name="PackageID">The package the row names.</param>
/// <param name="RequiredRange">The host manifest's range for the package.</param>
/// <param name="ProvidedVersion">The exact version the closure provides.</param>
public sealed record PreflightMismatch(string PackageID, string RequiredRange, string ProvidedVersion);
