/*
 * Lists, for one Blick's layout folder, every compile-time assembly reference made by a bundled
 * DLL that no source can supply. Validate enumerates the top-level DLLs and records their bare
 * names as the layout set. It then reads each file's reference table through
 * ReadAssemblyReferences and passes every name to CanBeSupplied, which tries the contract,
 * framework, shared-platform and layout sources in turn. Each name that no source accepts becomes
 * one BundledAssemblyGap, and nothing is loaded or executed along the way.
 */
using System.Collections.Frozen;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace TELTATRO.Blicks.Resolver.Manifest;

/// <summary>
/// Walks each candidate <c>Blick</c>'s shipped bundled-assembly closure and validates that every
/// compile-time <see cref="AssemblyReference"/> can be supplied. Pure metadata: it reads each
/// <c>.dll</c> as a PE image and its <c>AssemblyReferences</c>; it never executes the bundled code.
/// </summary>
public static class BundledAssemblyPreflight
{
    /// <summary>
    /// A reference can be supplied when it is the shared contract, a framework assembly, a
    /// shared-platform manifest member the host provides, or an assembly laid into the Blick.
    /// </summary>
    public static IReadOnlyList<BundledAssemblyGap> Validate(
        string blickName,
        string layoutDirectory,
        IReadOnlySet<string> sharedPlatformAssemblies,
        IReadOnlySet<string> privateOverrides,
        string contractAssemblyName)
    {
        // A missing folder yields an empty list rather than an exception, so callers can run the
        // preflight for every Blick without checking first.
        if (!Directory.Exists(layoutDirectory))
        {
            // No resolved closure yet (empty Blick). Nothing to validate.
            return Array.Empty<BundledAssemblyGap>();
        }

        // Only top-level files count; DLLs in subfolders are neither validated nor treated as
        // present in the layout.
        var bundledAssemblies = Directory.GetFiles(layoutDirectory, "*.dll", SearchOption.TopDirectoryOnly);
        // Sorting by file name keeps the gap order stable, since GetFiles returns files in no
        // guaranteed order.
        Array.Sort(bundledAssemblies, StringComparer.OrdinalIgnoreCase);

        // The closure already laid into the Blick — what a private-probe load can actually resolve.
        var presentInLayout = bundledAssemblies
            .Select(Path.GetFileNameWithoutExtension)
            .ToHashSet(StringComparer.OrdinalIgnoreCase)!;

        var gaps = new List<BundledAssemblyGap>();
        foreach (var bundledAssembly in bundledAssemblies)
        {
            // The bare file name serves as the assembly name, the same way presentInLayout is
            // keyed, so Foo.Bar.dll matches a reference to Foo.Bar in any letter case.
            var bundledName = Path.GetFileNameWithoutExtension(bundledAssembly)!;

            // References are de-duplicated per file, so one DLL reports each missing name at most
            // once, but two DLLs with the same missing reference each produce their own gap.
            foreach (var reference in ReadAssemblyReferences(bundledAssembly))
            {
                if (CanBeSupplied(reference, presentInLayout, sharedPlatformAssemblies, privateOverrides, contractAssemblyName))
                {
                    continue;
                }

                gaps.Add(new BundledAssemblyGap(blickName, bundledName, reference));
            }
        }

        return gaps;
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. For example, a reference named in both
    /// sharedPlatformAssemblies and privateOverrides skips the shared branch and passes only if its
    /// DLL sits in the layout.
    /// </summary>
    private static bool CanBeSupplied(
        string reference,
        IReadOnlySet<string> presentInLayout,
        IReadOnlySet<string> sharedPlatformAssemblies,
        IReadOnlySet<string> privateOverrides,
        string contractAssemblyName)
    {
        // The shared contract resolves through the default context's shared assembly load.
        if (string.Equals(reference, contractAssemblyName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Framework membership is decided by the load context's own test, so the preflight uses
        // the same rule as the load context.
        if (Loading.BlickLoadContext.IsFrameworkAssembly(reference))
        {
            return true;
        }

        // A shared-platform package assembly is only supplied when the Shell actually hosts it
        // and the Blick has not bet on its own copy. A private override means the bundled closure
        // carries its own (layout-resident) copy, so it must be present in the layout.
        if (sharedPlatformAssemblies.Contains(reference) && !privateOverrides.Contains(reference))
        {
            return true;
        }

        // Everything else must be a genuine assembly member of the bundled closure.
        return presentInLayout.Contains(reference);
    }

    /// <summary>
    /// Reads the <c>AssemblyReference</c> table of a managed assembly as a PE image. Returns
    /// empty for a non-managed / unreadable image (defensive — the closure is all managed).
    /// </summary>
    private static IReadOnlyList<string> ReadAssemblyReferences(string assemblyPath)
    {
        // Only BadImageFormatException is caught, so a native DLL counts as having no references,
        // while I/O failures such as a locked or missing file propagate to the caller.
        try
        {
            using var stream = File.OpenRead(assemblyPath);
            using var peReader = new PEReader(stream);
            // A PE image without CLI metadata, such as a native library, has no reference table to
            // read.
            if (!peReader.HasMetadata)
            {
                return Array.Empty<string>();
            }

            var metadataReader = peReader.GetMetadataReader();
            // Only the name of each reference row is read; version, culture and key are ignored,
            // so references to two versions of one assembly collapse into one name.
            return metadataReader.AssemblyReferences
                .Select(handle => metadataReader.GetString(metadataReader.GetAssemblyReference(handle).Name))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (BadImageFormatException)
        {
            return Array.Empty<string>();
        }
    }
}
