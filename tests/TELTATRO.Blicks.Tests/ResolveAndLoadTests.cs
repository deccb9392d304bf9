using TELTATRO.Blicks.Contracts;
using TELTATRO.Blicks.Resolver;
using TELTATRO.Blicks.Resolver.Loading;
using TELTATRO.Blicks.Resolver.Selection;
using TELTATRO.Blicks.Resolver.Sources;

namespace TELTATRO.Blicks.Tests;

public sealed class ResolveAndLoadTests : IDisposable
{
    private readonly TestPackages _packages = new();
    private readonly RecordingLogger _logger = new();

    private ResolverOptions Options(params BlickSource[] sources) => new()
    {
        Sources = sources,
        CacheDirectory = _packages.Folder("cache"),
        LayoutDirectory = _packages.Folder("layout"),
        Logger = _logger,
    };

    [Fact]
    public async Task LoadsThePackedSampleBlickAndReusesItsLayout()
    {
        string folder = _packages.Folder("blicks");
        TestPackages.PackSample(folder);
        ResolverOptions options = Options(new LocalPathSource(folder));
        SelectedVersions selection = SelectedVersions.Of((TestPackages.SampleID, "1.0.0"));

        LoadedBlickSet first = await new BlickResolver().ResolveAndLoad(selection, options);

        LoadedBlick loaded = Assert.Single(first.Loaded);
        Assert.True(first.IsReady);
        Assert.Equal("Sample Blick", loaded.Blick.Name);
        Assert.Equal("1.0.0", loaded.Blick.Version);
        Assert.Equal(["/sample", "/sample/greeting"], first.NavItems.Routes());
        Assert.StartsWith("1.0.0", File.ReadAllText(Path.Combine(options.LayoutDirectory, TestPackages.SampleID, "1.0.0", ".blick-version")));

        LoadedBlickSet second = await new BlickResolver().ResolveAndLoad(selection, options);

        Assert.Single(second.Loaded);
        Assert.Contains(_logger.System, line => line.Contains("reusing already-unpacked layout"));
    }

    public void Dispose() => _packages.Dispose();
}
