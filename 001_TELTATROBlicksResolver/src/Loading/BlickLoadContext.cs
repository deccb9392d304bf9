/*
 * Gives each Blick its own AssemblyLoadContext, named after its assembly file. Load first decides
 * whether a name is shared with the host; shared names return null so the default context supplies
 * them. Other names are resolved through the .deps.json resolver and then by a file named '<simple
 * name>.dll' in the Blick's folder, where BlickLayout places sibling assemblies. Native libraries
 * go only through the resolver.
 */
namespace TELTATRO.Blicks.Resolver.Loading;

using System.Reflection;
using System.Runtime.Loader;

/// <summary>
/// One Blick's load context. It loads the Blick's own dependencies by path through an
/// AssemblyDependencyResolver that reads the .deps.json beside the .dll, falling back to the Blick's
/// own directory. The contract assembly, framework assemblies and shared platform assemblies are
/// deferred to the default context, so types crossing the boundary stay assignable.
/// </summary>
public sealed class BlickLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;
    private readonly string _privateDirectory;
    private readonly string _contractAssemblyName;
    private readonly IReadOnlySet<string> _sharedPlatformAssemblies;
    private readonly IReadOnlySet<string> _privateOverrides;

    /// <summary>
    /// <paramref name="sharedPlatformAssemblies"/> are assemblies that must NOT be loaded into this
    /// context — they defer upward to the default context.
    /// <paramref name="privateOverrides"/> are assemblies this Blick ships privately; they load in THIS
    /// context even when they would otherwise be shared. Names compare with StringComparer.OrdinalIgnoreCase.
    /// </summary>
    public BlickLoadContext(
        string blickAssemblyPath,
        string contractAssemblyName,
        IReadOnlySet<string>? sharedPlatformAssemblies = null,
        IReadOnlySet<string>? privateOverrides = null)
        : base("Blick:" + Path.GetFileNameWithoutExtension(blickAssemblyPath))
    {
        _resolver = new AssemblyDependencyResolver(blickAssemblyPath);
        // Made a full path so probing does not depend on the current directory.
        _privateDirectory = Path.GetDirectoryName(Path.GetFullPath(blickAssemblyPath))!;
        _contractAssemblyName = contractAssemblyName;
        // Absent sets become empty case-insensitive sets; supplied sets keep whatever comparer
        // they were built with.
        _sharedPlatformAssemblies = sharedPlatformAssemblies
            ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _privateOverrides = privateOverrides
            ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // A null name is checked as an empty string rather than failing.
        if (IsShared(assemblyName.Name ?? string.Empty))
        {
            return null;
        }

        // The deps.json answer wins; the folder probe catches assemblies copied beside the Blick
        // but not listed there.
        var resolved = _resolver.ResolveAssemblyToPath(assemblyName)
            ?? ProbePrivateDirectory(assemblyName.Name);
        if (resolved is not null)
        {
            return this.LoadFromAssemblyPath(resolved);
        }

        return null; // default context: the contract assembly and everything already there
    }

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        // Returning IntPtr.Zero hands the lookup back to the runtime's default native probing.
        var resolved = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        return resolved is not null
            ? this.LoadUnmanagedDllFromPath(resolved)
            : IntPtr.Zero;
    }

    private string? ProbePrivateDirectory(string? simpleName)
    {
        if (string.IsNullOrEmpty(simpleName))
        {
            return null;
        }

        var candidate = Path.Combine(_privateDirectory, simpleName + ".dll");
        return File.Exists(candidate) ? candidate : null;
    }

    private bool IsShared(string simpleName)
    {
        // Private overrides beat every shared rule: with 'System.Text.Json' among the overrides,
        // the Blick loads its own copy even though the name starts with 'System.'.
        return !_privateOverrides.Contains(simpleName)
            && (string.Equals(simpleName, _contractAssemblyName, StringComparison.OrdinalIgnoreCase)
                || IsFrameworkAssembly(simpleName)
                || this._sharedPlatformAssemblies.Contains(simpleName));
    }

    /// <summary>Framework-space assembly names — always loaded by the default context so framework
    /// types behave the same across contexts.</summary>
    internal static bool IsFrameworkAssembly(string simpleName)
    {
        // Prefix tests are case-insensitive and include the dot, so 'System.Memory' matches while
        // 'Systemic' does not.
        return simpleName.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase)
            || simpleName.StartsWith("System.", StringComparison.OrdinalIgnoreCase)
            || simpleName.Equals("netstandard", StringComparison.OrdinalIgnoreCase)
            || simpleName.Equals("mscorlib", StringComparison.OrdinalIgnoreCase);
    }
}
