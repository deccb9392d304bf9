using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Blicks.Admin.UI;
using TELTATRO.Blicks.Admin.UI.Catalog;
using TELTATRO.Blicks.Admin.UI.Deliverability;
using TELTATRO.Blicks.Admin.UI.Preflight;
using TELTATRO.Blicks.Admin.UI.Registry;
using TELTATRO.Blicks.Admin.UI.Restart;
using TELTATRO.Blicks.Admin.UI.Selection;
using TELTATRO.Blicks.Admin.UI.SharedPackages;
using TELTATRO.Blicks.Resolver.Manifest;
using TELTATRO.Blicks.Resolver.Sources;

namespace TELTATRO.Blicks.Tests;

public sealed class AdminUITests : IAsyncLifetime
{
    private readonly TestPackages _packages = new();
    private RegistryStandIn _registry = null!;
    private readonly List<WebApplication> _hosts = [];

    public async Task InitializeAsync() => _registry = await RegistryStandIn.Start(_packages.Folder("registry"));

    /// <summary>A test host embedding the Admin UI as a host app does, with the given settings.</summary>
    private async Task<WebApplication> Host(Dictionary<string, string?> settings, Action<IServiceCollection>? services = null)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = _packages.Root });
        builder.WebHost.UseTestServer();
        builder.Configuration.AddInMemoryCollection(settings.Append(KeyValuePair.Create("BlicksAdmin:Enabled", (string?)"true")));
        services?.Invoke(builder.Services);
        builder.Services.AddRazorComponents();
        builder.Services.AddAuthorization(options => options.AddPolicy("BlicksAdmin", policy => policy.RequireAssertion(_ => true)));
        builder.Services.AddBlicksAdmin(builder.Configuration);
        WebApplication app = builder.Build();
        app.UseAntiforgery();
        app.MapBlicksAdmin();
        await app.StartAsync();
        _hosts.Add(app);
        return app;
    }

    private static AdminBrowser Browser(WebApplication host) => new(host.GetTestServer().CreateHandler(), host.GetTestServer().BaseAddress);

    private Dictionary<string, string?> Registry() => new() { ["BlicksAdmin:RegistryBaseURL"] = _registry.URL };

    [Fact]
    public async Task RendersTheRegistryCatalogAnExpandedBlicksVersionsAndTheRunningSelection()
    {
        _registry.Publish("1.0.0");
        _registry.Publish("1.1.0", "Candidate");
        WebApplication host = await Host(new(Registry()) { ["Blicks:Selection:" + TestPackages.SampleID] = "1.0.0" });

        string page = await Browser(host).Page("?expand=" + TestPackages.SampleID);

        Assert.Contains("Sample Blick</a> (TELTATRO.Blicks.SampleBlick, latest 1.1.0)", page);
        Assert.Contains("1.1.0 (Candidate)", page);
        Assert.Contains("1.0.0 (Release)", page);
        Assert.Contains($"<li>{TestPackages.SampleID} 1.0.0</li>", page);
        Assert.DoesNotContain("<form", page);
    }

    [Fact]
    public async Task ListsAFoldersTaggedPackagesAndSkipsUntaggedAndMisnamedOnes()
    {
        string folder = _packages.Folder("folder");
        TestPackages.PackSample(folder);
        File.Move(TestPackages.PackSample(folder, "2.0.0"), Path.Combine(folder, TestPackages.SampleID + ".9.9.9.nupkg"));
        TestPackages.PackLibrary(folder, "Acme.Widgets", "1.0.0");
        var logger = new RecordingLogger();
        WebApplication host = await Host([], services => services.AddSingleton<IBlickCatalogSource>(new PackageFolderBlickCatalogSource(folder, logger)));

        string page = await Browser(host).Page("?expand=" + TestPackages.SampleID);

        Assert.Contains("(TELTATRO.Blicks.SampleBlick, latest 1.0.0)", page);
        Assert.Contains("1.0.0 (Release)", page);
        Assert.DoesNotContain("Acme.Widgets", page);
        Assert.Contains("every package found is treated as Release", page);
        Assert.Contains(logger.Warnings, line => line.Contains("9.9.9.nupkg' in folder catalog — its nuspec identity"));
    }

    [Fact]
    public async Task ShowsTheUnreachableMessageWhenTheRegistryCanNotBeReached()
    {
        WebApplication host = await Host(new() { ["BlicksAdmin:RegistryBaseURL"] = "http://127.0.0.1:9" });

        Assert.Contains("Registry unreachable (HttpRequestException:", await Browser(host).Page());
    }

    [Fact]
    public async Task RetriesTheCatalogListOnceAfterA503()
    {
        _registry.Publish("1.0.0");
        var handler = new FailingOnceHandler();
        var client = new BlickRegistryReadClient(new HttpClient(handler) { BaseAddress = new Uri(_registry.URL) }, new RecordingLogger());

        CatalogListing listing = await client.AllBlicks();

        Assert.Equal(TestPackages.SampleID, Assert.Single(listing.Blicks!).BlickID);
        Assert.Equal(2, handler.Calls);
    }

    [Fact]
    public async Task PreflightRefusesMismatchesAndWhatTheShellCanNotDeliverAndPassesTheRest()
    {
        string shellFolder = _packages.Folder("shell-blicks");
        _registry.Publish("1.0.0");
        _registry.Publish("2.0.0", dependencies: [("Acme.Shared", "[3.0.0, )")]);
        _registry.Publish("3.0.0", dependencies: [("Acme.Gone", "[1.0.0, )")]);
        foreach (string version in new[] { "1.0.0", "2.0.0", "3.0.0" })
        {
            File.Copy(Path.Combine(_registry.Folder, $"{TestPackages.SampleID}.{version}.nupkg"), Path.Combine(shellFolder, $"{TestPackages.SampleID}.{version}.nupkg"));
        }
        _registry.Publish("4.0.0");
        WebApplication host = await Host(Registry(), services => services
            .AddSingleton(SharedPlatformManifest.FromVersions(new Dictionary<string, string> { ["Acme.Shared"] = "2.0.0" }))
            .AddSingleton<IBlickDeliverabilityProbe>(new ResolverSourceDeliverabilityProbe(
                new LocalPathSource(shellFolder), "package folder", _packages.Folder("probe-cache"), new RecordingLogger(), shellFolder)));
        var preflight = host.Services.GetRequiredService<IBlickSelectionPreflight>();

        PreflightResult ok = await preflight.Evaluate(TestPackages.SampleID, "1.0.0");
        PreflightResult mismatch = await preflight.Evaluate(TestPackages.SampleID, "2.0.0");
        PreflightResult missingDependency = await preflight.Evaluate(TestPackages.SampleID, "3.0.0");
        PreflightResult notDeliverable = await preflight.Evaluate(TestPackages.SampleID, "4.0.0");

        Assert.Equal(PreflightOutcome.OK, ok.Outcome);
        Assert.Equal(PreflightRefusalReason.DependencyMismatch, mismatch.Reason);
        Assert.Equal(new PreflightMismatch("Acme.Shared", "[3.0.0, )", "2.0.0"), Assert.Single(mismatch.Mismatches));
        Assert.Equal(PreflightRefusalReason.DependencyNotDeliverable, missingDependency.Reason);
        Assert.Contains("Acme.Gone", missingDependency.Detail);
        Assert.Equal(PreflightRefusalReason.TargetNotDeliverable, notDeliverable.Reason);
        Assert.Contains($"Or add {TestPackages.SampleID}.4.0.0.nupkg to {shellFolder}, then restart the Shell.", notDeliverable.Fixes!);
    }

    [Fact]
    public async Task PreflightRefusesWhatNoProbeInsideACompositeCanDeliver()
    {
        _registry.Publish("4.0.0");
        WebApplication host = await Host(Registry(), services => services.AddSingleton<IBlickDeliverabilityProbe>(new CompositeDeliverabilityProbe(
        [
            new ResolverSourceDeliverabilityProbe(new LocalPathSource(_packages.Folder("empty")), "package folder", _packages.Folder("probe-cache"), new RecordingLogger()),
        ])));

        PreflightResult result = await host.Services.GetRequiredService<IBlickSelectionPreflight>().Evaluate(TestPackages.SampleID, "4.0.0");

        Assert.Equal((PreflightOutcome.WouldBeRefused, PreflightRefusalReason.TargetNotDeliverable), (result.Outcome, result.Reason));
        Assert.StartsWith("This Shell resolves Blicks from its package folder, and", result.Detail);
    }

    [Fact]
    public async Task PreflightStillChecksTheManifestWhenTheDeliverabilityProbeEndsCancelled()
    {
        _registry.Publish("2.0.0", dependencies: [("Acme.Shared", "[3.0.0, )")]);
        WebApplication host = await Host(Registry(), services => services
            .AddSingleton(SharedPlatformManifest.FromVersions(new Dictionary<string, string> { ["Acme.Shared"] = "2.0.0" }))
            .AddSingleton<IBlickDeliverabilityProbe, TimingOutProbe>());

        PreflightResult result = await host.Services.GetRequiredService<IBlickSelectionPreflight>().Evaluate(TestPackages.SampleID, "2.0.0");

        Assert.Equal(PreflightRefusalReason.DependencyMismatch, result.Reason);
    }

    [Fact]
    public async Task WarnsOnThePageWhenCommandsAreRegisteredWithoutADeliverabilityProbe()
    {
        WebApplication host = await Host(Registry(), services => services.AddSingleton<IBlickSelectionCommands, RefusingCommands>());

        string page = await Browser(host).Page();

        Assert.Contains("This app's Assign/Save is missing 2 safety check(s)", page);
        Assert.Contains("No IBlickDeliverabilityProbe is registered", page);
        Assert.Contains("<form method=\"post\" action=\"/_blicks/admin/save\">", page);
    }

    [Fact]
    public async Task ReportsAFailedRestartAfterTheSharedPackagesWereApplied()
    {
        _registry.Publish("2.0.0", dependencies: [("Acme.Shared", "[3.0.0, )")]);
        var accepting = new AcceptingCommands();
        WebApplication host = await Host(Registry(), services => services
            .AddSingleton(SharedPlatformManifest.FromVersions(new Dictionary<string, string> { ["Acme.Shared"] = "2.0.0" }))
            .AddSingleton<IBlickSelectionCommands, RefusingCommands>()
            .AddSingleton<ISharedPackageAcceptanceCommands>(accepting)
            .AddSingleton<IShellRestartCommand, FailingRestart>());

        string page = await Browser(host).PostAndFollow("/_blicks/admin/accept-shared-packages", ("blickId", TestPackages.SampleID), ("version", "2.0.0"));

        Assert.Equal([new ResolvedSharedPackage("Acme.Shared", "3.0.0")], accepting.Accepted);
        Assert.Contains("Applied 1 package", page);
        Assert.Contains("The automatic rebuild/restart failed: the changes were applied but the Shell restart failed — see the server log for details.", page);
    }

    /// <summary>Answers 503 to the first request and hands on every later one.</summary>
    private sealed class FailingOnceHandler() : DelegatingHandler(new HttpClientHandler())
    {
        public int Calls { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            ++Calls == 1 ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)) : base.SendAsync(request, cancellationToken);
    }

    /// <summary>A deliverability probe that ends cancelled on its own, as one whose HttpClient times out does.</summary>
    private sealed class TimingOutProbe : IBlickDeliverabilityProbe
    {
        public Task<DeliverabilityAnswer> CanDeliver(string packageID, string versionOrRange, CancellationToken cancellationToken = default) =>
            Task.FromCanceled<DeliverabilityAnswer>(new CancellationToken(true));
    }

    /// <summary>A host's selection commands that never store anything.</summary>
    private sealed class RefusingCommands : IBlickSelectionCommands
    {
        public Task<BlickSelectionSaveResult> Save(IReadOnlyList<DesiredBlickSelectionEntry> desired, SaveContext context, CancellationToken cancellationToken = default) =>
            Task.FromResult(new BlickSelectionSaveResult(false, "read-only"));
    }

    private sealed class AcceptingCommands : ISharedPackageAcceptanceCommands
    {
        public IReadOnlyList<ResolvedSharedPackage> Accepted { get; private set; } = [];

        public Task<SharedPackageAcceptanceResult> Accept(IReadOnlyList<ResolvedSharedPackage> packages, CancellationToken cancellationToken = default)
        {
            Accepted = packages;
            return Task.FromResult(new SharedPackageAcceptanceResult(true, null, null, null));
        }
    }

    private sealed class FailingRestart : IShellRestartCommand
    {
        public Task<ShellRestartResult> Restart(CancellationToken cancellationToken = default) =>
            Task.FromResult(new ShellRestartResult(false, "restart script exited with 1"));
    }

    public async Task DisposeAsync()
    {
        foreach (WebApplication host in _hosts) await host.DisposeAsync();
        await _registry.DisposeAsync();
        _packages.Dispose();
    }
}
