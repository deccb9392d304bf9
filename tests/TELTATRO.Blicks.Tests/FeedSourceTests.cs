using System.Reflection;
using NuGet.Protocol.Core.Types;
using TELTATRO.Blicks.Contracts.Registry.Integrity;
using TELTATRO.Blicks.Resolver;
using TELTATRO.Blicks.Resolver.Loading;
using TELTATRO.Blicks.Resolver.Packages;
using TELTATRO.Blicks.Resolver.Selection;
using TELTATRO.Blicks.Resolver.Sources;

namespace TELTATRO.Blicks.Tests;

public sealed class FeedSourceTests : IDisposable
{
    private readonly TestPackages _packages = new();
    private readonly RecordingLogger _logger = new();

    /// <summary>A flat folder feed: id.version.nupkg with its base64 .sha512 beside it.</summary>
    private string FlatFeed(params Func<string, string>[] packs)
    {
        string feed = _packages.Folder("flat");
        foreach (Func<string, string> pack in packs)
        {
            string nupkg = pack(feed);
            File.WriteAllText(nupkg + ".sha512", PackageHash.ComputeBase64Sha512(nupkg));
        }
        return feed;
    }

    /// <summary>NuGet's own layout: id/version/id.version.nupkg, lower-case, with its .sha512 and .nuspec.</summary>
    private string HierarchicalFeed(params Func<string, string>[] packs)
    {
        string feed = _packages.Folder("hierarchical");
        string staging = _packages.Folder("staging");
        foreach (Func<string, string> pack in packs)
        {
            string nupkg = pack(staging);
            using var reader = new NuGet.Packaging.PackageArchiveReader(nupkg);
            NuGet.Packaging.Core.PackageIdentity identity = reader.GetIdentity();
            string id = identity.Id.ToLowerInvariant();
            string version = identity.Version.ToNormalizedString().ToLowerInvariant();
            string target = Path.Combine(Directory.CreateDirectory(Path.Combine(feed, id, version)).FullName, $"{id}.{version}.nupkg");
            File.Copy(nupkg, target);
            File.WriteAllText(target + ".sha512", PackageHash.ComputeBase64Sha512(nupkg));
            using Stream nuspec = reader.GetNuspec();
            using FileStream copy = File.Create(Path.Combine(Path.GetDirectoryName(target)!, id + ".nuspec"));
            nuspec.CopyTo(copy);
        }
        return feed;
    }

    private static string Sample(string folder) => TestPackages.PackSample(folder, dependencies: [("Acme.Widgets", "[1.0.0, )")]);

    private static string Widgets(string folder) => TestPackages.PackLibrary(folder, "Acme.Widgets", "1.2.0");

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ResolvesAndReadsDependenciesFromAFolderFeedInEitherLayout(bool hierarchical)
    {
        string feed = hierarchical ? HierarchicalFeed(Sample, Widgets) : FlatFeed(Sample, Widgets);
        using var source = new FeedSource(feed, logger: _logger);
        string cache = _packages.Folder("cache");

        ResolvedPackage? package = await source.Resolve(TestPackages.SampleID, "[1.0.0, )", false, false, true, cache, default);
        DependencyOnlyResolution? sample = await source.ResolveDependenciesOnly(TestPackages.SampleID, "1.0.0", false, false, false, _packages.Folder("unused"), default);

        Assert.NotNull(package);
        Assert.Equal("1.0.0", package.Version);
        Assert.StartsWith(cache, package.NupkgPath);
        Assert.Equal(PackageHash.ComputeBase64Sha512(package.NupkgPath), package.ExpectedHash);
        Assert.Equal("Acme.Widgets", Assert.Single(sample!.Dependencies).ID);
        Assert.Empty(Directory.EnumerateFiles(_packages.Folder("unused")));
    }

    [Fact]
    public async Task ReusesACachedPackageAndFetchesACorruptOneAgain()
    {
        using var source = new FeedSource(FlatFeed(Sample), logger: _logger);
        string cache = _packages.Folder("cache");
        ResolvedPackage first = (await source.Resolve(TestPackages.SampleID, "1.0.0", false, false, true, cache, default))!;
        DateTime written = File.GetLastWriteTimeUtc(first.NupkgPath);

        await source.Resolve(TestPackages.SampleID, "1.0.0", false, false, true, cache, default);
        Assert.Equal(written, File.GetLastWriteTimeUtc(first.NupkgPath));
        Assert.Empty(_logger.Warnings);

        File.WriteAllText(first.NupkgPath, "truncated");
        ResolvedPackage again = (await source.Resolve(TestPackages.SampleID, "1.0.0", false, false, true, cache, default))!;

        PackageHash.Verify(again.NupkgPath, again.ExpectedHash, requireHash: true);
        Assert.Contains(_logger.Warnings, line => line.Contains("re-downloading once"));
    }

    [Fact]
    public async Task LoadsABlickFromOneFeedWithItsDependencyFromAnother()
    {
        using var blicks = new FeedSource(FlatFeed(Sample), logger: _logger);
        using var dependencies = new FeedSource(HierarchicalFeed(Widgets), logger: _logger);
        var options = new ResolverOptions
        {
            Sources = [blicks],
            DependencyOnlySources = [dependencies],
            CacheDirectory = Path.Combine(_packages.Root, "cache"),
            LayoutDirectory = Path.Combine(_packages.Root, "layout"),
            Logger = _logger,
        };

        LoadedBlickSet set = await new BlickResolver().ResolveAndLoad(SelectedVersions.Of((TestPackages.SampleID, "1.0.0")), options);

        Assert.Equal("Sample Blick", Assert.Single(set.Loaded).Blick.Name);
        Assert.True(File.Exists(Path.Combine(options.LayoutDirectory, TestPackages.SampleID, "1.0.0", "Acme.Widgets.dll")));
    }

    [Fact]
    public async Task RequiresAFeedsContentHashOnlyWhileTheOptionsDo()
    {
        string feed = _packages.Folder("unhashed");
        TestPackages.PackSample(feed);
        using var source = new FeedSource(feed, logger: _logger);
        var options = new ResolverOptions
        {
            Sources = [source],
            CacheDirectory = Path.Combine(_packages.Root, "cache"),
            LayoutDirectory = Path.Combine(_packages.Root, "layout"),
        };
        SelectedVersions selection = SelectedVersions.Of((TestPackages.SampleID, "1.0.0"));

        await Assert.ThrowsAsync<BlickHashMismatchException>(() => new BlickResolver().ResolveAndLoad(selection, options));
        LoadedBlickSet set = await new BlickResolver().ResolveAndLoad(selection, options with { RequireContentHash = false });

        Assert.Single(set.Loaded);
    }

    [Fact]
    public void LoadsEnabledNuGetConfigSourcesWithTheirCredentialsAndSkipsPlainHttp()
    {
        string root = _packages.Folder("config");
        string local = _packages.Folder("local-feed");
        File.WriteAllText(Path.Combine(root, "nuget.config"), $"""
            <configuration>
              <packageSources>
                <clear />
                <add key="local" value="{local}" />
                <add key="private" value="https://feed.example.test/v3/index.json" />
                <add key="off" value="https://off.example.test/v3/index.json" />
                <add key="cleartext" value="http://user:secret@plain.example.test/nuget" />
              </packageSources>
              <disabledPackageSources>
                <add key="off" value="true" />
              </disabledPackageSources>
              <packageSourceCredentials>
                <private>
                  <add key="Username" value="reader" />
                  <add key="ClearTextPassword" value="token" />
                </private>
              </packageSourceCredentials>
            </configuration>
            """);

        List<FeedSource> feeds = NuGetConfigFeeds.Load(root, _logger, requireHashWhenAbsent: true);

        Assert.Equal([local, "https://feed.example.test/v3/index.json"], feeds.Select(feed => feed.Origin));
        var repository = (SourceRepository)typeof(FeedSource).GetField("_repository", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(feeds[1])!;
        Assert.Equal("reader", repository.PackageSource.Credentials?.Username);
        string warning = Assert.Single(_logger.Warnings);
        Assert.Contains("(http://plain.example.test/nuget)", warning);
        Assert.DoesNotContain("secret", warning);
    }

    public void Dispose() => _packages.Dispose();
}
