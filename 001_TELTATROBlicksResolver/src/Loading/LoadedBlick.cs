namespace TELTATRO.Blicks.Resolver.Loading;

using System.Reflection;
using TELTATRO.Blicks.Contracts;

/// <summary>
/// A loaded Blick: its instance, its assembly and version, the load context holding it, its id and
/// the directory of its static web assets, if any.
/// </summary>
public record LoadedBlick(IBlick Blick, Assembly Assembly, string Version, BlickLoadContext Context, string BlickID, string? WwwrootPath);
