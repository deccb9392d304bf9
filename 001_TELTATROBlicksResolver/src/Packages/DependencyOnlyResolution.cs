using System;
using System.Collections.Generic;

namespace TELTATRO.Blicks.Resolver.Packages;

/// <summary>
/// Disposition of one Blick that arrived as a dependency edge rather than a root.
/// </summary>
/// <param name="ID">The Blick's package id (its symbolic name per our convention).</param>
/// <param name="Version">Its resolved, exact version.</param>
/// <param name="Dependencies">
/// Its own declared dependency edges, as read from its <c>.nuspec</c>. This is where a
/// dependency-only Blick's transitive closure has to come from.
/// </param>
public sealed record DependencyOnlyResolution(
  string ID,
  string Version,
  IReadOnlyList<PackageDependency> Dependencies);
