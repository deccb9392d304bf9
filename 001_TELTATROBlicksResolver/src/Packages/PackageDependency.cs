namespace TELTATRO.Blicks.Resolver.Packages;

/// <summary>
/// One edge of a dependency-only Blick's declared closure, as read from its
/// <c>.nuspec</c>: a package id and the NuGet version range it is depended on at.
/// </summary>
/// <param name="ID">The dependency's package id.</param>
/// <param name="Range">
/// The dependency's <c>version</c> expression, verbatim — a NuGet version range such
/// as <c>2025.210.17</c>, <c>[1.0.0, 2.0.0)</c>, or <c>0.0.0-alpha.371</c>.
/// </param>
public sealed record PackageDependency(string ID, string Range);
