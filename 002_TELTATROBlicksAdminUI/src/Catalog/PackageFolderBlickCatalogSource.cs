using TELTATRO.Blicks.Contracts.Registry.Catalog;
using TELTATRO.Blicks.Contracts.Registry.Classification;
using TELTATRO.Blicks.Resolver.Sources;
using TELTATRO.Common.Logging;
using NuGet.Packaging;
using NuGet.Versioning;

namespace TELTATRO.Blicks.Admin.UI.Catalog;

/// <summary>
/// Enumerates Blick packages from a local folder rather than a registry.
/// Works for a local source directory, or any plain folder someone has
/// gathered up to look at.
///
/// The catalog is curated, not exhaustive. A Blick package is a NuGet
/// package the resolver can resolve and download — most plain NuGet
/// packages in a source directory are dependencies of the app, not
/// Blicks. Membership requires the same explicit opt-in a registry
/// ingest gate does ('b3-blick', 'blick-group:{group}') plus a valid
/// Blick ID and group (see BlickIdentity.IsValidBlickID and
/// BlickIdentity.IsValidGroup) and a filename that agrees with the
/// nuspec's own identity: the correct ID and a version equal to the
/// actual nuspec version — see below.
/// </summary>
public sealed class PackageFolderBlickCatalogSource : IBlickCatalogSource
{
    private const string BlickTag = "b3-blick";
    private const string GroupTagPrefix = "blick-group:";
    private const string TypeTagPrefix = "blick-type:";
    private const string TagsTagPrefix = "blick-tags:";

    private readonly string _directory;
    private readonly IErrorLogger _logger;

    /// <summary>
    /// What a folder source cannot tell compared with the registry.
    /// </summary>
    public IReadOnlyList<string> Limitations { get; } =
    [
        "Descriptions are not available for a folder or feed source.",
        "Publish status (Candidate/Release/Yanked) is not tracked here — every package found is treated as Release.",
        "This list reflects only what's on disk in this folder right now, not the registry's full version history."
    ];

    /// <param name="logger">
    /// Receives a warning for each package skipped because its file name
    /// disagrees with its own nuspec identity, or because it could not be
    /// read. Optional — defaults to the resolver's no-op logger.
    /// </param>
    public PackageFolderBlickCatalogSource(string directory, IErrorLogger? logger = null)
    {
        _directory = directory;
        _logger = logger ?? TELTATRO.Blicks.Resolver.NoOpErrorLogger.Instance;
    }

    public string Origin => _directory;

    public string UnreachableMessage(string reason) =>
        $"Package folder not found: '{_directory}'. Showing the configured selection only — check that this path exists and that it matches Blicks:PackageDirectory.";

    public string EmptyCatalogMessage =>
        $"No Blick packages found in '{_directory}'. The folder exists but has nothing tagged '{BlickTag}' — add packages to this folder or check Blicks:PackageDirectory.";

    public Task<Registry.CatalogListing> AllBlicks(CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(_directory))
        {
            return Task.FromResult(Registry.CatalogListing.Unreachable(null));
        }

        var blicks = ScanFolder()
            .GroupBy(fact => fact.BlickID, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var latest = group.OrderByDescending(fact => fact.Version).First();
                return new BlickSummary(
                    latest.BlickID,
                    latest.Group,
                    latest.Type,
                    latest.DisplayName,
                    latest.Version.ToNormalizedString(),
                    group.Count(),
                    group.Sum(fact => fact.SizeBytes),
                    group.Max(fact => fact.LastWriteTimeUtc),
                    latest.Tags);
            })
            .ToList();

        return Task.FromResult(Registry.CatalogListing.Reached(blicks));
    }

    public Task<Registry.BlickLookupResult> Blick(string blickID, CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(_directory))
        {
            return Task.FromResult(Registry.BlickLookupResult.Unreachable);
        }

        // Same ID gate the folder scan applies — an invalid ID can never
        // match a listed package, so there is no need to scan for it.
        if (!BlickIdentity.IsValidBlickID(blickID))
        {
            return Task.FromResult(Registry.BlickLookupResult.NotFound);
        }

        var versions = ScanFolder()
            .Where(fact => string.Equals(fact.BlickID, blickID, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (versions.Count == 0)
        {
            return Task.FromResult(Registry.BlickLookupResult.NotFound);
        }

        var latest = versions.OrderByDescending(fact => fact.Version).First();

        var versionInfos = versions
            .OrderByDescending(fact => fact.Version)
            .Select(fact => new BlickVersionInfo(
                fact.Version.ToNormalizedString(),
                SHA512: "", // a folder publishes no hash
                fact.SizeBytes,
                fact.LastWriteTimeUtc,
                PublishedBy: "", // a loose file doesn't record who published it
                Dependencies: [],
                Summary: null,
                Changes: [],
                // A folder or full local feed has no publish-status concept
                // — it's not a registry, there's no Candidate→Release
                // promotion step — so treated as Release throughout,
                // unconditionally.
                Lifecycle: new BlickLifecycle(
                    Status: BlickStatus.Release,
                    Superseded: false,
                    Provenance: null,
                    Promotion: null,
                    Yank: null)))
            .ToList();

        var detail = new BlickDetail(
            latest.BlickID,
            latest.Group,
            BlickGroups.IsB3Platform(latest.Group),
            latest.Type,
            latest.DisplayName,
            Description: null,
            DateCreated: versions.Min(fact => fact.LastWriteTimeUtc),
            versionInfos,
            latest.Tags);

        return Task.FromResult(Registry.BlickLookupResult.Found(detail));
    }

    private IEnumerable<PackageFact> ScanFolder()
    {
        foreach (var nupkgPath in Directory.EnumerateFiles(_directory, "*.nupkg"))
        {
            var fact = TryReadFact(nupkgPath);
            if (fact is not null)
            {
                yield return fact;
            }
        }
    }

    private PackageFact? TryReadFact(string nupkgPath)
    {
        try
        {
            // File access uses the BCL (System.IO.File), not NuGet's own
            // PhysicalPackageFile/ZipFilePathResolver: filenames commonly
            // contain '+' (a build-metadata SemVer like
            // 4.9.23.391+sha.280682f5), which ZipFilePathResolver treats as
            // a reserved ZIP virtual-path delimiter and mangles the name
            // into something ZipArchive then rejects as illegal —
            // PackageArchiveReader(path) fails for exactly that reason.
            // Opening the file directly never asks the path to escape
            // itself and works regardless of special characters.
            using var stream = File.OpenRead(nupkgPath);
            using var reader = new PackageArchiveReader(stream);
            NuspecReader nuspec = reader.NuspecReader;

            var tags = (nuspec.GetTags() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (!tags.Contains(BlickTag, StringComparer.OrdinalIgnoreCase))
            {
                return null;
            }

            var id = nuspec.GetId();
            if (!BlickIdentity.IsValidBlickID(id))
            {
                return null;
            }

            // The resolver matches packages by file name, so a file whose
            // name disagrees with its own nuspec identity is skipped rather
            // than listed.
            var fileNameVersion = NupkgFilenameIdentity.VersionFromFileName(Path.GetFileName(nupkgPath), id);
            if (fileNameVersion is null || !fileNameVersion.Equals(nuspec.GetVersion()))
            {
                _logger.AddWarningToErrorLog(
                    $"[BlicksAdmin] Skipped '{Path.GetFileName(nupkgPath)}' in folder catalog — its nuspec identity ({id} {nuspec.GetVersion()}) does not match its file name, which is what the resolver actually matches on.",
                    LogMetaData.None);
                return null;
            }

            var groupTag = tags.FirstOrDefault(tag => tag.StartsWith(GroupTagPrefix, StringComparison.OrdinalIgnoreCase));
            var group = groupTag is null ? "" : groupTag[GroupTagPrefix.Length..];
            if (!BlickIdentity.IsValidGroup(group))
            {
                return null;
            }

            var type = BlickType.Unknown;
            var typeTag = tags.FirstOrDefault(tag => tag.StartsWith(TypeTagPrefix, StringComparison.OrdinalIgnoreCase));
            if (typeTag is not null
                && Enum.TryParse<BlickType>(typeTag[TypeTagPrefix.Length..], ignoreCase: true, out var parsedType)
                && Enum.IsDefined(parsedType))
            {
                type = parsedType;
            }

            var title = nuspec.GetTitle();
            var displayName = string.IsNullOrWhiteSpace(title) ? id : title;

            var tagsTag = tags.FirstOrDefault(tag => tag.StartsWith(TagsTagPrefix, StringComparison.OrdinalIgnoreCase));
            var metadataTags = tagsTag is null
                ? Array.Empty<string>()
                : BlickTags.Parse(tagsTag[TagsTagPrefix.Length..]);

            return new PackageFact(
                id,
                nuspec.GetVersion(),
                group,
                type,
                displayName,
                metadataTags,
                new FileInfo(nupkgPath).Length,
                File.GetLastWriteTimeUtc(nupkgPath));
        }
        catch (Exception exception)
        {
            _logger.AddWarningToErrorLog(
                $"[BlicksAdmin] Skipped unreadable package '{Path.GetFileName(nupkgPath)}' in folder catalog ({exception.GetType().Name}: {exception.Message}).",
                LogMetaData.None);
            return null;
        }
    }

    private sealed record PackageFact(
        string BlickID,
        NuGetVersion Version,
        string Group,
        BlickType Type,
        string DisplayName,
        IReadOnlyList<string> Tags,
        long SizeBytes,
        DateTime LastWriteTimeUtc);
}
