using TELTATRO.Blicks.Resolver.Closure;


namespace TELTATRO.Blicks.Admin.UI.Preflight;

/// <summary>
/// The preflight's result.
/// </summary>
/// <param name="Outcome">The selection's preflight outcome.</param>
/// <param name="Reason">The refusal reason — <see cref="PreflightRefusalReason.None"/> for OK and
/// Unverifiable.</param>
/// <param name="Mismatches">The mismatch rows — empty for OK and Unverifiable.</param>
/// <param name="Detail">The operator-legible detail — the Unverifiable signal's rationale or a
/// refusal's detail; <c>null</c> for plain OK.</param>
/// <param name="Fixes">Copy-pasteable fix lines; empty when none are given.</param>
/// <param name="ClosureRows">The checked closure rows; empty when none are given.</param>
/// <param name="DirectDependencyIDs">The selection's direct dependency identifiers in selection order;
/// empty when none are given.</param>
public sealed record PreflightResult(PreflightOutcome Outcome, PreflightRefusalReason Reason, IReadOnlyList<PreflightMismatch> Mismatches, string? Detail, IReadOnlyList<string>? Fixes = null, IReadOnlyList<ClosureDependencyReport>? ClosureRows = null, IReadOnlyList<string>? DirectDependencyIDs = null)
{
    public IReadOnlyList<string>? Fixes { get; init; } = Fixes ?? Array.Empty<string>();

    public IReadOnlyList<ClosureDependencyReport>? ClosureRows { get; init; } = ClosureRows ?? Array.Empty<ClosureDependencyReport>();

    public IReadOnlyList<string>? DirectDependencyIDs { get; init; } = DirectDependencyIDs ?? Array.Empty<string>();

    /// <summary>A plain OK with zero mismatches.</summary>
    /// <param name="closureRows">The checked closure rows (<see cref="ClosureRows"/>).</param>
    /// <param name="directDependencyIDs">The selection's direct dependency identifiers in selection order.</param>
    public static PreflightResult Ok(IReadOnlyList<ClosureDependencyReport>? closureRows = null, IReadOnlyList<string>? directDependencyIDs = null) => new(PreflightOutcome.OK, PreflightRefusalReason.None, Array.Empty<PreflightMismatch>(), Detail: null, ClosureRows: closureRows, DirectDependencyIDs: directDependencyIDs);

    /// <summary>An Unverifiable signal with its named rationale.</summary>
    /// <param name="closureRows">The checked closure rows (<see cref="ClosureRows"/>).</param>
    /// <param name="directDependencyIDs">The selection's direct dependency identifiers in selection order.</param>
    public static PreflightResult Unverifiable(string detail, IReadOnlyList<ClosureDependencyReport>? closureRows = null, IReadOnlyList<string>? directDependencyIDs = null) => new(PreflightOutcome.Unverifiable, PreflightRefusalReason.None, Array.Empty<PreflightMismatch>(), detail, ClosureRows: closureRows, DirectDependencyIDs: directDependencyIDs);

    /// <summary>A refusal with its reason, mismatch rows, detail, and copy-pasteable <paramref name="fixes"/>.</summary>
    /// <param name="closureRows">The checked closure rows; default null = none.</param>
    /// <param name="directDependencyIDs">The selection's direct dependency identifiers in selection order
    /// (see <see cref="PreflightResult.Ok"/>).</param>
    public static PreflightResult Refused(PreflightRefusalReason reason, string detail, IReadOnlyList<PreflightMismatch>? mismatches = null, IReadOnlyList<string>? fixes = null, IReadOnlyList<ClosureDependencyReport>? closureRows = null, IReadOnlyList<string>? directDependencyIDs = null) => new(PreflightOutcome.WouldBeRefused, reason, mismatches ?? Array.Empty<PreflightMismatch>(), detail, fixes, closureRows, directDependencyIDs);
}
