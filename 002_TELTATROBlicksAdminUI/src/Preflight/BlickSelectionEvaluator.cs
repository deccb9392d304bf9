namespace TELTATRO.Blicks.Admin.UI.Preflight;

using TELTATRO.Blicks.Admin.UI.Configuration;
using TELTATRO.Blicks.Admin.UI.Registry;
using TELTATRO.Blicks.Contracts.Registry.Catalog;
using TELTATRO.Blicks.Contracts.Registry.Classification;
using NuGet.Versioning;

/// <summary>
/// Checks a candidate version's registry lifecycle standing against the app's selection policy
/// before a commit. It then hands the full pre-flight check (shared-platform compatibility and
/// dependency deliverability) to <c>preflightChecker</c> rather than reimplementing it. This
/// evaluator only applies the lifecycle and policy rules first.
/// </summary>
internal static class BlickSelectionEvaluator
{
    /// <summary>
    /// Evaluates <paramref name="candidateVersion"/> against the current lifecycle/policy rules.
    /// <para>
    /// <b>Lookup status is deliberately not matched here.</b> A lookup whose status is anything
    /// other than <c>Found</c> contributes no lifecycle status. The guards below therefore let it
    /// through to the delegated preflight check.
    /// </para>
    /// <para>
    /// <b>Candidate-version parsing is unconditional.</b> A malformed candidate version fails
    /// closed as <see cref="PreflightRefusalReason.TargetVersionMalformed"/> whatever the lookup's
    /// outcome, rather than reaching the delegated preflight check.
    /// </para>
    /// </summary>
    /// <exception cref="System.OperationCanceledException">
    /// <paramref name="cancellationToken"/> is cancelled while the delegated preflight check is
    /// still in flight.
    /// </exception>
    public static async Task<PreflightResult> Evaluate(
        string blickID,
        string candidateVersion,
        BlickLookupResult lookup,
        IBlickSelectionPreflight preflightChecker,
        bool allowCandidateSelections,
        bool includeDeliverability = true,
        CancellationToken cancellationToken = default)
    {
        // A Scratch Candidate (any prerelease version) is never a valid selection target,
        // whatever lifecycle status the registry reports for it. It is rejected before the
        // registry-supplied standing rules below are consulted.
        if (IsScratchCandidate(candidateVersion))
        {
            return PreflightResult.Refused(
                PreflightRefusalReason.TargetIsScratchCandidate,
                $"{candidateVersion} is a Scratch Candidate (a prerelease build) and is never a valid selection target.");
        }

        // A malformed candidate version can never be a valid selection, whatever this app's
        // registry access status. It is rejected before the registry's standing answer is read.
        if (!NuGetVersion.TryParse(candidateVersion, out NuGetVersion? candidateParsed))
        {
            return PreflightResult.Refused(
                PreflightRefusalReason.TargetVersionMalformed,
                $"'{candidateVersion}' is not a recognizable version string.");
        }

        var candidateStatus = lookup.Status == BlickLookupStatus.Found
            ? lookup.Detail!.Versions.FirstOrDefault(version =>
                NuGetVersion.TryParse(version.Version, out NuGetVersion? parsed)
                && parsed.Equals(candidateParsed))?.Lifecycle.Status
            : null;

        // An existing selection of a Yanked version keeps loading it silently. Selecting it now
        // would pin to a withdrawn version, so it is refused.
        if (candidateStatus == BlickStatus.Yanked)
        {
            return PreflightResult.Refused(
                PreflightRefusalReason.TargetIsYanked,
                $"{candidateVersion} has been Yanked. An existing selection would keep silently " +
                "loading it (fail-open); selecting it now would pin to a withdrawn version.");
        }

        if (candidateStatus == BlickStatus.Candidate && !allowCandidateSelections)
        {
            return PreflightResult.Refused(
                PreflightRefusalReason.CandidateNotAllowedByPolicy,
                $"{candidateVersion} is a Candidate, and this app's selection policy does not " +
                "allow Candidate selections.");
        }

        return await preflightChecker.Evaluate(
            blickID, candidateVersion, includeDeliverability, cancellationToken);
    }

    /// <summary>A version is a Scratch Candidate iff NuGet itself parses it and calls it a prerelease.</summary>
    internal static bool IsScratchCandidate(string version) =>
        NuGetVersion.TryParse(version, out NuGetVersion? parsed) && parsed.IsPrerelease;
}
