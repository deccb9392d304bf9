/*
 * Bundles the Blicks that loaded with flattened views for the host, computed once in the
 * constructor: the plugin instances, their assemblies without duplicates, and every Blick's nav
 * items and widgets, plus the names that could not be resolved.
 */
namespace TELTATRO.Blicks.Resolver.Loading;

using System.Reflection;

using TELTATRO.Blicks.Contracts;

public record LoadedBlick(IBlick Blick, Assembly Assembly, string Version, BlickLoadContext Context,
                          string BlickID, string? WwwrootPath);

public sealed class LoadedBlickSet
{
    public IReadOnlyList<LoadedBlick> Loaded { get; }
    public IReadOnlyList<IBlick> Blicks { get; }
    public IReadOnlyList<Assembly> Assemblies { get; }
    public IReadOnlyList<BlickNavItem> NavItems { get; }
    public IReadOnlyList<BlickWidget> Widgets { get; }
    public string? LayoutDirectory { get; }
    public IReadOnlyList<string> Unresolved { get; }

    /// <summary>
    /// An empty set is never ready, and a single unresolved name makes the set not ready even when
    /// others loaded.
    /// </summary>
    public bool IsReady => Loaded.Count > 0 && Unresolved.Count == 0;

    public LoadedBlickSet(IReadOnlyList<LoadedBlick> loaded, string? layoutDirectory, IReadOnlyList<string> unresolved)
    {
        Loaded = loaded;
        LayoutDirectory = layoutDirectory;
        Unresolved = unresolved;
        Blicks = loaded.Select(item => item.Blick).ToList();
        // Distinct keeps an assembly shared by several entries from appearing twice.
        Assemblies = loaded.Select(item => item.Assembly).Distinct().ToList();
        // GetNavItems and GetWidgets are called once here; later changes in a Blick are not
        // reflected in these lists.
        NavItems = loaded.SelectMany(item => item.Blick.GetNavItems()).ToList();
        Widgets = loaded.SelectMany(item => item.Blick.GetWidgets()).ToList();
    }
}
