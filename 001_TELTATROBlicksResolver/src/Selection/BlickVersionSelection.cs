using NuGet.Versioning;
using System.Collections.Generic;
using System.Linq;

namespace TELTATRO.Blicks.Resolver.Selection;

/// <summary>
/// Resolves the version a marketplace Blick dependency should land on.
/// </summary>
/// <remarks>
/// <para>
/// A Blick dependency is declared at some <em>version constraint</em>. When the
/// marketplace repository provides that Blick, the constraint has to be turned into
/// one concrete version the repository can serve and the package manager can install.
/// That turn is this type.
/// </para>
/// <para>
/// Exact semantics are delegated to NuGet (<see cref="NuGetVersion"/> and
/// <see cref="VersionRange.FindBestMatch"/>) because NuGet owns the question: TELTATRO
/// package versions <em>are</em> SemVer, so reimplementing ordering or range
/// containment here would disagree with NuGet at the edges.
/// </para>
/// </remarks>
public static class BlickVersionSelection
{
  /// <summary>
  /// Picks the version a constraint should resolve to.
  /// </summary>
  /// <param name="availableVersions">The versions the repository offers for the Blick.</param>
  /// <param name="versionConstraint">
  /// The Blick's version constraint: an exact version, a NuGet range, or a floating range.
  /// </param>
  /// <param name="allowPrerelease">Whether a stable range may resolve to a prerelease.</param>
  /// <param name="preferHighest">
  /// For a non-floating constraint, pick the highest version satisfying it rather than
  /// the lowest.
  /// </param>
  /// <returns>
  /// The selected version, or <c>null</c> when no candidate satisfies the constraint
  /// or the constraint is an unparseable range.
  /// </returns>
  public static NuGetVersion? Select(
    IEnumerable<string> availableVersions,
    string versionConstraint,
    bool allowPrerelease,
    bool preferHighest)
  {
    // Entries that do not parse as a NuGet version are dropped silently; if none parse, nothing
    // can be selected.
    var candidates = availableVersions
      .Select(text => NuGetVersion.TryParse(text, out var parsed) ? parsed : null)
      .Where(version => version is not null)
      .Select(version => version!)
      .ToList();

    if (candidates.Count == 0) return null;

    // An exact constraint the package store actually carries resolves to that version
    // even when it is a prerelease: an explicit request for 1.0.0-rc.3 has exactly one
    // way to be satisfied, so prerelease-exclusion does not apply.
    if (NuGetVersion.TryParse(versionConstraint, out var exact))
    {
      var exactMatch = candidates.FirstOrDefault(candidate => candidate.Equals(exact));
      if (exactMatch is not null) return exactMatch;
    }

    // A floating constraint such as 1.* always takes the range's best match, so preferHighest
    // applies only to fixed ranges.
    var isFloating = versionConstraint.Contains('*');

    // A constraint that itself names a prerelease, for example [1.0.0-beta, 2.0.0), opts in to
    // prerelease candidates even when allowPrerelease is false.
    var wantPrerelease = allowPrerelease || versionConstraint.Contains('-');
    var range = ParseConstraint(versionConstraint);

    // Reached only when the constraint is neither a range nor an exact version, so nothing is
    // selected.
    if (range is null) return null;

    var matching = candidates
      .Where(candidate => (wantPrerelease || !candidate.IsPrerelease) && range.Satisfies(candidate))
      .ToList();

    if (matching.Count == 0) return null;

    if (isFloating)
    {
      return range.FindBestMatch(matching);
    }

    // For [1.0.0, 2.0.0) with 1.0.0, 1.5.0 and 1.9.0 on offer, this yields 1.9.0 when
    // preferHighest is set and 1.0.0 otherwise.
    return preferHighest ? matching.Max() : matching.Min();
  }

  private static VersionRange? ParseConstraint(string versionConstraint)
  {
    // Floating is allowed here so that wildcard constraints parse as ranges rather than failing.
    if (VersionRange.TryParse(versionConstraint, allowFloating: true, out var range) && range is not null)
      return range;

    // A constraint that is neither a NuGet range nor an exact version (a typo, or a
    // version from some other scheme) selects nothing rather than matching loosely.
    return NuGetVersion.TryParse(versionConstraint, out var exact)
      ? new VersionRange(exact)
      : null;
  }
}
