using Microsoft.AspNetCore.Builder;

namespace TELTATRO.Blicks.Tests;

/// <summary>The registry stand-in (stubs/BlickRegistry) on a free loopback port, over a folder of its own.</summary>
internal sealed class RegistryStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private RegistryStandIn(WebApplication app, string folder) => (_app, Folder) = (app, folder);

    public string Folder { get; }

    public string URL => _app.Urls.First();

    public static async Task<RegistryStandIn> Start(string folder, string? apiKey = null)
    {
        WebApplication app = BlickRegistryApp.Build(["--urls", "http://127.0.0.1:0", "--PackageDirectory", folder, "--APIKey", apiKey ?? ""]);
        await app.StartAsync();
        return new RegistryStandIn(app, folder);
    }

    /// <summary>Packs a version of the SampleBlick into the registry with the given lifecycle status, or none.</summary>
    public string Publish(string version, string? status = "Release", (string ID, string Range)[]? dependencies = null)
    {
        string nupkg = TestPackages.PackSample(Folder, version, dependencies);
        if (status is not null) File.WriteAllText(nupkg + ".status", status);
        return nupkg;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
