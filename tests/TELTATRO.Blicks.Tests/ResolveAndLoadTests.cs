using TELTATRO.Blicks.Contracts;
using TELTATRO.Blicks.Contracts.Registry.Integrity;
using TELTATRO.Blicks.Resolver;
using TELTATRO.Blicks.Resolver.Loading;
using TELTATRO.Blicks.Resolver.Manifest;
using TELTATRO.Blicks.Resolver.Selection;
using TELTATRO.Blicks.Resolver.Sources;

namespace TELTATRO.Blicks.Tests;

public sealed class ResolveAndLoadTests : IDisposable
{
    private readonly TestPackages _packages = new();
    private readonly RecordingLogger _logger = new();
    private readonly string _blicks;
    private readonly string _dependencies;

    public ResolveAndLoadTests()
    {
        _blicks = _packages.Folder("blicks");
        _dependencies = _packages.Folder("dependencies");
    }

    private static SelectedVersions Sample(string version = "1.0.0") => SelectedVersions.Of((TestPackages.SampleID, version));

    private ResolverOptions Options(bool failFast = false, SharedPlatformManifest? shared = null) => new()
    {
        Sources = [new LocalPathSource(_blicks)],
        DependencyOnlySources = [new LocalPathSource(_dependencies)],
        CacheDirectory = Path.Combine(_packages.Root, "cache"),
        LayoutDirectory = Path.Combine(_packages.Root, "layout"),
        SharedPlatform = shared ?? SharedPlatformManifest.Empty,
        FailFast = failFast,
        Logger = _logger,
    };

    private string VersionFolder(ResolverOptions options, string version = "1.0.0") =>
        Path.Combine(options.LayoutDirectory, TestPackages.SampleID, version);

    private static SharedPlatformManifest SharedAt(string version) =>
        SharedPlatformManifest.FromVersions(new Dictionary<string, string> { ["Acme.Shared"] = version });

    [Fact]
    public async Task LoadsThePackedSampleBlickAndReusesItsLayout()
    {
        TestPackages.PackSample(_blicks);
        ResolverOptions options = Options();

        LoadedBlickSet first = await new BlickResolver().ResolveAndLoad(Sample(), options);

        LoadedBlick loaded = Assert.Single(first.Loaded);
        Assert.True(first.IsReady);
        Assert.Equal("Sample Blick", loaded.Blick.Name);
        Assert.Equal("1.0.0", loaded.Blick.Version);
        Assert.Equal(["/sample", "/sample/greeting"], first.NavItems.Routes());
        Assert.StartsWith("1.0.0", File.ReadAllText(Path.Combine(VersionFolder(options), ".blick-version")));

        LoadedBlickSet second = await new BlickResolver().ResolveAndLoad(Sample(), options);

        Assert.Single(second.Loaded);
        Assert.Contains(_logger.System, line => line.Contains("reusing already-unpacked layout"));
    }

    [Fact]
    public async Task LaysAThirdPartyDependencyFromASecondSourceBesideTheBlick()
    {
        TestPackages.PackSample(_blicks, dependencies: [("Acme.Widgets", "[1.0.0, )")]);
        TestPackages.PackLibrary(_dependencies, "Acme.Widgets", "1.2.0");
        ResolverOptions options = Options(failFast: true);

        LoadedBlickSet set = await new BlickResolver().ResolveAndLoad(Sample(), options);

        Assert.Single(set.Loaded);
        Assert.True(File.Exists(Path.Combine(VersionFolder(options), "Acme.Widgets.dll")));
        Assert.True(File.Exists(Path.Combine(VersionFolder(options), ".blick-version")));
    }

    [Fact]
    public async Task LeavesASatisfiedSharedPlatformPackageToTheShell()
    {
        TestPackages.PackSample(_blicks, dependencies: [("Acme.Shared", "[1.0.0, )")]);
        TestPackages.PackLibrary(_dependencies, "Acme.Shared", "2.0.0");
        ResolverOptions options = Options(failFast: true, shared: SharedAt("2.0.0"));

        LoadedBlickSet set = await new BlickResolver().ResolveAndLoad(Sample(), options);

        Assert.Single(set.Loaded);
        Assert.False(File.Exists(Path.Combine(VersionFolder(options), "Acme.Shared.dll")));
    }

    [Fact]
    public async Task SkipsOrRefusesABlickWhoseSharedPlatformRangeTheShellCanNotSatisfy()
    {
        TestPackages.PackSample(_blicks, dependencies: [("Acme.Shared", "[3.0.0, )")]);

        LoadedBlickSet set = await new BlickResolver().ResolveAndLoad(Sample(), Options(shared: SharedAt("2.0.0")));
        var refusal = await Assert.ThrowsAsync<BlickResolutionException>(
            () => new BlickResolver().ResolveAndLoad(Sample(), Options(failFast: true, shared: SharedAt("2.0.0"))));

        Assert.Empty(set.Loaded);
        Assert.Contains("Shared-platform mismatch", Assert.Single(set.Unresolved));
        Assert.Contains("Shared-platform mismatch", refusal.Message);
    }

    [Fact]
    public async Task KeepsASharedPackagePrivateWhenTheBlickTagsItBlickPrivate()
    {
        TestPackages.PackSample(_blicks, dependencies: [("Acme.Shared", "[3.0.0, )")], tags: "blick-private:Acme.Shared");
        TestPackages.PackLibrary(_dependencies, "Acme.Shared", "3.1.0");
        ResolverOptions options = Options(failFast: true, shared: SharedAt("2.0.0"));

        LoadedBlickSet set = await new BlickResolver().ResolveAndLoad(Sample(), options);

        Assert.Single(set.Loaded);
        Assert.True(File.Exists(Path.Combine(VersionFolder(options), "Acme.Shared.dll")));
    }

    [Fact]
    public async Task RefusesADependencyNoSourceHasUnlessTheBlickShipsItsDll()
    {
        TestPackages.PackSample(_blicks, dependencies: [("Acme.Missing", "[1.0.0, )")]);
        LoadedBlickSet refused = await new BlickResolver().ResolveAndLoad(Sample(), Options());

        TestPackages.PackSample(_blicks, "1.1.0", [("Acme.Missing", "[1.0.0, )")],
            extraLibFiles: ("Acme.Missing.dll", TestPackages.BuiltAssembly("TELTATRO.Common")));
        LoadedBlickSet shipped = await new BlickResolver().ResolveAndLoad(Sample("1.1.0"), Options(failFast: true));

        Assert.Contains("Acme.Missing ([1.0.0, ))", Assert.Single(refused.Unresolved));
        Assert.Equal("1.1.0", Assert.Single(shipped.Loaded).Version);
    }

    [Fact]
    public async Task EndsTheRunWhenANupkgDoesNotMatchItsSha512Sidecar()
    {
        string nupkg = TestPackages.PackSample(_blicks);
        File.WriteAllText(nupkg + ".sha512", Convert.ToBase64String(new byte[64]));

        await Assert.ThrowsAsync<BlickHashMismatchException>(() => new BlickResolver().ResolveAndLoad(Sample(), Options()));
    }

    [Fact]
    public async Task KeepsTheFirstEntryWhenTheSelectionNamesABlickTwice()
    {
        TestPackages.PackSample(_blicks);
        TestPackages.PackSample(_blicks, "2.0.0");

        LoadedBlickSet set = await new BlickResolver().ResolveAndLoad(
            SelectedVersions.Of((TestPackages.SampleID, "1.0.0"), (TestPackages.SampleID.ToLowerInvariant(), "2.0.0")), Options());

        Assert.Equal("1.0.0", Assert.Single(set.Loaded).Version);
        Assert.Contains(_logger.Warnings, line => line.Contains("more than once"));
    }

    [Fact]
    public async Task ListsAnUndeliverableBlickAsSkippedOrRefusesTheRunWithFailFast()
    {
        TestPackages.PackSample(_blicks);
        SelectedVersions selection = SelectedVersions.Of((TestPackages.SampleID, "1.0.0"), ("Acme.Absent", "1.0.0"));

        LoadedBlickSet set = await new BlickResolver().ResolveAndLoad(selection, Options());
        var refusal = await Assert.ThrowsAsync<BlickResolutionException>(
            () => new BlickResolver().ResolveAndLoad(selection, Options(failFast: true)));

        Assert.Single(set.Loaded);
        Assert.Equal(["Acme.Absent (1.0.0)"], set.Unresolved);
        Assert.False(set.IsReady);
        Assert.Contains("Fail-fast: 1 of 2", refusal.Message);
    }

    [Fact]
    public async Task SweepsAnOlderVersionFolderPastTheMinimumAgeAndKeepsAYoungerOne()
    {
        TestPackages.PackSample(_blicks);
        ResolverOptions options = Options();
        string old = Directory.CreateDirectory(VersionFolder(options, "0.8.0")).FullName;
        string young = Directory.CreateDirectory(VersionFolder(options, "0.9.0")).FullName;
        File.WriteAllText(Path.Combine(old, ".blick-version"), "0.8.0");
        File.SetLastWriteTimeUtc(Path.Combine(old, ".blick-version"), DateTime.UtcNow.AddHours(-2));

        await new BlickResolver().ResolveAndLoad(Sample(), options);

        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(young));
        Assert.True(Directory.Exists(VersionFolder(options)));
    }

    [Fact]
    public async Task WarnsAboutABundledDllWhoseReferenceNothingSuppliesAndStillLoads()
    {
        TestPackages.PackSample(_blicks, extraLibFiles: ("TELTATRO.Blicks.Resolver.dll", TestPackages.BuiltAssembly("TELTATRO.Blicks.Resolver")));

        LoadedBlickSet set = await new BlickResolver().ResolveAndLoad(Sample(), Options(failFast: true));

        Assert.Single(set.Loaded);
        Assert.Contains(_logger.Warnings, line => line.StartsWith("[Bundled]") && line.Contains("references NuGet.Versioning"));
    }

    [Fact]
    public async Task RefusesToRunWithNoSourcesConfigured()
    {
        var refusal = await Assert.ThrowsAsync<BlickResolutionException>(
            () => new BlickResolver().ResolveAndLoad(Sample(), Options() with { Sources = [] }));

        Assert.Contains("No Blick sources", refusal.Message);
        Assert.False(Directory.Exists(Options().LayoutDirectory));
    }

    public void Dispose() => _packages.Dispose();
}
