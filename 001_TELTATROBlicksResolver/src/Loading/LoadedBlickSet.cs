/*
 * Collects the results of loading Blicks into read-only views computed once, in the constructor.
 * Blicks and the assembly list follow the given order. Navigation items and widgets are requested
 * from each Blick at construction, so later changes inside a Blick are not reflected here.
 */
using System.Reflection;
using TELTATRO.Blicks.Contracts;

namespace TELTATRO.Blicks.Resolver.Loading;

/// <summary>
/// The product of loading a set of Blicks: each <see cref="LoadedBlick"/>, their instances and
/// assemblies, their navigation items and widgets, the layout directory they were installed through,
/// and the names that could not be resolved.
/// </summary>
public sealed class LoadedBlickSet
{
    public IReadOnlyList<LoadedBlick> Loaded { get; }

    /// <summary>The loaded Blicks' IBlick instances, one per <see cref="Loaded"/> entry, in the same order.</summary>
    public IReadOnlyList<IBlick> Blicks { get; }

    /// <summary>The loaded Blicks' assemblies, deduplicated.</summary>
    public IReadOnlyList<Assembly> Assemblies { get; }

    /// <summary>Every navigation item from every loaded Blick, in <see cref="Loaded"/> order.</summary>
    public IReadOnlyList<BlickNavItem> NavItems { get; }

    /// <summary>Every widget from every loaded Blick, in <see cref="Loaded"/> order.</summary>
    public IReadOnlyList<BlickWidget> Widgets { get; }

    /// <summary>The deployment layout the set was installed through.</summary>
    public string LayoutDirectory { get; }

    /// <summary>Names that could not be resolved.</summary>
    public IReadOnlyList<string> Unresolved { get; }

    /// <summary>At least one Blick loaded and nothing left <see cref="Unresolved"/>.</summary>
    public bool IsReady => Loaded.Count > 0 && Unresolved.Count == 0;

    /// <param name="loaded">Loaded Blicks, each retaining its load context.</param>
    /// <param name="layoutDirectory">The deployment layout the set was installed through.</param>
    /// <param name="unresolved">Names that could not be resolved.</param>
    public LoadedBlickSet(
        IReadOnlyList<LoadedBlick> loaded,
        string layoutDirectory,
        IReadOnlyList<string> unresolved)
    {
        // The given lists are stored as passed, not copied, so Loaded and Unresolved track any
        // later change the caller makes to them.
        Loaded = loaded;
        LayoutDirectory = layoutDirectory;
        Unresolved = unresolved;
        Blicks = loaded.Select(item => item.Blick).ToList();
        // Distinct keeps the first occurrence, so two entries sharing one assembly list it once,
        // in first-seen order.
        Assemblies = loaded.Select(candidate => candidate.Assembly).Distinct().ToList();

        // Built eagerly; an exception from any Blick's GetNavItems or GetWidgets propagates out of
        // the constructor and no set is created.
        NavItems = loaded.SelectMany(item => item.Blick.GetNavItems()).ToList();
        Widgets = loaded.SelectMany(item => item.Blick.GetWidgets()).ToList();
    }
}
