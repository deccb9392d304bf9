using NuGet.Versioning;
using TELTATRO.Blicks.Resolver.Manifest;
using TELTATRO.Blicks.Resolver.Packages;
using TELTATRO.Blicks.Resolver.Selection;

namespace TELTATRO.Blicks.Tests;

public sealed class PreflightAndSelectionTests : IDisposable
{
    private readonly TestPackages _packages = new();

    private static readonly HashSet<string> None = new(StringComparer.OrdinalIgnoreCase);

    [Fact]
    public void SharedManifestPreflightReportsOnlyRangesTheManifestCanNotSatisfy()
    {
        SharedPlatformManifest manifest = SharedPlatformManifest.FromVersions(new Dictionary<string, string>
        {
            ["Acme.Shared"] = "2.0.0",
            ["Acme.Private"] = "2.0.0",
            ["Acme.Unparseable"] = "latest",
        });
        PackageDependency[] declared =
        [
            new("Acme.Shared", "[3.0.0, )"), new("Acme.Shared", ""), new("Acme.Shared", "not a range"), new("Acme.Shared", "[1.0.0, 2.5.0)"),
            new("Acme.Private", "[9.0.0, )"), new("Acme.Unparseable", "[9.0.0, )"), new("Acme.Library", "[9.0.0, )"),
        ];

        IReadOnlyList<SharedManifestMismatch> mismatches = SharedManifestPreflight.Validate(
            "Sample", declared, manifest, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "acme.private" });

        SharedManifestMismatch mismatch = Assert.Single(mismatches);
        Assert.Equal(("Acme.Shared", "[3.0.0, )", "2.0.0"), (mismatch.PackageID, mismatch.RequiredRange, mismatch.ProvidedVersion));
        Assert.False(manifest.Provides("Acme.Unparseable"));
        Assert.False(manifest.Satisfies("Acme.Library", ""));
    }

    [Fact]
    public void BundledAssemblyPreflightReportsTheOneReferenceNothingSupplies()
    {
        string layout = _packages.Folder("layout");
        File.Copy(TestPackages.BuiltAssembly("TELTATRO.Blicks.Resolver"), Path.Combine(layout, "TELTATRO.Blicks.Resolver.dll"));
        File.Copy(TestPackages.BuiltAssembly("TELTATRO.Common"), Path.Combine(layout, "TELTATRO.Common.dll"));
        var shared = new HashSet<string>(["NuGet.Common", "NuGet.Configuration", "NuGet.Frameworks", "NuGet.Packaging", "NuGet.Protocol"], StringComparer.OrdinalIgnoreCase);
        var privateOverride = new HashSet<string>(["NuGet.Packaging"], StringComparer.OrdinalIgnoreCase);

        BundledAssemblyGap gap = Assert.Single(BundledAssemblyPreflight.Validate("Sample", layout, shared, None, "TELTATRO.Blicks.Contracts"));
        int gapsWithOverride = BundledAssemblyPreflight.Validate("Sample", layout, shared, privateOverride, "TELTATRO.Blicks.Contracts").Count;
        File.Copy(TestPackages.BuiltAssembly("TELTATRO.Common"), Path.Combine(layout, "NuGet.Packaging.dll"));
        int gapsWithOverrideLaidOut = BundledAssemblyPreflight.Validate("Sample", layout, shared, privateOverride, "TELTATRO.Blicks.Contracts").Count;

        Assert.Equal(("TELTATRO.Blicks.Resolver", "NuGet.Versioning"), (gap.BundledAssembly, gap.MissingReference));
        Assert.Contains("bundles TELTATRO.Blicks.Resolver.dll, which references NuGet.Versioning", gap.Remediation);
        Assert.Equal(2, gapsWithOverride);
        Assert.Equal(1, gapsWithOverrideLaidOut);
    }

    [Fact]
    public void SyncShellManifestRecommendsTheHighestFloorPerIDInIDOrder()
    {
        (string, IReadOnlyList<PackageDependency>)[] blicks =
        [
            ("A", [new("Zed.Shared", "[1.0.0, )"), new("Acme.Shared", "1.0.0"), new("Acme.Library", "[5.0.0, )")]),
            ("B", [new("Acme.Shared", "[2.1.0, 3.0.0)"), new("Zed.Shared", "(, 2.0.0]")]),
            ("C", [new("Zed.Shared", "[1.0.0, 2.0.0)")]),
        ];

        SyncShellManifestResult result = SyncShellManifest.Generate(blicks, id => id.EndsWith(".Shared"));

        Assert.Equal([new ResolvedSharedPackage("Acme.Shared", "2.1.0"), new ResolvedSharedPackage("Zed.Shared", "1.0.0")], result.Packages);
        Assert.Equal("Acme.Shared: A ≥ 1.0.0, B ≥ 2.1.0 → using 2.1.0 (highest); rebuild the lower Blicks against it.", Assert.Single(result.Conflicts));
        Assert.EndsWith("package Acme.Shared --version 2.1.0\ndotnet add ./Shell.csproj package Zed.Shared --version 1.0.0", result.Script);
        Assert.Equal(
            "    <PackageReference Include=\"Acme.Shared\" Version=\"2.1.0\" />" + Environment.NewLine + "    <PackageReference Include=\"Zed.Shared\" Version=\"1.0.0\" />",
            SyncShellManifest.FormatAsCsprojBlock(result.Packages));
        Assert.Equal("1.2.0", SyncShellManifest.ResolveFloor("[1.2.0, 2.0.0)"));
        Assert.Null(SyncShellManifest.ResolveFloor("not a range"));
    }

    [Theory]
    [InlineData("1.0.0-rc.3", false, false, "1.0.0-rc.3")]
    [InlineData("1.*", false, false, "1.5.0")]
    [InlineData("[1.0.0, 2.0.0)", false, true, "1.5.0")]
    [InlineData("[1.0.0, 2.0.0)", false, false, "1.0.0")]
    [InlineData("[1.6.0, )", false, true, "2.0.0")]
    [InlineData("[1.6.0, )", true, true, "2.1.0-beta")]
    [InlineData("[2.1.0-alpha, )", false, true, "2.1.0-beta")]
    [InlineData("one point oh", true, true, null)]
    [InlineData("[3.0.0, )", true, true, null)]
    public void BlickVersionSelectionPicksTheVersionAConstraintResolvesTo(string constraint, bool allowPrerelease, bool preferHighest, string? expected)
    {
        string[] available = ["1.0.0-rc.3", "1.0.0", "1.5.0", "2.0.0", "2.1.0-beta", "garbage"];

        NuGetVersion? selected = BlickVersionSelection.Select(available, constraint, allowPrerelease, preferHighest);

        Assert.Equal(expected, selected?.ToNormalizedString());
    }

    public void Dispose() => _packages.Dispose();
}
