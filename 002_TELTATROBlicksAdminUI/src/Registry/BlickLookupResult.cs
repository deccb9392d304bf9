using TELTATRO.Blicks.Contracts.Registry.Catalog;

namespace TELTATRO.Blicks.Admin.UI.Registry;

/// <summary>The tri-state result of looking one Blick up on the registry, consumed by the focused BlickID lookup.</summary>
/// <param name="Status">Whether the registry had the Blick, did not, or was unreachable.</param>
/// <param name="Detail">The full catalog row when <see cref="Status"/> is <see cref="BlickLookupStatus.Found"/>; otherwise <c>null</c>.</param>
public sealed record BlickLookupResult(BlickLookupStatus Status, BlickDetail? Detail)
{
    /// <summary>Builds the result for a Blick the registry delivered.</summary>
    public static BlickLookupResult Found(BlickDetail detail) => new(BlickLookupStatus.Found, detail);

    /// <summary>The registry keeps no catalog row for the requested identifier (a 404, never a failure).</summary>
    public static readonly BlickLookupResult NotFound = new(BlickLookupStatus.NotFound, null);

    /// <summary>The registry could not be reached, answered with a non-404 error, or its payload could not be read — distinct from "not found".</summary>
    public static readonly BlickLookupResult Unreachable = new(BlickLookupStatus.Unreachable, null);
}
