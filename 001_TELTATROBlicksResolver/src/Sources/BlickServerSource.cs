/*
 * Resolves Blick packages from the Blick registry over HTTP. Resolve reads the Blick's versions
 * from the registry's detail route, keeps the ones its lifecycle allows, lets
 * BlickVersionSelection pick one, then downloads that version's content into the cache directory
 * (a temporary file, then a move) unless a cached copy still matches the registry's hash. The
 * registry's hash travels with the result, so BlickResolver verifies the bytes before using them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using NuGet.Versioning;
using TELTATRO.Blicks.Contracts.Registry.Catalog;
using TELTATRO.Blicks.Contracts.Registry.Classification;
using TELTATRO.Blicks.Contracts.Registry.Protocol;
using TELTATRO.Blicks.Resolver.Packages;
using TELTATRO.Blicks.Resolver.Selection;
using TELTATRO.Common.Logging;

namespace TELTATRO.Blicks.Resolver.Sources;

/// <summary>
/// The resolver's source for the Blick registry. A Blick the registry does not have resolves to
/// null; an unreachable registry or an error status throws, so the resolver counts it as a
/// transport failure rather than as "not found".
/// </summary>
public sealed class BlickServerSource : BlickSource, IDisposable
{
    /// <summary>The registry writes its DTOs with the web defaults.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly Uri _baseAddress;
    private readonly string? _apiKey;
    private readonly HttpClient _httpClient;
    /// <summary>True when no client was handed in, so the one created here is disposed with the source.</summary>
    private readonly bool _ownsHttpClient;
    private readonly IErrorLogger _logger;
    private readonly string _origin;

    public BlickServerSource(string registryBaseURL, string? apiKey, HttpClient? httpClient, IErrorLogger? logger)
    {
        // The trailing slash keeps a base path such as '/registry' when routes are joined to it.
        _baseAddress = new Uri(registryBaseURL.TrimEnd('/') + "/");
        _apiKey = apiKey;
        _ownsHttpClient = httpClient is null;
        _httpClient = httpClient ?? new HttpClient();
        _logger = logger ?? NoOpErrorLogger.Instance;
        _origin = UrlRedaction.StripUserInfo(registryBaseURL);
    }

    /// <inheritdoc />
    public override string Origin => _origin;

    /// <inheritdoc />
    public override bool ProvidesContentHash => true;

    /// <inheritdoc />
    public override async Task<ResolvedPackage?> Resolve(
        string packageID,
        string versionConstraint,
        bool allowPrerelease,
        bool allowCandidates,
        bool preferHighest,
        string cacheDirectory,
        CancellationToken cancellationToken)
    {
        // The id becomes a URL segment and a file name, so an invalid one is never sent.
        if (!BlickIdentity.IsValidBlickID(packageID))
        {
            return null;
        }

        BlickDetail? detail;
        using (HttpResponseMessage response = await Get(BlickServerRoutes.Blick(packageID), cancellationToken))
        {
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            response.EnsureSuccessStatusCode();
            detail = await response.Content.ReadFromJsonAsync<BlickDetail>(JsonOptions, cancellationToken);
        }

        // A Candidate is offered only when candidates are allowed. A Yanked version is offered only
        // to a constraint that names it exactly, since an existing pin keeps loading it.
        NuGetVersion.TryParse(versionConstraint, out NuGetVersion? pinned);
        List<BlickVersionInfo> offered = (detail?.Versions ?? [])
            .Where(info => info.Lifecycle.Status switch
            {
                BlickStatus.Candidate => allowCandidates,
                BlickStatus.Yanked => pinned is not null && NuGetVersion.TryParse(info.Version, out NuGetVersion? version) && version.Equals(pinned),
                _ => true,
            })
            .ToList();
        NuGetVersion? chosen = BlickVersionSelection.Select(offered.Select(info => info.Version), versionConstraint, allowPrerelease, preferHighest);
        if (chosen is null)
        {
            return null;
        }

        BlickVersionInfo chosenInfo = offered.First(info => NuGetVersion.TryParse(info.Version, out NuGetVersion? version) && version.Equals(chosen));
        string normalized = chosen.ToNormalizedString();
        if (!BlickIdentity.IsValidVersion(normalized))
        {
            throw new BlickResolutionException($"Refusing to download '{packageID}' {normalized}: not a valid Blick version.");
        }

        Directory.CreateDirectory(cacheDirectory);
        string nupkgPath = Path.Combine(cacheDirectory, $"{packageID}.{normalized}.nupkg".ToLowerInvariant());
        if (File.Exists(nupkgPath))
        {
            if (PackageCacheEntry.IsValid(nupkgPath, chosenInfo.SHA512))
            {
                return new ResolvedPackage(packageID, normalized, nupkgPath, chosenInfo.SHA512);
            }
            _logger.AddWarningToErrorLog($"[BlickServerSource] Cached package for {packageID} {normalized} at '{nupkgPath}' does not match the registry's hash — downloading it again.");
        }

        using HttpResponseMessage content = await Get(BlickServerRoutes.Content(packageID, chosenInfo.Version), cancellationToken);
        content.EnsureSuccessStatusCode();

        // Written under a name of its own, then moved, so a broken download never looks cached.
        string tempPath = nupkgPath + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            await using (var file = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await content.Content.CopyToAsync(file, cancellationToken);
            }
            File.Move(tempPath, nupkgPath, overwrite: true);
        }
        catch
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
            throw;
        }

        // The hash the registry sent with the bytes; the detail's own hash when it sent none.
        string expectedHash = content.Headers.TryGetValues(BlickServerHeaders.ContentSHA512, out IEnumerable<string>? values)
            ? values.First()
            : chosenInfo.SHA512;
        return new ResolvedPackage(packageID, normalized, nupkgPath, expectedHash);
    }

    /// <summary>Reads the downloaded package's nuspec, the way <see cref="LocalPathSource"/> does.</summary>
    public override IReadOnlyList<PackageDependency> ReadDependencies(ResolvedPackage package)
        => new LocalPathSource(Path.GetDirectoryName(package.NupkgPath)!).ReadDependencies(package);

    private async Task<HttpResponseMessage> Get(string route, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseAddress, route.TrimStart('/')));
        if (!string.IsNullOrEmpty(_apiKey))
        {
            request.Headers.Add(BlickServerHeaders.APIKey, _apiKey);
        }
        return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }
}
