namespace TELTATRO.Blicks.Resolver.Manifest;

/// <summary>
/// A Blick that bundles an assembly carrying a declared dependency that nothing in its closure
/// provides.
/// </summary>
/// <remarks>
/// The reference is missing from every place the load context can find an assembly: the
/// framework, the Shell's shared platform manifest, and the files laid out with the Blick.
/// </remarks>
/// <param name="BlickName">The Blick whose folder holds the bundled DLL.</param>
/// <param name="BundledAssembly">The bundled assembly's simple name (shipped as <c>&lt;BundledAssembly&gt;.dll</c>).</param>
/// <param name="MissingReference">The declared dependency with no supply path under the selected closure.</param>
public sealed record BundledAssemblyGap(
  string BlickName,
  string BundledAssembly,
  string MissingReference)
{
  /// <summary>A human-readable account: what to do about it, and why it cannot work as-is.</summary>
  public string Remediation =>
    $"Blick '{BlickName}' bundles {BundledAssembly}.dll, which references {MissingReference} — " +
    $"but {MissingReference} is not a framework assembly, not a shared-platform manifest " +
    $"member the Shell provides, and was not laid out with the Blick. Bundled " +
    $"DLLs contribute NO NuGet dependencies " +
    $"(that is what PrivateAssets=\"all\" means), so the closure walk never pulls " +
    $"{MissingReference} and the load context's private probe cannot find it. " +
    $"Either add {MissingReference} to the Shell's shared platform manifest " +
    $"(run Sync-ShellManifest) and rebuild, or stop " +
    $"{BundledAssembly} depending on it.";
}
