/*
 * Extracts a version from "id.version[.nupkg]" with a case-insensitive id match:
 * "My.Blick.1.2.3.nupkg" with id "My.Blick" yields 1.2.3, and anything else yields null.
 */
using NuGet.Versioning;

namespace TELTATRO.Blicks.Resolver.Sources;

public static class NupkgFilenameIdentity
{
    public static NuGetVersion? VersionFromFileName(string fileName, string blickID)
    {
        var stem = fileName.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase)
            ? fileName[..^".nupkg".Length]
            : fileName;

        if (stem.Length <= blickID.Length + 1) return null;

        if (stem[blickID.Length] != '.') return null;

        if (!string.Equals(stem[..blickID.Length], blickID, StringComparison.OrdinalIgnoreCase)) return null;

        return NuGetVersion.TryParse(stem[(blickID.Length + 1)..], out var version) ? version : null;
    }
}
