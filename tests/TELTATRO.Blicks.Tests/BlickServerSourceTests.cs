using System.Net;
using TELTATRO.Blicks.Contracts.Registry.Integrity;
using TELTATRO.Blicks.Resolver;
using TELTATRO.Blicks.Resolver.Closure;
using TELTATRO.Blicks.Resolver.Loading;
using TELTATRO.Blicks.Resolver.Packages;
using TELTATRO.Blicks.Resolver.Selection;
using TELTATRO.Blicks.Resolver.Sources;

namespace TELTATRO.Blicks.Tests;

public sealed class BlickServerSourceTests : IAsyncLifetime
{
    private readonly TestPackages _packages = new();
    private RegistryStandIn _registry = null!;

    public async Task InitializeAsync() => _registry = await RegistryStandIn.Start(_packages.Folder("registry"), apiKey: "registry-key");

    private ResolverOptions Options(BlickSource source) => new()
    {
        Sources = [source],
        CacheDirectory = Path.Combine(_packages.Root, "cache"),
        LayoutDirectory = Path.Combine(_packages.Root, "layout"),
        FailFast = true,
    };

    private Task<ResolvedPackage?> Resolve(BlickSource source, string constraint, bool allowCandidates = false) =>
        source.Resolve(TestPackages.SampleID, constraint, false, allowCandidates, true, Path.Combine(_packages.Root, "cache"), default);

    [Fact]
    public async Task LoadsAndDryRunsABlickFromTheRegistry()
    {
        _registry.Publish("1.0.0");
        _registry.Publish("2.0.0", dependencies: [("Acme.Gone", "[1.0.0, )")]);
        using var source = new BlickServerSource(_registry.URL, "registry-key", null, null);

        LoadedBlickSet set = await new BlickResolver().ResolveAndLoad(SelectedVersions.Of((TestPackages.SampleID, "1.0.0")), Options(source));
        ClosureReport report = await new BlickResolver().DryRunClosure(TestPackages.SampleID, "[1.0.0, )", Options(source));

        Assert.Equal("Sample Blick", Assert.Single(set.Loaded).Blick.Name);
        Assert.Equal("2.0.0", report.ResolvedVersion);
        Assert.Equal(("Acme.Gone", ClosureDisposition.Missing), (Assert.Single(report.Dependencies).DependencyID, report.Dependencies[0].Disposition));
    }

    [Fact]
    public async Task OffersACandidateOnlyWhenAllowedAndAYankedVersionOnlyToItsExactPin()
    {
        _registry.Publish("1.0.0");
        _registry.Publish("1.1.0", "Candidate");
        _registry.Publish("1.2.0", status: null);
        _registry.Publish("1.3.0", "Yanked");
        using var source = new BlickServerSource(_registry.URL, "registry-key", null, null);

        Assert.Equal("1.0.0", (await Resolve(source, "[1.0.0, )"))?.Version);
        Assert.Equal("1.2.0", (await Resolve(source, "[1.0.0, )", allowCandidates: true))?.Version);
        Assert.Equal("1.3.0", (await Resolve(source, "1.3.0"))?.Version);
        Assert.Null(await Resolve(source, "[1.3.0, )", allowCandidates: true));
        Assert.Null(await source.Resolve("Acme.Unknown", "1.0.0", true, true, true, Path.Combine(_packages.Root, "cache"), default));
    }

    [Fact]
    public async Task RefusesADownloadWhoseBytesDoNotMatchTheRegistrysHash()
    {
        _registry.Publish("1.0.0");
        using var source = new BlickServerSource(_registry.URL, "registry-key", new HttpClient(new CorruptingHandler()), null);

        await Assert.ThrowsAsync<BlickHashMismatchException>(
            () => new BlickResolver().ResolveAndLoad(SelectedVersions.Of((TestPackages.SampleID, "1.0.0")), Options(source) with { FailFast = false }));
    }

    [Fact]
    public async Task TreatsAMissingAPIKeyOrAnUnreachableRegistryAsATransportFailure()
    {
        _registry.Publish("1.0.0");
        using var keyless = new BlickServerSource(_registry.URL, null, null, null);
        using var unreachable = new BlickServerSource(ClosedLoopbackURL(), "registry-key", null, null);

        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => Resolve(keyless, "1.0.0"));
        var failure = await Assert.ThrowsAsync<BlickResolutionException>(
            () => new BlickResolver().ResolveAndLoad(SelectedVersions.Of((TestPackages.SampleID, "1.0.0")), Options(unreachable)));

        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Contains($"[{unreachable.Origin}] were unreachable", failure.Message);
    }

    private static string ClosedLoopbackURL()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>Hands on every request, but flips a byte of any package content it brings back.</summary>
    private sealed class CorruptingHandler() : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await base.SendAsync(request, cancellationToken);
            if (request.RequestUri!.AbsolutePath.EndsWith("/content"))
            {
                byte[] bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                bytes[^1] ^= 0xFF;
                var corrupted = new ByteArrayContent(bytes);
                foreach (var header in response.Content.Headers) corrupted.Headers.TryAddWithoutValidation(header.Key, header.Value);
                response.Content = corrupted;
            }
            return response;
        }
    }

    public async Task DisposeAsync()
    {
        await _registry.DisposeAsync();
        _packages.Dispose();
    }
}
