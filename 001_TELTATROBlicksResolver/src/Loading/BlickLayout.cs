/*
 * Turns a plug-in package into files on disk. Extract writes the chosen lib assembly, its sibling
 * lib assemblies and any static web assets into one directory and returns a BlickLayout naming
 * them. ExtractDependency adds another package's lib assemblies to that same directory, and
 * ReadLibAssemblyNames only lists them. All three pick the lib group nearest to net10.0 through
 * the shared TargetFramework. Every write goes through ContainedPath, so no entry lands outside
 * its root, and through ExtractEntry, which creates parent folders and overwrites; sibling
 * assemblies already on disk are left alone, so the first package to write a name keeps it.
 */
namespace TELTATRO.Blicks.Resolver.Loading;

using System.IO.Compression;
using System.Reflection;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using TELTATRO.Common.Logging;

/// <summary>
/// Lays a restored package's compiled output out as a directory the host can load from by path — with its
/// lib assemblies beside it, so the host's AssemblyDependencyResolver can reassemble the graph.
///
/// All ZIP work goes through NuGet's PackageArchiveReader, which resolves entry names the way NuGet writes them.
/// </summary>
public sealed record BlickLayout(
    string AssemblyName,
    string AssemblyPath,
    string? WwwrootPath,
    IReadOnlySet<string>? WrittenFiles = null)
{
    /// <summary>
    /// Shared by all three public methods so they agree on the nearest lib group; a package with
    /// net8.0 and netstandard2.0 groups resolves to net8.0.
    /// </summary>
    private static readonly NuGetFramework TargetFramework = NuGetFramework.Parse("net10.0");

    /// <summary>
    /// Extracts <paramref name="assemblyName"/>'s lib output — the assembly, every other .dll its nearest
    /// compatible lib group ships, and whatever's under its staticwebassets root — into
    /// <paramref name="blickDirectory"/>.
    ///
    /// Given either a .nupkg or the .dll itself.
    /// </summary>
    public static BlickLayout Extract(string assemblyName, string nupkgPath, string blickDirectory)
    {
        // Created first in both shapes; the bare copy and every later ContainedPath call resolve
        // inside it.
        Directory.CreateDirectory(blickDirectory);

        // The bare-assembly shape: nothing else to extract.
        if (nupkgPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            // The copy takes the given assembly name whatever the source file is called, and
            // replaces an existing file.
            var copied = Path.Combine(blickDirectory, $"{assemblyName}.dll");
            File.Copy(nupkgPath, copied, overwrite: true);
            return new BlickLayout(assemblyName, copied, WwwrootPath: null,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.GetFileName(copied) });
        }

        using var reader = new PackageArchiveReader(File.OpenRead(nupkgPath));

        // The lib groups are materialised so GetNearest can compare them; with no compatible group
        // the method throws before any file is written.
        var group = NuGetFrameworkUtility.GetNearest(reader.GetLibItems().ToList(), TargetFramework, item => item.TargetFramework)
            ?? throw new BlickResolutionException(
                $"Package '{Path.GetFileName(nupkgPath)}' has no lib assemblies compatible with {TargetFramework.GetShortFolderName()}.");

        // The assembly named for the package when it ships one, otherwise the first assembly present.
        var entry = group.Items.FirstOrDefault(item => string.Equals(Path.GetFileName(item), $"{assemblyName}.dll", StringComparison.OrdinalIgnoreCase))
            ?? group.Items.FirstOrDefault(item => item.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            ?? throw new BlickResolutionException(
                $"Package '{Path.GetFileName(nupkgPath)}' contains no assembly for '{assemblyName}'.");

        // The main assembly is always written under the requested name, even when the fallback
        // picked a differently named entry, and it overwrites any existing file.
        var assemblyPath = ContainedPath(blickDirectory, $"{assemblyName}.dll", Path.GetFileName(nupkgPath));
        ExtractEntry(reader, entry, assemblyPath);

        var writtenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.GetFileName(assemblyPath) };

        // Every other assembly of the group lands beside the Blick; a file already present keeps its copy.
        foreach (var dependencyEntry in group.Items.Where(item => item.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
        {
            // Skips the entry already written as the main assembly, matched by its full entry
            // path.
            if (string.Equals(dependencyEntry, entry, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var targetPath = ContainedPath(blickDirectory, Path.GetFileName(dependencyEntry), Path.GetFileName(nupkgPath));
            // Recorded before the existence check, so WrittenFiles lists a sibling even when an
            // earlier copy was kept rather than rewritten.
            writtenFiles.Add(Path.GetFileName(targetPath));
            if (!File.Exists(targetPath))
            {
                ExtractEntry(reader, dependencyEntry, targetPath);
            }
        }

        // Null when the package has no static web asset files.
        string? wwwrootPath = ExtractStaticWebAssets(reader, assemblyName, blickDirectory);

        return new BlickLayout(
            assemblyName,
            assemblyPath,
            wwwrootPath,
            writtenFiles);
    }

    /// <summary>
    /// Lays a non-Blick dependency package's compiled lib assemblies into <paramref name="blickDirectory"/>.
    /// Writes every lib-assembly entry of the nearest compatible framework group, except those named in
    /// <paramref name="skipAssemblies"/>; an entry already present at the target keeps its file.
    /// Returns false iff the package declares lib assemblies but none is compatible with net10.0.
    /// Returns true otherwise, including when the package ships no lib assembly.
    /// </summary>
    public static bool ExtractDependency(string nupkgPath, string blickDirectory, IErrorLogger logger,
        IReadOnlySet<string>? skipAssemblies = null)
    {
        using var reader = new PackageArchiveReader(File.OpenRead(nupkgPath));

        var libGroups = reader.GetLibItems().ToList();
        var group = NuGetFrameworkUtility.GetNearest(libGroups, TargetFramework, item => item.TargetFramework);
        if (group is null)
        {
            // No declared lib group is compatible with net10.0: warn when assemblies exist for other frameworks.
            var givenFrameworks = libGroups
                .Where(g => g.Items.Any(item => item.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
                .Select(g => g.TargetFramework.GetShortFolderName())
                .ToList();
            // A package with no lib group, or whose groups hold no .dll, gives an empty list and
            // returns true without a warning.
            if (givenFrameworks.Count > 0)
            {
                logger.AddWarningToErrorLog(
                    $"[BlickLayout] Dependency '{Path.GetFileName(nupkgPath)}' ships lib assemblies but none compatible " +
                    $"with {TargetFramework.GetShortFolderName()} (available: {string.Join(", ", givenFrameworks)}). It will NOT be laid out into " +
                    $"'{Path.GetFileName(blickDirectory)}'; the Blick may fail to load it at runtime with a FileNotFoundException.",
                    LogMetaData.None);

                return false;
            }

            return true;
        }

        foreach (var entry in group.Items.Where(entry => entry.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
        {
            // Skip names are simple names without extension, e.g. 'Foo' for 'lib/net8.0/Foo.dll';
            // the set's own comparer decides whether case matters.
            if (skipAssemblies is not null && skipAssemblies.Contains(Path.GetFileNameWithoutExtension(entry)))
            {
                continue;
            }

            var targetPath = ContainedPath(blickDirectory, Path.GetFileName(entry), Path.GetFileName(nupkgPath));
            // Files already present, such as those the Blick's own package wrote, are kept as they
            // are.
            if (!File.Exists(targetPath))
            {
                ExtractEntry(reader, entry, targetPath);
            }
        }

        return true;
    }

    /// <summary>
    /// Lists the simple names of the nearest group's lib assemblies without extracting anything,
    /// e.g. 'lib/net8.0/Foo.dll' gives 'Foo'; a non-.nupkg path or a package with no compatible
    /// group gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> ReadLibAssemblyNames(string nupkgPath)
    {
        // A loose dll ships no declared lib closure to enumerate.
        if (!nupkgPath.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<string>();
        }

        using var reader = new PackageArchiveReader(File.OpenRead(nupkgPath));
        var group = NuGetFrameworkUtility.GetNearest(
                    reader.GetLibItems().ToList(), TargetFramework, item => item.TargetFramework);

        if (group is null)
        {
            return Array.Empty<string>();
        }

        return group.Items
            .Where(item => item.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            .Select(item => Path.GetFileNameWithoutExtension(item))
            .ToList();
    }

    /// <summary>
    /// Static web assets: 'staticwebassets/...' becomes '&lt;name&gt;.wwwroot/...'.
    /// </summary>
    static string? ExtractStaticWebAssets(PackageArchiveReader reader, string assemblyName, string blickDirectory)
    {
        // Entries ending in a slash are folder markers and are dropped, so only files are copied.
        var assetEntries = reader.GetFiles("staticwebassets")
            .Where(entry => !entry.EndsWith("/"))
            .ToList();

        if (assetEntries.Count is 0)
        {
            return null;
        }

        var wwwrootPath = Path.Combine(blickDirectory, $"{assemblyName}.wwwroot");
        Directory.CreateDirectory(wwwrootPath);

        foreach (var entry in assetEntries)
        {
            // Strips the prefix: 'staticwebassets/css/site.css' becomes 'css/site.css' and is
            // written to '<name>.wwwroot/css/site.css' with platform separators.
            var relative = entry["staticwebassets/".Length..];
            if (string.IsNullOrEmpty(relative))
            {
                continue;
            }

            // Unlike sibling assemblies, assets overwrite existing files; the assembly name labels
            // any containment error.
            var targetPath = ContainedPath(wwwrootPath, relative.Replace('/', Path.DirectorySeparatorChar), assemblyName);
            ExtractEntry(reader, entry, targetPath);
        }

        return wwwrootPath;
    }

    /// <summary>
    /// Resolves a package-declared relative path INSIDE the layout directory it must never leave;
    /// a path that breaks out fails loudly.
    /// </summary>
    static string ContainedPath(string root, string relativeEntry, string packageLabel)
    {
        var normalizedRoot = Path.GetFullPath(root);
        // Appending the separator keeps a sibling folder such as '/blicks/foo2' from passing as
        // inside '/blicks/foo'.
        var rootWithSeparator = normalizedRoot.EndsWith(Path.DirectorySeparatorChar)
            ? normalizedRoot
            : normalizedRoot + Path.DirectorySeparatorChar;
        // GetFullPath collapses '..' segments: with root '/blicks/foo', entry '../bar.dll'
        // resolves to '/blicks/bar.dll' and is rejected; a rooted entry replaces the root in
        // Path.Combine and is rejected the same way.
        var resolved = Path.GetFullPath(Path.Combine(normalizedRoot, relativeEntry));
        if (!resolved.StartsWith(rootWithSeparator, StringComparison.Ordinal))
        {
            throw new BlickResolutionException(
                $"Refusing extraction of package entry '{relativeEntry}' from '{packageLabel}': it " +
                $"resolves to '{resolved}', outside the layout directory '{normalizedRoot}'. This is a " +
                "path-traversal attempt.");
        }

        return resolved;
    }

    static void ExtractEntry(PackageArchiveReader reader, string entry, string targetPath)
    {
        // Creates any nested folders an asset path needs; FileMode.Create truncates an existing
        // file, so callers that must keep one check for it first.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        using var source = reader.GetStream(entry);
        using var destination = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
        source.CopyTo(destination);
    }
}
