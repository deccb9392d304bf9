using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using TELTATRO.Blicks.Resolver.Loading;

namespace TELTATRO.Blicks.Resolver.Manifest;

/// <summary>
/// Audits a single Blick's publish layout for the assemblies a private <c>AssemblyLoadContext</c> cannot
/// supply. The Blick loads in its own context whose probe path is the layout directory plus the
/// <c>Platform_Share</c> assemblies the Shell does not already hold; an assembly the Blick references that is
/// in neither the Shell shares nor has been bundled into the layout fails at runtime with a bare
/// <see cref="FileNotFoundException"/>. This preflight runs before any Blick is loaded, so a missing
/// dependency becomes a build-time failure naming the assembly rather than a mid-run crash.
/// </summary>
public static class BundledAssemblyPreflight
{
	/// <summary>
	/// Walks every assembly directly inside <paramref name="layoutDirectory"/> and records each assembly
	/// reference that cannot be satisfied. An assembly is satisfiable when the Shell will supply it (the
	/// contract assembly, a host-owned framework assembly, or a shared platform package the Blick has not
	/// opted out of) or when it is present in the layout for the private context to probe.
	/// </summary>
	/// <param name="blickName">Package ID of the Blick being audited, used to attribute the gap.</param>
	/// <param name="layoutDirectory">The Blick's publish layout directory.</param>
	/// <param name="sharedPlatformAssemblies">Assembly names supplied by <c>Platform_Share</c> packages.</param>
	/// <param name="privateOverrides">Package IDs the Blick opted out of via <c>privateAssets</c>.</param>
	/// <param name="contractAssemblyName">Contract assembly name, which the host always supplies whether or not it is a NuGet package.</param>
	public static IReadOnlyList<BundledAssemblyGap> Validate(
		string blickName,
		string layoutDirectory,
		IReadOnlySet<string> sharedPlatformAssemblies,
		IReadOnlySet<string> privateOverrides,
		string contractAssemblyName)
	{
		// A missing layout yields no gaps rather than an error, so a Blick with no publish output
		// passes this audit.
		if (!Directory.Exists(layoutDirectory))
		{
			return Array.Empty<BundledAssemblyGap>();
		}

		// Only top-level DLLs count, because the private context probes the layout directory
		// itself and not its subfolders.
		var layoutAssemblyPaths = Directory.GetFiles(layoutDirectory, "*.dll", SearchOption.TopDirectoryOnly);
		// Sorting makes the gap order stable across file systems, so repeated runs report the same
		// list.
		Array.Sort(layoutAssemblyPaths, StringComparer.OrdinalIgnoreCase);

		// Names compare case-insensitively, so "Foo.dll" in the layout satisfies a reference to
		// "foo".
		var presentInLayout = layoutAssemblyPaths
			.Select(Path.GetFileNameWithoutExtension)
			.Where(static name => name is not null)
			.Select(static name => name!)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);

		var gaps = new List<BundledAssemblyGap>();
		foreach (var assemblyPath in layoutAssemblyPaths)
		{
			var dependentAssembly = Path.GetFileNameWithoutExtension(assemblyPath);
			foreach (var reference in ReadAssemblyReferences(assemblyPath))
			{
				// One gap is recorded per dependent assembly and missing reference, so the same
				// missing assembly can appear once for each layout DLL that needs it.
				if (!CanBeSupplied(reference, presentInLayout, sharedPlatformAssemblies, privateOverrides, contractAssemblyName))
				{
					gaps.Add(new BundledAssemblyGap(blickName, dependentAssembly, reference));
				}
			}
		}

		return gaps;
	}

	private static bool CanBeSupplied(
		string reference,
		IReadOnlySet<string> presentInLayout,
		IReadOnlySet<string> sharedPlatformAssemblies,
		IReadOnlySet<string> privateOverrides,
		string contractAssemblyName)
	{
		// The contract assembly is checked first because the host supplies it even when it appears
		// in no shared or layout set.
		if (string.Equals(reference, contractAssemblyName, StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}

		if (BlickLoadContext.IsFrameworkAssembly(reference))
		{
			return true;
		}

		// A shared assembly counts only when the Blick has not opted out of it; an opted-out one
		// must then be found in the layout.
		if (sharedPlatformAssemblies.Contains(reference) && !privateOverrides.Contains(reference))
		{
			return true;
		}

		// This is the last resort, reached for anything the Shell will not hand over.
		return presentInLayout.Contains(reference);
	}

	private static IReadOnlyList<string> ReadAssemblyReferences(string assemblyPath)
	{
		try
		{
			using var stream = File.OpenRead(assemblyPath);
			using var peReader = new PEReader(stream);
			// Native DLLs have no CLI metadata and therefore no assembly references to check.
			if (!peReader.HasMetadata)
			{
				return Array.Empty<string>();
			}

			var metadata = peReader.GetMetadataReader();
			// References are de-duplicated per file, so one DLL never reports the same missing
			// name twice.
			return metadata.AssemblyReferences
				.Select(handle => metadata.GetString(metadata.GetAssemblyReference(handle).Name))
				.Where(static name => !string.IsNullOrWhiteSpace(name))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();
		}
		catch (BadImageFormatException)
		{
			// A file that is not a readable PE image contributes no references instead of aborting
			// the whole audit.
			return Array.Empty<string>();
		}
	}
}

/// <summary>
/// A single unsatisfied assembly reference inside one Blick's publish layout.
/// </summary>
/// <param name="BlickName">Package ID of the Blick that owns the layout.</param>
/// <param name="DependentAssembly">Layout assembly whose metadata declares the dependency.</param>
/// <param name="MissingAssembly">Referenced assembly that is neither a Shell share nor present in the layout.</param>
public sealed record BundledAssemblyGap(string BlickName, string DependentAssembly, string MissingAssembly);
