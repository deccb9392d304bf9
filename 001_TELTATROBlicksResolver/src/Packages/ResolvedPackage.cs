using System;

namespace TELTATRO.Blicks.Resolver.Packages;

/// <summary>
/// A Blick's download target: where its package file sits once resolved, materialized,
/// and verified.
/// </summary>
/// <param name="ID">The Blick's package id.</param>
/// <param name="Version">The resolved, exact version.</param>
/// <param name="NupkgPath">Absolute path to the package file.</param>
/// <param name="ExpectedHash">
/// The catalog-declared hash carried through verbatim, or <c>null</c> when the
/// upstream had none.
/// </param>
public sealed record ResolvedPackage(
  string ID,
  string Version,
  string NupkgPath,
  string? ExpectedHash);
