using TELTATRO.Blicks.Resolver;
using TELTATRO.Blicks.Resolver.Closure;
using TELTATRO.Blicks.Resolver.Manifest;
using TELTATRO.Blicks.Resolver.Sources;

namespace TELTATRO.Blicks.Tests;

public sealed class DryRunClosureTests : IDisposable
{
    private readonly TestPackages _packages = new();

    private ResolverOptions Options(string blicks, string dependencies) => new()
    {
        Sources = [new LocalPathSource(blicks)],
        DependencyOnlySources = [new LocalPathSource(dependencies)],
        CacheDirectory = Path.Combine(_packages.Root, "cache"),
        LayoutDirectory = Path.Combine(_packages.Root, "layout"),
        SharedPlatform = SharedPlatformManifest.FromVersions(new Dictionary<string, string> { ["Acme.Shared"] = "2.0.0", ["Acme.Old"] = "2.0.0" }),
    };

    [Fact]
    public async Task ClassifiesEveryDependencyOfTheClosureWithoutUnpackingIt()
    {
        string blicks = _packages.Folder("blicks");
        string dependencies = _packages.Folder("dependencies");
        TestPackages.PackSample(blicks, dependencies:
            [("Acme.Shared", "[1.0.0, )"), ("Acme.Old", "[3.0.0, )"), ("Acme.Widgets", "[1.0.0, )"), ("Acme.Inner", "[1.0.0, )"), ("Acme.Gone", "[1.0.0, )")]);
        TestPackages.Pack(dependencies, "Acme.Widgets", "1.2.0", libFiles:
            [("Acme.Widgets.dll", TestPackages.BuiltAssembly("TELTATRO.Common")), ("Acme.Inner.dll", TestPackages.BuiltAssembly("TELTATRO.Common"))]);
        ResolverOptions options = Options(blicks, dependencies);

        ClosureReport report = await new BlickResolver().DryRunClosure(TestPackages.SampleID, "1.0.0", options);

        Assert.Equal("1.0.0", report.ResolvedVersion);
        Dictionary<string, ClosureDependencyReport> rows = report.Dependencies.ToDictionary(row => row.DependencyID);
        Assert.Equal(ClosureDisposition.SharedFromShell, rows["Acme.Shared"].Disposition);
        Assert.Equal(ClosureDisposition.SharedMismatch, rows["Acme.Old"].Disposition);
        Assert.Equal("Needs [3.0.0, ) but the Shell shares 2.0.0.", rows["Acme.Old"].Detail);
        Assert.Equal(ClosureDisposition.DeliveredFromSource, rows["Acme.Widgets"].Disposition);
        Assert.Equal(("1.2.0", dependencies), (rows["Acme.Widgets"].ResolvedVersion, rows["Acme.Widgets"].SourceOrigin));
        Assert.Equal(ClosureDisposition.BundledInside, rows["Acme.Inner"].Disposition);
        Assert.Equal("Acme.Widgets", rows["Acme.Inner"].BundledInsideMemberID);
        Assert.Equal(ClosureDisposition.Missing, rows["Acme.Gone"].Disposition);
        Assert.False(Directory.Exists(options.LayoutDirectory));
    }

    [Fact]
    public async Task ReportsASingleMissingRowForARootNoSourceHas()
    {
        ClosureReport report = await new BlickResolver().DryRunClosure("Acme.Absent", "1.0.0", Options(_packages.Folder("blicks"), _packages.Folder("dependencies")));

        ClosureDependencyReport row = Assert.Single(report.Dependencies);
        Assert.Equal(("Acme.Absent", ClosureDisposition.Missing), (row.DependencyID, row.Disposition));
        Assert.Null(report.ResolvedVersion);
    }

    public void Dispose() => _packages.Dispose();
}
