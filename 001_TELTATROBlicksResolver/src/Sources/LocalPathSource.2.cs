/*
 * Resolves Blick packages from a plain directory of {id}.{version}.nupkg files and returns them in
 * place, without copying. Resolve takes versions from the file names, picks one with
 * BlickVersionSelection and gets a hash only from an optional .sha512 sidecar. If no version fits,
 * it falls back to a bare {id}.dll reported as version 0.0.0. ReadDependencies reads the nuspec
 * group nearest net10.0 and returns none for a bare dll.
 */
using TELTATRO.Blicks.Contracts.Registry.Classification;
using TELTATRO.Blicks.Resolver.Packages;
using TELTATRO.Blicks.Resolver.Selection;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Versioning;

namespace TELTATRO.Blicks.Resolver.Sources;

public sealed class LocalPathSource : BlickSource
{
   private static readonly NuGetFramework TargetFramework = NuGetFramework.Parse( "net10.0" );

   private readonly string _directory;

   public LocalPathSource( string directory )
   {
      // Stored as a full path, resolved against the current directory at construction, so Origin
      // and every returned file path are absolute.
      _directory = Path.GetFullPath( directory );
   }

   public override string Origin => _directory;

   // Hashes only ever come from an optional .sha512 sidecar, never from the source itself.
   public override bool ProvidesContentHash => false;

   public override Task<ResolvedPackage> Resolve( string packageID, string versionConstraint,
      bool allowPrerelease, bool allowCandidates, bool preferHighest, string cacheDirectory,
      CancellationToken cancellationToken )
   {
      // A missing directory yields null instead of letting EnumerateFiles throw.
      if ( !Directory.Exists( _directory ) )
         return Task.FromResult<ResolvedPackage>( null );

      // Validated up front: packageID is interpolated into a search pattern and a file path below.
      if ( !BlickIdentity.IsValidBlickID( packageID ) )
         return Task.FromResult<ResolvedPackage>( null );

      // Kept as a list because it is enumerated twice: once for selection, then to find the chosen
      // file.
      List<NupkgEntry> candidates = ScanNupkgs( packageID ).ToList();
      NuGetVersion chosen = BlickVersionSelection.Select(
         candidates.Select( entry => entry.Version.ToNormalizedString() ),
         versionConstraint, allowPrerelease, preferHighest );

      if ( chosen != null )
      {
         // Versions compare by value, so files named 1.2 and 1.2.0 both match a chosen 1.2.0; if
         // both exist, the first one enumerated wins.
         NupkgEntry entry = candidates.First( candidate => candidate.Version.Equals( chosen ) );
         return Task.FromResult<ResolvedPackage>( ToResolved( packageID, entry.Version, entry.Path ) );
      }

      // Back-compat: a bare {id}.dll with no .nupkg; the version constraint is not enforced here.
      string barePath = Path.Combine( _directory, $"{packageID}.dll" );
      if ( File.Exists( barePath ) )
         return Task.FromResult<ResolvedPackage>( new ResolvedPackage( packageID, "0.0.0", barePath, null ) );

      return Task.FromResult<ResolvedPackage>( null );
   }

   public override IReadOnlyList<PackageDependency> ReadDependencies( ResolvedPackage package )
   {
      // A bare .dll from the fallback has no nuspec, so it reports no dependencies.
      if ( !package.NupkgPath.EndsWith( ".nupkg", StringComparison.OrdinalIgnoreCase ) )
         return Array.Empty<PackageDependency>();

      using PackageArchiveReader archiveReader = new PackageArchiveReader( File.OpenRead( package.NupkgPath ) );

      PackageDependencyGroup nearest = NuGetFrameworkUtility.GetNearest( archiveReader.NuspecReader.GetDependencyGroups(),
         TargetFramework, group => group.TargetFramework );

      if ( nearest == null )
         return Array.Empty<PackageDependency>();

      return nearest.Packages.Select( dependency => new PackageDependency( dependency.Id, dependency.VersionRange?.ToString() ?? "(, )" ) )
         .ToList();
   }

   private ResolvedPackage ToResolved( string packageID, NuGetVersion version, string nupkgPath )
   {
      // Optional sidecar hash — only used if present.
      string sidecarPath = nupkgPath + ".sha512";
      // The sidecar is read on every resolve and trimmed of whitespace; without one the hash is
      // null.
      string hash = File.Exists( sidecarPath ) ? File.ReadAllText( sidecarPath ).Trim() : null;
      return new ResolvedPackage( packageID, version.ToNormalizedString(), nupkgPath, hash );
   }

   // The version is recovered from each {id}.{version}.nupkg file name.
   private IEnumerable<NupkgEntry> ScanNupkgs( string packageID )
   {
      // The wildcard also matches longer ids, e.g. Foo.Bar.1.0.0.nupkg for Foo;
      // VersionFromFileName rejects these because "Bar.1.0.0" does not parse as a version.
      foreach ( string file in Directory.EnumerateFiles( _directory, $"{packageID}.*.nupkg" ) )
      {
         NuGetVersion version = NupkgFilenameIdentity.VersionFromFileName( Path.GetFileName( file ), packageID );
         if ( version != null )
            yield return new NupkgEntry( version, file );
      }
   }

   private sealed record NupkgEntry( NuGetVersion Version, string Path );
}
