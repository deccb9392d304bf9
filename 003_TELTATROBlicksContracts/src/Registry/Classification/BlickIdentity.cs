using System.Text.RegularExpressions;

namespace TELTATRO.Blicks.Contracts.Registry.Classification;

/// <summary>
/// The shape a Blick id, group and version must have before any of them becomes a file name, a
/// path segment or a URL segment. Ids and groups follow NuGet's package-id rule; a version is a
/// SemVer 2 string. An empty value is never valid.
/// </summary>
public static partial class BlickIdentity
{
    /// <summary>NuGet's own ceiling on a package id's length.</summary>
    private const int MaxIDLength = 100;

    public static bool IsValidBlickID(string? blickID) => IsPackageID(blickID);

    public static bool IsValidGroup(string? group) => IsPackageID(group);

    public static bool IsValidVersion(string? version) => !string.IsNullOrEmpty(version) && SemVer2().IsMatch(version);

    private static bool IsPackageID(string? value) =>
        !string.IsNullOrEmpty(value) && value.Length <= MaxIDLength && PackageID().IsMatch(value);

    /// <summary>Letters, digits and '_', with '.' or '-' only between them.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9_]+([.-][A-Za-z0-9_]+)*$")]
    private static partial Regex PackageID();

    [GeneratedRegex(@"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(-((0|[1-9]\d*|\d*[A-Za-z-][0-9A-Za-z-]*)(\.(0|[1-9]\d*|\d*[A-Za-z-][0-9A-Za-z-]*))*))?(\+[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*)?$")]
    private static partial Regex SemVer2();
}
