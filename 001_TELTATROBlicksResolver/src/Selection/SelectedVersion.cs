using System.Collections.Generic;

namespace TELTATRO.Blicks.Resolver.Selection;

/// <summary>
/// One Blick pinned to the concrete version it resolved to.
/// </summary>
/// <param name="BlickID">The Blick's symbolic name.</param>
/// <param name="PackageVersion">The exact version, as the repository reports it.</param>
public record SelectedVersion(string BlickID, string PackageVersion);

/// <summary>
/// The outcome of resolving a Blick set: every requested Blick, pinned.
/// </summary>
/// <remarks>
/// Deliberately "list of name-version tuples in the order the Blicks were requested"
/// rather than an unordered mapping.
/// </remarks>
public record SelectedVersions(IReadOnlyList<SelectedVersion> Items)
{
  /// <summary>Builds an instance from ordered (name, version) tuples.</summary>
  public static SelectedVersions Of(params (string BlickID, string PackageVersion)[] items)
  {
    // The list keeps the tuple order, so Items lists the Blicks in the order they were requested.
    var selections = new List<SelectedVersion>(items.Length);

    // Duplicate names are not merged; each tuple becomes its own entry.
    foreach (var (blickID, packageVersion) in items)
      selections.Add(new SelectedVersion(blickID, packageVersion));

    return new SelectedVersions(selections);
  }
}
