/*
 * STAND-IN for the Blick registry, the maker's server, which can't be had here. It serves only
 * the read routes the project calls, computed on each request from a folder of .nupkg files
 * (setting PackageDirectory): the catalog list, one Blick's detail and a version's content. A
 * version's lifecycle status is the one word in '<nupkg file name>.status' beside it, Candidate
 * when there is none. With the setting APIKey, a request without that X-Blick-Key gets 401.
 * Start it bound to 127.0.0.1 through --urls (see README).
 */
using System.Security.Cryptography;
using NuGet.Packaging;
using NuGet.Versioning;
using TELTATRO.Blicks.Contracts.Registry.Catalog;
using TELTATRO.Blicks.Contracts.Registry.Classification;
using TELTATRO.Blicks.Contracts.Registry.Protocol;

BlickRegistryApp.Build(args).Run();

public static class BlickRegistryApp
{
    private const string BlickTag = "b3-blick";
    private const string GroupTagPrefix = "blick-group:";
    private const string TypeTagPrefix = "blick-type:";
    private const string TagsTagPrefix = "blick-tags:";

    public static WebApplication Build(string[] args)
    {
        WebApplication app = WebApplication.CreateBuilder(args).Build();
        string folder = Path.GetFullPath(app.Configuration["PackageDirectory"] ?? "packages");
        string? apiKey = app.Configuration["APIKey"];

        app.Use(async (context, next) =>
        {
            if (!string.IsNullOrEmpty(apiKey) && context.Request.Headers[BlickServerHeaders.APIKey] != apiKey)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next(context);
        });

        app.MapGet(BlickServerRoutes.Blicks, () => Scan(folder)
            .GroupBy(package => package.ID, StringComparer.OrdinalIgnoreCase)
            .Select(Summary));

        app.MapGet(BlickServerRoutes.Blicks + "/{blickID}", (string blickID) =>
        {
            List<Package> versions = Versions(folder, blickID);
            return versions.Count == 0 ? Results.NotFound() : Results.Ok(Detail(versions));
        });

        app.MapGet(BlickServerRoutes.Blicks + "/{blickID}/{version}/content", (string blickID, string version, HttpResponse response) =>
        {
            Package? package = Versions(folder, blickID).FirstOrDefault(candidate =>
                NuGetVersion.TryParse(version, out NuGetVersion? wanted) && candidate.Version.Equals(wanted));
            if (package is null)
            {
                return Results.NotFound();
            }
            response.Headers[BlickServerHeaders.ContentSHA512] = package.SHA512;
            return Results.File(package.Path, "application/octet-stream");
        });

        return app;
    }

    private sealed record Package(
        string Path, string ID, NuGetVersion Version, string[] Tags, string DisplayName, string Description, string? Summary,
        string Authors, IReadOnlyList<string> Dependencies, string SHA512, long SizeBytes, DateTime Published, BlickStatus Status)
    {
        public string Group => TagValue(GroupTagPrefix) ?? "";

        public BlickType Type => Enum.TryParse(TagValue(TypeTagPrefix), ignoreCase: true, out BlickType type) ? type : BlickType.Unknown;

        public IReadOnlyList<string> BlickTagList => TagValue(TagsTagPrefix) is { } value ? BlickTags.Parse(value) : [];

        private string? TagValue(string prefix) =>
            Tags.FirstOrDefault(tag => tag.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?[prefix.Length..];
    }

    private static List<Package> Versions(string folder, string blickID) =>
        Scan(folder).Where(package => string.Equals(package.ID, blickID, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Every package in the folder tagged as a Blick, read afresh.</summary>
    private static IEnumerable<Package> Scan(string folder)
    {
        if (!Directory.Exists(folder))
        {
            yield break;
        }

        foreach (string path in Directory.EnumerateFiles(folder, "*.nupkg"))
        {
            using var reader = new PackageArchiveReader(path);
            NuspecReader nuspec = reader.NuspecReader;
            string[] tags = (nuspec.GetTags() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!tags.Contains(BlickTag, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            string statusPath = path + ".status";
            BlickStatus status = File.Exists(statusPath) && Enum.TryParse(File.ReadAllText(statusPath).Trim(), ignoreCase: true, out BlickStatus read)
                ? read
                : BlickStatus.Candidate;
            string sha512;
            using (FileStream stream = File.OpenRead(path))
            {
                sha512 = Convert.ToHexString(SHA512.HashData(stream));
            }

            yield return new Package(
                path,
                nuspec.GetId(),
                nuspec.GetVersion(),
                tags,
                string.IsNullOrWhiteSpace(nuspec.GetTitle()) ? nuspec.GetId() : nuspec.GetTitle(),
                nuspec.GetDescription(),
                string.IsNullOrWhiteSpace(nuspec.GetSummary()) ? null : nuspec.GetSummary(),
                nuspec.GetAuthors(),
                nuspec.GetDependencyGroups().SelectMany(group => group.Packages).Select(dependency => $"{dependency.Id} {dependency.VersionRange}").Distinct().ToList(),
                sha512,
                new FileInfo(path).Length,
                File.GetLastWriteTimeUtc(path),
                status);
        }
    }

    private static BlickSummary Summary(IEnumerable<Package> versions)
    {
        List<Package> packages = versions.OrderByDescending(package => package.Version).ToList();
        Package latest = packages[0];
        return new BlickSummary(latest.ID, latest.Group, latest.Type, latest.DisplayName, latest.Version.ToNormalizedString(),
            packages.Count, packages.Sum(package => package.SizeBytes), packages.Max(package => package.Published), latest.BlickTagList);
    }

    private static BlickDetail Detail(List<Package> versions)
    {
        List<Package> packages = versions.OrderByDescending(package => package.Version).ToList();
        Package latest = packages[0];
        return new BlickDetail(
            latest.ID,
            latest.Group,
            BlickGroups.IsB3Platform(latest.Group),
            latest.Type,
            latest.DisplayName,
            latest.Description,
            packages.Min(package => package.Published),
            packages.Select(package => new BlickVersionInfo(
                package.Version.ToNormalizedString(),
                package.SHA512,
                package.SizeBytes,
                package.Published,
                package.Authors,
                package.Dependencies,
                package.Summary,
                [],
                new BlickLifecycle(package.Status, package.Version < latest.Version, null, null, null))).ToList(),
            latest.BlickTagList);
    }
}
