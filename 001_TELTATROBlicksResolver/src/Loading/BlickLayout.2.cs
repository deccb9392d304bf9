/*
 * Lays a plugin package out on disk and loads it in isolation. Extract either copies a bare .dll
 * or unpacks a .nupkg: it takes the lib assemblies from the group nearest net10.0 and puts any
 * staticwebassets content into a "<name>.wwwroot" folder. ExtractDependency adds a dependency
 * package's assemblies to the same directory and keeps files that are already there, so the order
 * of calls decides which copy is used. Every write target passes through ContainedPath, which
 * rejects entries that resolve outside the layout directory. BlickLoadContext then loads from that
 * directory; it hands the contract assembly, framework-prefixed names and a configurable shared
 * set to the default context so their types match the host's, unless a name is listed as a private
 * override.
 */
namespace TELTATRO.Blicks.Resolver.Loading;

using System.Runtime.Loader;

using NuGet.Frameworks;
using NuGet.Packaging;

/// <summary>
/// One laid-out Blick: the path its main assembly was written to and, only when the package carries
/// static web assets, the folder they were extracted to (null otherwise).
/// </summary>
public sealed record BlickLayout(string AssemblyName, string AssemblyPath, string? WwwrootPath)
{
    /// <summary>
    /// Every package read here is matched against this framework to choose its single compatible
    /// lib group.
    /// </summary>
    private static readonly NuGetFramework TargetFramework = NuGetFramework.Parse("net10.0");

    public static BlickLayout Extract(string assemblyName, string nupkgPath, string blickDirectory)
    {
        Directory.CreateDirectory(blickDirectory);

        // A path ending in .dll is treated as a bare assembly and copied as "<assemblyName>.dll"
        // with overwrite; no dependencies or web assets are produced in this case.
        if (nupkgPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            var copied = Path.Combine(blickDirectory, $"{assemblyName}.dll");
            File.Copy(nupkgPath, copied, overwrite: true);
            return new(assemblyName, copied, null);
        }

        using var reader = new PackageArchiveReader(File.OpenRead(nupkgPath));

        var libItems = reader.GetLibItems().ToList();
        // GetNearest picks the most specific compatible group. For example, a package with net8.0
        // and netstandard2.0 folders yields net8.0. A package with no compatible group throws
        // instead of returning a partial layout.
        var nearest = NuGetFrameworkUtility.GetNearest(libItems, TargetFramework, group => group.TargetFramework)
            ?? throw new BlickResolutionException(
                $"Package '{Path.GetFileName(nupkgPath)}' has no lib assemblies compatible with {TargetFramework.GetShortFolderName()}.");

        // The DLL whose file name matches the requested assembly is preferred; otherwise the first
        // DLL in the group is used, and it is still written under the requested name.
        var libEntry = nearest.Items.FirstOrDefault(item => string.Equals(Path.GetFileName(item), $"{assemblyName}.dll",
                                                                StringComparison.OrdinalIgnoreCase))
                    ?? nearest.Items.FirstOrDefault(item => item.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    ?? throw new BlickResolutionException(
                        $"Package '{Path.GetFileName(nupkgPath)}' contains no assembly for '{assemblyName}'.");

        var assemblyPath = ContainedPath(blickDirectory, $"{assemblyName}.dll", Path.GetFileName(nupkgPath));
        ExtractEntry(reader, libEntry, assemblyPath);

        // The other DLLs of the same group are placed next to the main assembly; an existing file
        // is kept, so whatever was extracted earlier wins.
        foreach (var entry in nearest.Items.Where(entry => entry.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
        {
            if (string.Equals(entry, libEntry, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var dependencyPath = ContainedPath(blickDirectory, Path.GetFileName(entry), Path.GetFileName(nupkgPath));
            if (!File.Exists(dependencyPath))
            {
                ExtractEntry(reader, entry, dependencyPath);
            }
        }

        var wwwrootPath = ExtractStaticWebAssets(reader, assemblyName, blickDirectory);

        return new(assemblyName, assemblyPath, wwwrootPath);
    }

    /// <summary>
    /// Returns false only when the package has DLLs but none in a compatible group, after logging a
    /// warning; a package with no lib DLLs at all returns true because there is nothing to lay out.
    /// </summary>
    public static bool ExtractDependency(string nupkgPath, string blickDirectory, TELTATRO.Common.Logging.IErrorLogger logger,
                                         System.Collections.Generic.IReadOnlySet<string>? skipAssemblies = null)
    {
        using var reader = new PackageArchiveReader(File.OpenRead(nupkgPath));

        var nearest = NuGetFrameworkUtility.GetNearest(reader.GetLibItems().ToList(), TargetFramework,
                                                       group => group.TargetFramework);

        if (nearest is null)
        {
            var availableTfms = reader.GetLibItems().Where(group => group.Items.Any(item => item.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
                                      .Select(group => group.TargetFramework.GetShortFolderName()).ToList();
            if (availableTfms.Count > 0)
            {
                logger.AddWarningToErrorLog($"[BlickLayout] Dependency '{Path.GetFileName(nupkgPath)}' ships lib assemblies but none compatible with {TargetFramework.GetShortFolderName()} " +
                                            $"(available: {string.Join(", ", availableTfms)}). It will NOT be laid out into '{Path.GetFileName(blickDirectory)}'; the Blick may fail to load it at runtime with a FileNotFoundException.",
                                            TELTATRO.Common.Logging.LogMetaData.None);
                return false;
            }

            return true;
        }

        foreach (var entry in nearest.Items.Where(item => item.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
        {
            // Skipped names are matched by simple name without extension, using whatever comparer
            // the caller's set was built with.
            if (skipAssemblies is not null && skipAssemblies.Contains(Path.GetFileNameWithoutExtension(entry)))
            {
                continue;
            }

            var target = ContainedPath(blickDirectory, Path.GetFileName(entry), Path.GetFileName(nupkgPath));
            if (File.Exists(target))
            {
                continue;
            }

            ExtractEntry(reader, entry, target);
        }

        return true;
    }

    /// <summary>
    /// Lists the simple names of the DLLs in the nearest group. Any path not ending in .nupkg,
    /// including a bare .dll, yields an empty list, as does a package without a compatible group.
    /// </summary>
    public static IReadOnlyList<string> ReadLibAssemblyNames(string nupkgPath)
    {
        if (!nupkgPath.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<string>();
        }

        using var reader = new PackageArchiveReader(File.OpenRead(nupkgPath));
        var nearest = NuGetFrameworkUtility.GetNearest(reader.GetLibItems().ToList(), TargetFramework,
                                                       group => group.TargetFramework);
        if (nearest is null)
        {
            return Array.Empty<string>();
        }

        return nearest.Items.Where(item => item.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                      .Select(item => Path.GetFileNameWithoutExtension(item)).ToList();
    }

    private static string? ExtractStaticWebAssets(PackageArchiveReader reader, string assemblyName, string blickDirectory)
    {
        // Directory entries ending in "/" are dropped; with no files left it returns null and
        // creates no wwwroot folder.
        var entries = reader.GetFiles("staticwebassets").Where(entry => !entry.EndsWith("/")).ToList();
        if (entries.Count == 0)
        {
            return null;
        }

        var wwwrootPath = Path.Combine(blickDirectory, $"{assemblyName}.wwwroot");
        Directory.CreateDirectory(wwwrootPath);

        foreach (var entry in entries)
        {
            // Strips the prefix, e.g. "staticwebassets/css/site.css" becomes "css/site.css", which
            // is then rebuilt with platform separators under the wwwroot folder.
            var relative = entry["staticwebassets/".Length..];
            if (string.IsNullOrEmpty(relative))
            {
                continue;
            }

            var target = ContainedPath(wwwrootPath, relative.Replace('/', Path.DirectorySeparatorChar), assemblyName);
            ExtractEntry(reader, entry, target);
        }

        return wwwrootPath;
    }

    /// <summary>
    /// Resolves the entry against the root and requires the full path to start with the root plus a
    /// separator. The trailing separator stops a sibling such as "/blicks/appx" from passing for
    /// root "/blicks/app", and "../x.dll" resolves to the parent and throws. Comparison is ordinal.
    /// </summary>
    private static string ContainedPath(string root, string relativeEntry, string packageLabel)
    {
        var fullRoot = Path.GetFullPath(root);
        var rootPrefix = fullRoot.EndsWith(Path.DirectorySeparatorChar) ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(Path.Combine(fullRoot, relativeEntry));

        if (!candidate.StartsWith(rootPrefix, StringComparison.Ordinal))
        {
            throw new BlickResolutionException(
                $"Refusing extraction of package entry '{relativeEntry}' from '{packageLabel}': it resolves to '{candidate}', outside the layout directory '{fullRoot}'. This is a path-traversal attempt.");
        }

        return candidate;
    }

    /// <summary>
    /// Creates parent directories so nested asset paths work; FileMode.Create truncates any
    /// existing file at the target.
    /// </summary>
    private static void ExtractEntry(PackageArchiveReader reader, string entry, string targetPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        using var source = reader.GetStream(entry);
        using var destination = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
        source.CopyTo(destination);
    }
}

public sealed class BlickLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;
    private readonly string _privateDirectory;
    private readonly string _contractAssemblyName;
    private readonly IReadOnlySet<string> _sharedPlatformAssemblies;
    private readonly IReadOnlySet<string> _privateOverrides;

    public BlickLoadContext(string blickAssemblyPath, string contractAssemblyName,
                            IReadOnlySet<string>? sharedPlatformAssemblies = null,
                            IReadOnlySet<string>? privateOverrides = null)
        : base($"Blick:{Path.GetFileNameWithoutExtension(blickAssemblyPath)}", isCollectible: false)
    {
        _resolver = new AssemblyDependencyResolver(blickAssemblyPath);
        _privateDirectory = Path.GetDirectoryName(Path.GetFullPath(blickAssemblyPath))!;
        _contractAssemblyName = contractAssemblyName;
        _sharedPlatformAssemblies = sharedPlatformAssemblies ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _privateOverrides = privateOverrides ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returning null defers to the default context, so shared names bind to the host's copy. Other
    /// names are resolved through the assembly's deps.json, then by probing "&lt;name&gt;.dll" in
    /// the Blick's own directory, which covers files laid out there without a deps entry.
    /// </summary>
    protected override System.Reflection.Assembly? Load(System.Reflection.AssemblyName assemblyName)
    {
        if (IsShared(assemblyName.Name ?? string.Empty))
        {
            return null;
        }

        var resolved = _resolver.ResolveAssemblyToPath(assemblyName) ?? ProbePrivateDirectory(assemblyName.Name);
        return resolved is null ? null : LoadFromAssemblyPath(resolved);
    }

    /// <summary>
    /// Returning zero lets the runtime fall back to its default native library probing.
    /// </summary>
    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        var path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        return path is not null ? LoadUnmanagedDllFromPath(path) : nint.Zero;
    }

    private string? ProbePrivateDirectory(string? simpleName)
    {
        if (string.IsNullOrEmpty(simpleName))
        {
            return null;
        }

        var candidate = Path.Combine(_privateDirectory, $"{simpleName}.dll");
        return File.Exists(candidate) ? candidate : null;
    }

    /// <summary>
    /// Private overrides are checked first, so a listed name loads privately even if it equals the
    /// contract name, has a framework prefix or is in the shared set.
    /// </summary>
    private bool IsShared(string simpleName)
    {
        if (_privateOverrides.Contains(simpleName))
        {
            return false;
        }

        return string.Equals(simpleName, _contractAssemblyName, StringComparison.OrdinalIgnoreCase)
            || IsFrameworkAssembly(simpleName)
            || _sharedPlatformAssemblies.Contains(simpleName);
    }

    /// <summary>
    /// Prefix matching means any package assembly named "Microsoft.*" or "System.*" is also shared
    /// unless it is overridden.
    /// </summary>
    internal static bool IsFrameworkAssembly(string simpleName)
        => simpleName.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase)
        || simpleName.StartsWith("System.", StringComparison.OrdinalIgnoreCase)
        || simpleName.Equals("netstandard", StringComparison.OrdinalIgnoreCase)
        || simpleName.Equals("mscorlib", StringComparison.OrdinalIgnoreCase);
}
