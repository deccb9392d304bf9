/*
 * Resolves packages against one NuGet feed. Resolve lists every version, lets
 * BlickVersionSelection pick one, then downloads that nupkg into the cache directory. Downloads
 * hold a per-path lock, so concurrent callers for the same file wait for each other. Before a
 * cached file is reused, it is checked against an expected hash read from the feed or from a
 * .sha512 sidecar; a corrupt file is deleted and fetched once more. Dependencies come from the
 * downloaded nupkg's nuspec or, on the no-download path, from the feed's dependency info, both
 * using the group nearest to net10.0. Dispose frees every lock, so it belongs after all
 * Materialize calls have finished.
 */
using System.Collections.Concurrent;
using TELTATRO.Blicks.Resolver.Selection;
using TELTATRO.Common.Logging;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Frameworks;
using NuGet.Versioning;

namespace TELTATRO.Blicks.Resolver.Sources;

/// <summary>
/// Resolves Blicks from a single NuGet feed via the V3 protocol. Supports
/// authenticated feeds through <see cref="FeedCredential"/>.
///
/// Each instance is bound to one feed; callers compose multiple
/// <see cref="FeedSource"/> instances when they want multi-feed search.
/// </summary>
public sealed class FeedSource : BlickSource, IDisposable
{
    /// <summary>
    /// Used to pick the nearest compatible dependency group; for example, a package with net8.0 and
    /// netstandard2.0 groups yields the net8.0 group.
    /// </summary>
    private readonly static NuGetFramework TargetFramework = NuGetFramework.Parse("net10.0");

    private readonly SourceRepository _repository;
    /// <summary>
    /// The feed string after UrlRedaction.StripUserInfo; it appears in messages and is also probed
    /// as a directory by ReadFeedHash for local-folder feeds.
    /// </summary>
    private readonly string           _origin;
    private readonly IErrorLogger     _logger;

    /// <summary>
    /// Only http(s) URLs get protocol version 3 and credentials; any other string goes to NuGet as
    /// a plain source, such as a local folder.
    /// </summary>
    public FeedSource(
        string           feedURL,
        FeedCredential?  credential                = null,
        IErrorLogger?    logger                    = null,
        bool             requireHashWhenAbsent     = true)
    {
        this._logger                = logger ?? NoOpErrorLogger.Instance;
        this.RequireHashWhenAbsent  = requireHashWhenAbsent;

        var isHttp          = feedURL.StartsWith("http://",  StringComparison.OrdinalIgnoreCase) ||
                              feedURL.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        var packageSource = isHttp
            ? new PackageSource(feedURL) { ProtocolVersion = 3 }
            : new PackageSource(feedURL);

        // IsAnonymous is false for a password with no username, so the username check drops
        // password-only credentials instead of sending an empty user name.
        if (isHttp && credential is { IsAnonymous: false } && !string.IsNullOrEmpty(credential.Username))
        {
            packageSource.Credentials = new PackageSourceCredential(
                source:              feedURL,
                username:            credential.Username,
                passwordText:        credential.Password ?? string.Empty,
                isPasswordClearText: credential.IsPasswordClearText,
                validAuthenticationTypesText: null);
        }

        this._repository = Repository.Factory.GetCoreV3(packageSource);
        this._origin     = UrlRedaction.StripUserInfo(feedURL);
    }

    /// <inheritdoc />
    public override string Origin => this._origin;

    /// <inheritdoc />
    public override bool ProvidesContentHash => true;

    /// <inheritdoc />
    public override bool RequireHashWhenAbsent { get; }

    /// <summary>
    /// Per-package-path mutex registry. Shared across every Materialize call for
    /// the lifetime of this <see cref="FeedSource"/>, so concurrent
    /// materializations of the same (id, version) on this source instance are
    /// serialized.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _materializeLocks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc />
    public override async Task<Packages.ResolvedPackage?> Resolve(
        string            packageID,
        string            versionConstraint,
        bool              allowPrerelease,
        bool              allowCandidates,
        bool              preferHighest,
        string            cacheDirectory,
        CancellationToken cancellationToken)
    {
        // Each call gets its own cache context, disposed when the method returns.
        using var cache = NewCacheContext();

        var finder = await this._repository.GetResourceAsync<FindPackageByIdResource>(cancellationToken);

        // A package the feed does not know yields an empty list, and the method then returns null
        // rather than throwing.
        var versions = (await finder.GetAllVersionsAsync(
            packageID, cache, NullLogger.Instance, cancellationToken))
            .ToList();

        if (versions.Count == 0) return null;

        // Versions are passed as normalized strings, such as "1.2" becoming "1.2.0". Select
        // returns null when no version meets the constraint and prerelease setting; preferHighest
        // decides which matching version wins.
        var chosen = BlickVersionSelection.Select(
            availableVersions: versions.Select(v => v.ToNormalizedString()),
            versionConstraint: versionConstraint,
            allowPrerelease:   allowPrerelease,
            preferHighest:     preferHighest);

        if (chosen == null) return null;

        // The same finder and cache context are reused for the download, so the version list and
        // the nupkg come through one resource.
        return await this.Materialize(packageID, chosen, finder, cache, cacheDirectory, cancellationToken);
    }

    /// <inheritdoc />
    public override IReadOnlyList<Packages.PackageDependency> ReadDependencies(Packages.ResolvedPackage package)
        => this.ReadDependenciesFromNupkg(package.NupkgPath);

    /// <summary>
    /// Fast-path dependency query: picks a version and reads its dependency
    /// groups from the feed's dependency info, without downloading the
    /// package into the cache.
    /// </summary>
    public override async Task<Packages.DependencyOnlyResolution?> ResolveDependenciesOnly(
        string            packageID,
        string            versionConstraint,
        bool              allowPrerelease,
        bool              allowCandidates,
        bool              preferHighest,
        string            cacheDirectory,
        CancellationToken cancellationToken)
    {
        using var cache = NewCacheContext();

        var finder = await this._repository.GetResourceAsync<FindPackageByIdResource>(cancellationToken);

        var versions = (await finder.GetAllVersionsAsync(
            packageID, cache, NullLogger.Instance, cancellationToken))
            .ToList();

        if (versions.Count == 0) return null;

        var chosen = BlickVersionSelection.Select(
            availableVersions: versions.Select(v => v.ToNormalizedString()),
            versionConstraint: versionConstraint,
            allowPrerelease:   allowPrerelease,
            preferHighest:     preferHighest);

        if (chosen == null) return null;

        // Reads only the feed's metadata for the chosen version; when the feed gives none, the
        // result is null and nothing is downloaded.
        var depInfo = await finder.GetDependencyInfoAsync(
            packageID, chosen, cache, NullLogger.Instance, cancellationToken);

        if (depInfo == null) return null;

        var nearest = NuGetFrameworkUtility.GetNearest(
            items:                depInfo.DependencyGroups,
            framework:            TargetFramework,
            selector:             g => g.TargetFramework);

        // No group compatible with net10.0 gives an empty list, not null. A dependency with no
        // range is written as "(, )", the range text that accepts every version.
        var dependencies = nearest == null
            ? new List<Packages.PackageDependency>()
            : nearest.Packages
                     .Select(p => new Packages.PackageDependency(
                         p.Id,
                         p.VersionRange?.ToString() ?? "(, )"))
                     .ToList();

        return new Packages.DependencyOnlyResolution(
            packageID,
            chosen.ToNormalizedString(),
            dependencies);
    }

    /// <summary>
    /// Both flags are off, so NuGet may answer from its own caches instead of always going to the
    /// network.
    /// </summary>
    private static SourceCacheContext NewCacheContext() => new()
    {
        NoCache        = false,
        DirectDownload = false,
    };

    /// <summary>Download the package's nupkg into the user cache and return its on-disk path + hash.</summary>
    internal async Task<Packages.ResolvedPackage?> Materialize(
        string            packageID,
        NuGetVersion      version,
        FindPackageByIdResource finder,
        SourceCacheContext  cache,
        string            cacheDirectory,
        CancellationToken cancellationToken)
    {
        // The id and version become part of a file name, so invalid ones throw here instead of
        // returning null; null means the package is missing.
        if (!Contracts.Registry.Classification.BlickIdentity.IsValidBlickID(packageID)
         || !Contracts.Registry.Classification.BlickIdentity.IsValidVersion(version.ToNormalizedString()))
        {
            throw new BlickResolutionException(
                $"Refusing to materialize '{packageID}' {version}: not a valid Blick id/version.");
        }

        Directory.CreateDirectory(cacheDirectory);

        // Lowercased, so "My.Blick" at version 1.2 maps to "my.blick.1.2.0.nupkg" and every casing
        // of an id shares one file and one lock key.
        var nupkgPath = Path.Combine(cacheDirectory,
            $"{packageID}.{version.ToNormalizedString()}.nupkg".ToLowerInvariant());

        // Serialize concurrent materializations of the same package path, so two
        // callers never race on the <nupkgPath>.<guid>.part download + move.
        var gate = this._materializeLocks.GetOrAdd(nupkgPath, _ => new SemaphoreSlim(1, 1));
        // Cancellation while waiting throws before the try, so the finally never releases a gate
        // this call does not hold. Gates stay in the dictionary until Dispose, one per distinct
        // path.
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Fetch expected hash BEFORE attempting a cache reuse, since the
            // reuse path discards truncated/corrupt cached copies against it.
            var expectedHash = await this.ReadFeedHash(packageID, version, nupkgPath, cache, cancellationToken);

            // A file that fails its own zip record or hash check (truncated by an
            // interrupted earlier fetch) is evicted here so the re-download below
            // can replace it.
            var evictedCorruptCacheEntry = this.EvictIfCorrupt(packageID, version.ToNormalizedString(), nupkgPath, expectedHash);

            // After EvictIfCorrupt, an existing file has passed validation, so it is reused
            // without a download.
            if (!File.Exists(nupkgPath))
            {
                // The "N" format is 32 hex digits without hyphens, so each attempt writes its own
                // temporary file, and other processes using the same cache do not collide.
                var tempPath = nupkgPath + "." + Guid.NewGuid().ToString("N") + ".part";

                try
                {
                    await using var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);
                    var ok = await finder.CopyNupkgToStreamAsync(
                        packageID, version, fileStream, cache, NullLogger.Instance, cancellationToken);
                    // False means the feed could not supply the package. The stream is closed
                    // first because the open FileShare.None handle would block the delete on
                    // Windows.
                    if (!ok)
                    {
                        await fileStream.DisposeAsync();
                        File.Delete(tempPath);
                        return null;
                    }
                    // The handle must be flushed and closed before the move, or the rename would
                    // see an incomplete or locked file.
                    await fileStream.DisposeAsync();

                    // overwrite: true lets a copy another process placed there in the meantime be
                    // replaced instead of failing the move.
                    File.Move(tempPath, nupkgPath, overwrite: true);
                }
                catch
                {
                    // Partial/failed download — never leave a truncated file behind,
                    // since visibility is only ever the result of the atomic rename above.
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                    throw;
                }

                // A fresh download that still fails verification after a corrupt
                // cached copy was discarded means the source itself is serving a
                // bad package; surface a specific error pointing at the source.
                if (evictedCorruptCacheEntry && !Packages.PackageCacheEntry.IsValid(nupkgPath, expectedHash))
                {
                    string computedHash;
                    // A failure to read the file must not hide the real error, so "(unreadable)"
                    // goes into the message instead.
                    try   { computedHash = Contracts.Registry.Integrity.PackageHash.ComputeBase64Sha512(nupkgPath); }
                    catch { computedHash = "(unreadable)"; }

                    // Deleted before throwing, so the next call downloads again rather than
                    // reusing the bad bytes.
                    File.Delete(nupkgPath);

                    throw new BlickResolutionException(
                        $"{packageID} {version}: the cached copy at '{nupkgPath}' was truncated or corrupt " +
                        $"and was discarded; re-downloading it from {this._origin} produced a payload that " +
                        $"still fails content-hash verification (expected {expectedHash ?? "(none)"}, " +
                        $"computed {computedHash}). This does not look like a feed connectivity problem — " +
                        $"the source may be serving a bad package for this version.");
                }
            }

            // The path is returned whether the file was reused or freshly downloaded. ExpectedHash
            // is the expected hash, which is null when no feed, sidecar or folder supplied one.
            return new Packages.ResolvedPackage(
                ID:              packageID,
                Version:         version.ToNormalizedString(),
                NupkgPath:       nupkgPath,
                ExpectedHash:    expectedHash);
        }
        finally
        {
            // Released on every exit (success, the null return and any exception), so callers
            // waiting on the same path always proceed.
            gate.Release();
        }
    }

    /// <summary>Check a file for truncation or hash mismatch, deleting it if it is corrupt.</summary>
    private bool EvictIfCorrupt(string packageID, string version, string nupkgPath, string? expectedHash)
    {
        // A missing or valid file returns false. True means a file was actually deleted, which
        // tells Materialize to verify the re-download and report a bad source.
        if (!File.Exists(nupkgPath) || Packages.PackageCacheEntry.IsValid(nupkgPath, expectedHash))
            return false;

        this._logger.AddWarningToErrorLog(
            $"[FeedSource] Cached package for {packageID} {version} at '{nupkgPath}' is truncated or does not match the feed's content hash — discarding it and re-downloading once.");
        File.Delete(nupkgPath);
        return true;
    }

    /// <summary>
    /// Resolve the expected content hash of the materialized package. Walks
    /// several sources in order:
    ///
    /// 1. NuGet's DependencyInfoResource package hash.
    /// 2. A `.sha512` sidecar next to the nupkg in the cache.
    /// 3. A `.sha512` sidecar next to the package in a local-folder source.
    /// </summary>
    private async Task<string?> ReadFeedHash(
        string            packageID,
        NuGetVersion      version,
        string            nupkgPath,
        SourceCacheContext cache,
        CancellationToken cancellationToken)
    {
        // Asked for the net10.0 view of this exact id and version; a null result or an empty hash
        // falls through to the sidecar files.
        var dep = await (await this._repository.GetResourceAsync<DependencyInfoResource>(cancellationToken))
            .ResolvePackage(new PackageIdentity(packageID, version), TargetFramework, cache, NullLogger.Instance, cancellationToken);

        if (!string.IsNullOrEmpty(dep?.PackageHash))
            return dep.PackageHash;

        var sidecar = nupkgPath + ".sha512";
        // Trimmed, so a trailing newline in the sidecar does not make a matching hash look
        // different.
        if (File.Exists(sidecar))
            return (await File.ReadAllTextAsync(sidecar, cancellationToken)).Trim();

        // Local-folder source layout: the package sits next to the .sha512, in a flat folder.
        if (Directory.Exists(this._origin))
        {
            // Unlike the cache path, this name keeps the id's original casing.
            var alongside = Path.Combine(this._origin, $"{packageID}.{version.ToNormalizedString()}.nupkg.sha512");
            if (File.Exists(alongside))
                return (await File.ReadAllTextAsync(alongside, cancellationToken)).Trim();

            // NuGet's own id/version layout keeps it, lower-cased, in the version's folder.
            var nested = Path.Combine(this._origin, packageID.ToLowerInvariant(), version.ToNormalizedString().ToLowerInvariant(),
                $"{packageID}.{version.ToNormalizedString()}.nupkg.sha512".ToLowerInvariant());
            if (File.Exists(nested))
                return (await File.ReadAllTextAsync(nested, cancellationToken)).Trim();
        }

        // No hash known. Materialize still completes and reports a null hash.
        return null;
    }

    /// <summary>Read the dependency list directly from a local .nupkg's nuspec — no network call.</summary>
    private IReadOnlyList<Packages.PackageDependency> ReadDependenciesFromNupkg(string nupkgPath)
    {
        // Reads the cached file directly and throws if it is missing or not a readable package
        // archive.
        using var fileStream  = File.OpenRead(nupkgPath);
        using var archive = new PackageArchiveReader(fileStream);
        var nearest = NuGetFrameworkUtility.GetNearest(
            items:                archive.NuspecReader.GetDependencyGroups(),
            framework:            TargetFramework,
            selector:             g => g.TargetFramework);

        if (nearest == null) return Array.Empty<Packages.PackageDependency>();

        return nearest.Packages
                      .Select(p => new Packages.PackageDependency(
                          p.Id,
                          p.VersionRange?.ToString() ?? "(, )"))
                      .ToList();
    }

    public void Dispose()
    {
        // Any Materialize still holding or waiting on one of these gates would fail once it is
        // disposed.
        foreach (var gate in this._materializeLocks.Values)
            gate.Dispose();

        this._materializeLocks.Clear();
    }
}
