namespace TELTATRO.Blicks.Resolver.Closure;

/// <summary>
/// The disposition of a dependency in the closure. Carried out of this type unchanged
/// into the inspector, so these labels are the labels the reader sees.
/// </summary>
public enum ClosureDisposition
{
    /// <summary>
    /// The member asked for the exact build Reality itself loaded into the Shell
    /// presentation, at an MVID the closure verified. Nothing was delivered.
    ///
    /// <para>Only reachable when <see cref="ClosureScan"/>'s MVID witness was supplied,
    /// since the share decision depends on more than a version string. Without it, the
    /// same situation would be <see cref="DeliveredFromSource"/> — correct, and the
    /// inspector would describe both the same way — but the reason would be lost.</para>
    /// </summary>
    SharedFromShell = 0,

    /// <summary>
    /// The member declared the same dependency at a DIFFERENT version than the Shell
    /// presentation carries, or at the same version with a different assembly
    /// identity. Both copies are delivered: the Shell's own in its context, the
    /// member's served from the cache and loaded by path into its own.
    ///
    /// <para>Said separately from <see cref="SharedFromShell"/> because the reason
    /// is the whole point — the machinery exists to permit this. A member can need a
    /// newer build of a dependency than the Shell happens to run. If the reader can
    /// not tell those two situations apart, the inspector tells them the same lie in
    /// two directions, and one of them is "this is fine".</para>
    /// </summary>
    SharedMismatch = 4,

    /// <summary>
    /// The member's source declares this dependency, so the Resolver acquires and
    /// serves it — from the network, or the cache, or the authored tree on disk.
    /// </summary>
    DeliveredFromSource = 1,

    /// <summary>
    /// The source does not declare it, but the member's PUBLISHED build carries it
    /// inside. The Resolver cannot deliver it, so the closure reports it as such; the
    /// closure may still open if the Shell presentation already carries it.
    /// </summary>
    BundledInside = 2,

    /// <summary>
    /// The source does not declare it and the published build does not carry it
    /// either. The closure is open, and <see cref="ClosureDependencyReport.Detail"/>
    /// names exactly what is missing and why.
    /// </summary>
    Missing = 3,
}

/// <summary>
/// One entry of a <see cref="ClosureReport"/> — what the Resolver determined about a
/// single dependency of a member.
///
/// <para>The three questions the closure answers are: is it shared with the Shell, is
/// it delivered from the member's source, or is it bundled inside the member's own
/// published assemblies. The last of those is the one the platform is happy to lose
/// track of, and this record is the part of the plan that makes it impossible to
/// lose.</para>
///
/// <para>A dependency is named by the Resolver's own identity,
/// <c>AssemblyName/Version#Culture</c> (see <see cref="DependencyIdentity"/>), and the
/// version is also carried on its own. That is not redundant: a diagnostic printed by
/// the Resolver is a string, and the structured fields are the same fields the
/// Introspector reads back to decide mismatched-versus-absent — which is the entire
/// triage.</para>
/// </summary>
/// <param name="DependencyID">The dependency's Resolver identity.</param>
/// <param name="ResolvedVersion">The version that would be delivered or shared.</param>
/// <param name="SourceOrigin">
/// Where that build comes from — a repository root, <c>appsettings</c>, or the path of an
/// authored tree. <c>null</c> when it is not delivered at all.
/// </param>
/// <param name="Disposition">See <see cref="ClosureDisposition"/>.</param>
/// <param name="BundledInsideMemberID">
/// Present exactly when <paramref name="Disposition"/> is
/// <see cref="ClosureDisposition.BundledInside"/> and names the assembly the member was
/// published with.
/// </param>
public sealed record ClosureDependencyReport(
    string DependencyID,
    string ResolvedVersion,
    string? SourceOrigin,
    ClosureDisposition Disposition,
    string? BundledInsideMemberID = null,
    string? Detail = null);

/// <summary>
/// What the Resolver determined about a member's dependencies, against a definite
/// inventory of what the Shell presentation carries.
///
/// <para><b>What it deliberately does not do</b>, because the Resolver has no business
/// doing it: parse the closure into the difference the triage card shows. The card is an
/// Introspector read model and the prose attached to each finding is copy, and both stay
/// there. Everything in <see cref="ClosureDependencyReport.Detail"/> is judgement-free —
/// what it states is a fact the Resolver established, and the Introspector decides only
/// which of them to say about it.</para>
/// </summary>
public sealed record ClosureReport(
    string BlickID,
    string ResolvedVersion,
    IReadOnlyList<ClosureDependencyReport> Dependencies);
