/*
 * Resolves Blick packages from a NuGet feed through the NuGet client's v3 repository, where the
 * feed is either a remote HTTP(S) URL or a local folder path. Resolve lists the feed's versions,
 * picks one with BlickVersionSelection and hands it to Materialize. Materialize downloads the
 * .nupkg into a cache directory under a per-path lock and takes its expected hash from feed
 * metadata or a .sha512 sidecar. A cached copy that fails that hash is discarded and downloaded
 * once more. ResolveDependenciesOnly reads dependencies from feed metadata without downloading,
 * while ReadDependencies opens the downloaded archive; both use the dependency group nearest
 * net10.0.
 */
using System.Collections.Concurrent;
using TELTATRO.Blicks.Contracts.Registry.Classification;
using TELTATRO.Blicks.Contracts.Registry.Integrity;
using TELTATRO.Blicks.Resolver.Packages;
using TELTATRO.Blicks.Resolver.Selection;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using TELTATRO.Common.Logging;

using PackageDependency = TELTATRO.Blicks.Resolver.Packages.PackageDependency;

namespace TELTATRO.Blicks.Resolver.Sources;

/// <summary>
/// The materialize locks only coordinate calls on the same instance, so concurrent resolves of one
/// package must share a FeedSource to be serialized.
/// </summary>
public sealed class FeedSource : BlickSource, IDisposable
{
   /// <summary>
   /// Every dependency lookup takes the group nearest this framework; a package whose groups all
   /// target frameworks incompatible with net10.0 yields no dependencies.
   /// </summary>
   private static readonly NuGetFramework TargetFramework = NuGetFramework.Parse("net10.0");

   private readonly SourceRepository _repository;
   private readonly string _origin;
   private readonly IErrorLogger _logger;

   // Per-versioned-.nupkg-path lock: concurrent resolves of the same version would otherwise both copy the
   // package to the same destination file, and one would read the other's half-written result.
   private readonly ConcurrentDictionary<string, SemaphoreSlim> _materializeLocks =
      new ConcurrentDictionary<string, SemaphoreSlim>( StringComparer.OrdinalIgnoreCase );

   public FeedSource( string feedURL, FeedCredential credential = null, IErrorLogger logger = null,
      bool requireHashWhenAbsent = true )
   {
      // A null logger falls back to a no-op one, so EvictIfCorrupt can warn without a null check.
      _logger = logger ?? NoOpErrorLogger.Instance;
      RequireHashWhenAbsent = requireHashWhenAbsent;

      bool isRemote = feedURL.StartsWith( "http://", StringComparison.OrdinalIgnoreCase ) ||
                      feedURL.StartsWith( "https://", StringComparison.OrdinalIgnoreCase );

      // Only a remote HTTP feed is set to NuGet's v3 protocol; a local folder path keeps the default.
      PackageSource packageSource = new PackageSource( feedURL );
      if ( isRemote )
         packageSource.ProtocolVersion = 3;

      // Credentials are only attached to remote feeds.
      if ( isRemote && credential != null && !credential.IsAnonymous && !string.IsNullOrEmpty( credential.Username ) )
      {
         // A null password becomes an empty string; the final null argument leaves the valid
         // authentication types unset.
         packageSource.Credentials = new NuGet.Configuration.PackageSourceCredential( feedURL,
            credential.Username, credential.Password ?? string.Empty,
            credential.IsPasswordClearText, null );
      }

      _repository = Repository.Factory.GetCoreV3( packageSource );
      // StripUserInfo removes a user:password@ part so Origin can appear in messages; a plain
      // folder path has no scheme and passes through unchanged, which ReadFeedHash relies on when
      // it treats Origin as a directory.
      _origin = UrlRedaction.StripUserInfo( feedURL );
   }

   public override string Origin => _origin;

   // The feed's own published package hash is used to verify downloaded packages.
   public override bool ProvidesContentHash => true;

   // Whether a package must carry a hash when the feed publishes none; true by default.
   public override bool RequireHashWhenAbsent { get; }

   public override async Task<ResolvedPackage> Resolve( string packageID, string versionConstraint,
      bool allowPrerelease, bool allowCandidates, bool preferHighest, string cacheDirectory,
      CancellationToken cancellationToken )
   {
      // A fresh cache context per call, disposed in finally on early null returns and on
      // exceptions alike.
      SourceCacheContext cache = NewCacheContext();
      try
      {
         FindPackageByIdResource finder = await _repository.GetResourceAsync<FindPackageByIdResource>( cancellationToken );

         List<NuGetVersion> allVersions = ( await finder.GetAllVersionsAsync( packageID, cache,
            NullLogger.Instance, cancellationToken ) ).ToList();

         // An id the feed doesn't know yields null rather than an exception.
         if ( allVersions.Count == 0 )
            return null;

         // Versions are given as normalized strings, e.g. 1.2 becomes 1.2.0; null means no version
         // fits the constraint and prerelease setting.
         NuGetVersion chosen = BlickVersionSelection.Select(
            allVersions.Select( version => version.ToNormalizedString() ),
            versionConstraint, allowPrerelease, preferHighest );

         if ( chosen == null )
            return null;

         // The same finder and cache context are reused for the download within this call.
         return await Materialize( packageID, chosen, finder, cache, cacheDirectory, cancellationToken );
      }
      finally
      { cache?.Dispose(); }
   }

   public override IReadOnlyList<PackageDependency> ReadDependencies( ResolvedPackage package )
      => ReadDependenciesFromNupkg( package.NupkgPath );

   public override async Task<DependencyOnlyResolution> ResolveDependenciesOnly( string packageID,
      string versionConstraint, bool allowPrerelease, bool allowCandidates, bool preferHighest,
      string cacheDirectory, CancellationToken cancellationToken )
   {
      // Reads the chosen version's dependency groups from feed metadata, without downloading the package.
      SourceCacheContext cache = NewCacheContext();
      try
      {
         FindPackageByIdResource finder = await _repository.GetResourceAsync<FindPackageByIdResource>( cancellationToken );

         List<NuGetVersion> allVersions = ( await finder.GetAllVersionsAsync( packageID, cache,
            NullLogger.Instance, cancellationToken ) ).ToList();

         if ( allVersions.Count == 0 )
            return null;

         NuGetVersion chosen = BlickVersionSelection.Select(
            allVersions.Select( version => version.ToNormalizedString() ),
            versionConstraint, allowPrerelease, preferHighest );

         if ( chosen == null )
            return null;

         // Only metadata for the chosen version is fetched; a null result is treated like an
         // unknown package.
         FindPackageByIdDependencyInfo dependencyInfo = await finder.GetDependencyInfoAsync( packageID, chosen,
            cache, NullLogger.Instance, cancellationToken );

         if ( dependencyInfo == null )
            return null;

         PackageDependencyGroup nearest = NuGetFrameworkUtility.GetNearest( dependencyInfo.DependencyGroups,
            TargetFramework, group => group.TargetFramework );

         // No compatible group gives an empty list rather than null; a dependency with no range
         // becomes "(, )", NuGet's notation for any version, the same mapping
         // ReadDependenciesFromNupkg uses.
         List<PackageDependency> dependencies = nearest == null
            ? new List<PackageDependency>()
            : nearest.Packages.Select( package => new PackageDependency( package.Id,
                  package.VersionRange?.ToString() ?? "(, )" ) )
               .ToList();

         return new DependencyOnlyResolution( packageID, chosen.ToNormalizedString(), dependencies );
      }
      finally
      { cache?.Dispose(); }
   }

   private static SourceCacheContext NewCacheContext()
   {
      // NoCache=false and DirectDownload=false both leave NuGet's filesystem cache active.
      return new SourceCacheContext { NoCache = false, DirectDownload = false };
   }

   internal async Task<ResolvedPackage> Materialize( string packageID, NuGetVersion version,
      FindPackageByIdResource finder, SourceCacheContext cache, string cacheDirectory, CancellationToken cancellationToken )
   {
      // Defense in depth: Materialize is the last writer-to-disk step, so the identity is re-checked here.
      if ( !BlickIdentity.IsValidBlickID( packageID ) ||
           !BlickIdentity.IsValidVersion( version.ToNormalizedString() ) )
         throw new BlickResolutionException( $"Refusing to materialize '{packageID}' {version}: not a valid Blick id/version." );

      Directory.CreateDirectory( cacheDirectory );
      // Only the file name is lowercased, not cacheDirectory: Foo.Bar 1.2 becomes
      // <cacheDirectory>/foo.bar.1.2.0.nupkg, and the lock dictionary compares keys ignoring case
      // as well.
      string nupkgPath = Path.Combine( cacheDirectory, $"{packageID}.{version.ToNormalizedString()}.nupkg"
         .ToLowerInvariant() );

      // A semaphore is created once per path and kept for the instance's lifetime; only Dispose
      // frees them.
      SemaphoreSlim gate = _materializeLocks.GetOrAdd( nupkgPath, _ => new SemaphoreSlim( 1, 1 ) );
      // If the wait is cancelled it throws before the try, so Release is never called for a gate
      // that was not entered.
      await gate.WaitAsync( cancellationToken );
      try
      {
         // The hash is read before the cache check so eviction, re-verification and the returned
         // package all use the same value, which is null when neither the feed nor a sidecar
         // supplies one.
         string expectedHash = await ReadFeedHash( packageID, version, nupkgPath, cache, cancellationToken );

         // After this call either no file is at nupkgPath or the existing one passed
         // PackageCacheEntry.IsValid; a valid cached copy skips the download.
         bool evictedCorruptCacheEntry = EvictIfCorrupt( packageID, version.ToNormalizedString(), nupkgPath, expectedHash );

         if ( !File.Exists( nupkgPath ) )
         {
            // Download to a uniquely named temp file first, so a partial download never sits at the final path.
            string tempPath = nupkgPath + "." + Guid.NewGuid().ToString( "N" ) + ".part";
            try
            {
               await using ( FileStream stream = new FileStream( tempPath, FileMode.Create, FileAccess.Write, FileShare.None ) )
               {
                  // False means the feed did not serve the package; the stream is closed before
                  // the delete so the temp file is not still open, and the method returns null.
                  bool copied = await finder.CopyNupkgToStreamAsync( packageID, version, stream, cache,
                     NullLogger.Instance, cancellationToken );
                  if ( !copied )
                  {
                     stream.Close();
                     File.Delete( tempPath );
                     return null;
                  }
               }
               // The move runs after the using block has closed the stream, so the final path only
               // ever receives a complete file; overwrite replaces any file already there.
               File.Move( tempPath, nupkgPath, overwrite: true );
            }
            catch
            {
               // Any failure, including cancellation, removes the temp file and rethrows the
               // original exception.
               if ( File.Exists( tempPath ) )
                  File.Delete( tempPath );
               throw;
            }

            // A cache entry that was discarded as corrupt and still fails verification after the re-download
            // is reported as a bad package, not as an unreachable feed.
            if ( evictedCorruptCacheEntry && !PackageCacheEntry.IsValid( nupkgPath, expectedHash ) )
            {
               // The computed hash is only for the message; if the file can't be read it is
               // reported as "(unreadable)" instead of replacing the resolution error.
               string hashComputed;
               try
               { hashComputed = PackageHash.ComputeBase64Sha512( nupkgPath ); }
               catch { hashComputed = "(unreadable)"; }

               // The failing payload is deleted so the next resolve does not find it as a cache
               // entry.
               File.Delete( nupkgPath );

               throw new BlickResolutionException(
                  $"{packageID} {version}: the cached copy at '{nupkgPath}' was truncated or corrupt and was discarded; " +
                  $"re-downloading it from {_origin} produced a payload that still fails content-hash " +
                  $"verification (expected {expectedHash ?? "(none)"}, computed {hashComputed}). " +
                  $"This does not look like a feed connectivity problem — the source may be serving a bad package for this version." );
            }
         }

         // The returned package carries the expected hash, or null when no hash source existed.
         return new ResolvedPackage( packageID, version.ToNormalizedString(), nupkgPath, expectedHash );
      }
      finally
      {
         gate.Release();
      }
   }

   // Discards a cached .nupkg that is truncated or doesn't match the expected hash; the caller then
   // downloads it once more.
   private bool EvictIfCorrupt( string packageID, string version, string nupkgPath, string expectedHash )
   {
      // A missing file needs no eviction and a valid one is kept; only an existing file that fails
      // IsValid is deleted.
      if ( !File.Exists( nupkgPath ) || PackageCacheEntry.IsValid( nupkgPath, expectedHash ) )
         return false;

      _logger.AddWarningToErrorLog(
         $"[FeedSource] Cached package for {packageID} {version} at '{nupkgPath}' is truncated or does not match the feed's content hash — discarding it and re-downloading once." );
      File.Delete( nupkgPath );
      // True tells Materialize that the re-downloaded file must pass verification or raise an
      // error.
      return true;
   }

   private async Task<string> ReadFeedHash( string packageID, NuGetVersion version, string nupkgPath,
      SourceCacheContext cache, CancellationToken cancellationToken )
   {
      // Feed metadata is the first hash source, looked up with the same cache context as the
      // download.
      DependencyInfoResource dependencyInfoResource = await _repository.GetResourceAsync<DependencyInfoResource>( cancellationToken );
      SourcePackageDependencyInfo info = await dependencyInfoResource.ResolvePackage(
         new PackageIdentity( packageID, version ), TargetFramework, cache, NullLogger.Instance, cancellationToken );

      // An empty hash counts as absent and falls through to the sidecars.
      if ( !string.IsNullOrEmpty( info?.PackageHash ) )
         return info.PackageHash;

      // Fallback: a .sha512 sidecar next to the cached package, or next to the package in a local feed folder.
      string sidecarPath = nupkgPath + ".sha512";
      if ( File.Exists( sidecarPath ) )
         return ( await File.ReadAllTextAsync( sidecarPath, cancellationToken ) ).Trim();

      // For a local feed the origin is a directory, and its sidecar is looked up under the id's
      // original case, unlike the lowercased cache path.
      if ( Directory.Exists( _origin ) )
      {
         string siblingSidecar = Path.Combine( _origin,
            $"{packageID}.{version.ToNormalizedString()}.nupkg.sha512" );
         if ( File.Exists( siblingSidecar ) )
            return ( await File.ReadAllTextAsync( siblingSidecar, cancellationToken ) ).Trim();
      }

      // Null means no hash was found in feed metadata or either sidecar.
      return null;
   }

   private IReadOnlyList<PackageDependency> ReadDependenciesFromNupkg( string nupkgPath )
   {
      using PackageArchiveReader archiveReader = new PackageArchiveReader( File.OpenRead( nupkgPath ) );
      PackageDependencyGroup nearest = NuGetFrameworkUtility.GetNearest( archiveReader.NuspecReader.GetDependencyGroups(),
         TargetFramework, group => group.TargetFramework );

      if ( nearest == null )
         return Array.Empty<PackageDependency>();

      return nearest.Packages.Select( package => new PackageDependency( package.Id, package.VersionRange?.ToString() ?? "(, )" ) ).ToList();
   }

   /// <summary>
   /// Disposing while a Materialize call holds or awaits a gate would dispose a semaphore in use,
   /// so this belongs after all resolves have finished.
   /// </summary>
   public void Dispose()
   {
      foreach ( SemaphoreSlim gate in _materializeLocks.Values )
         gate.Dispose();

      _materializeLocks.Clear();
   }
}
