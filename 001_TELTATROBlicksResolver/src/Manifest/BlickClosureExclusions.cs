using System;
using TELTATRO.Blicks.Contracts;
using TELTATRO.Blicks.Resolver.Loading;
using NuGet.Packaging;

namespace TELTATRO.Blicks.Resolver.Manifest;

/// <summary>
/// Which packages are never Blicks, and so are never closure routes.
/// </summary>
/// <remarks>
/// The contract assembly and the framework assemblies the Shell provides sit on every
/// dependency graph but are not Blicks, so they are never folded into a closure.
/// </remarks>
public static class BlickClosureExclusions
{
  /// <summary>
  /// The simple name of the contract assembly every Blick loads from the Shell.
  /// </summary>
  public static readonly string ContractAssemblyName = typeof(IBlick).Assembly.GetName().Name!;

  /// <summary>
  /// Whether a simple assembly name is provided by the Shell rather than by any Blick.
  /// </summary>
  public static bool IsFrameworkAssembly(string simpleName) =>
    BlickLoadContext.IsFrameworkAssembly(simpleName);

  /// <summary>
  /// Whether a package may never serve as a closure route, regardless of what its nuspec says.
  /// </summary>
  public static bool IsAlwaysExcludedFromClosure(string packageID) =>
    string.Equals(packageID, ContractAssemblyName, StringComparison.OrdinalIgnoreCase)
    || IsFrameworkAssembly(packageID);
}
