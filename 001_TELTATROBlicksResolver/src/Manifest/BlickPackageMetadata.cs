using System;
using System.Collections.Generic;
using System.IO;
using NuGet.Packaging;

namespace TELTATRO.Blicks.Resolver.Manifest;

/// <summary>
/// Reads the <c>blick-private:</c> nuspec tags of a package.
/// </summary>
/// <remarks>
/// The reader is best-effort: a path that is not an existing <c>.nupkg</c> yields no tags.
/// </remarks>
public static class BlickPackageMetadata
{
  private const string PrivateOverridePrefix = "blick-private:";

  /// <summary>
  /// Collects the closure members this package declares private with a
  /// <c>blick-private:</c> tag.
  /// </summary>
  /// <returns>
  /// Exactly the explicit <c>blick-private:&lt;package-id&gt;</c> entries.
  /// </returns>
  public static IReadOnlySet<string> ReadPrivateOverrides(string nupkgPath)
  {
    var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // A missing file or a wrong extension yields an empty set instead of throwing; a corrupt
    // archive still throws from the reader.
    if (!nupkgPath.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase) || !File.Exists(nupkgPath))
      return declared;

    using var reader = new PackageArchiveReader(File.OpenRead(nupkgPath));

    // The prefix is compared case-insensitively.
    var tags = reader.NuspecReader.GetTags() ?? string.Empty;

    // Tags may be separated by spaces, semicolons or commas, and empty pieces are skipped.
    foreach (var raw in tags.Split(new[] { ' ', ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
    {
      if (!raw.StartsWith(PrivateOverridePrefix, StringComparison.OrdinalIgnoreCase))
        continue;

      // Tags such as "blick-private:" with nothing after the prefix are ignored; repeated ids
      // collapse because the set ignores case.
      var id = raw[PrivateOverridePrefix.Length..].Trim();
      if (id.Length > 0)
        declared.Add(id);
    }

    return declared;
  }
}
