using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TELTATRO.Blicks.Resolver.Loading;
using TELTATRO.Blicks.Resolver.Manifest;
using TELTATRO.Blicks.Shell;

namespace TELTATRO.Blicks.Tests;

/// <summary>The Admin UI's form endpoints as the example Shell wires them, over its own appsettings.json.</summary>
public sealed class ShellTests : IAsyncLifetime
{
    private const string Working = "/_blicks/admin/working";
    private const string Sample = TestPackages.SampleID;

    private readonly TestPackages _packages = new();
    private readonly List<WebApplication> _shells = [];
    private RegistryStandIn _registry = null!;
    private string _root = null!;

    private string SettingsFile => Path.Combine(_root, "appsettings.json");

    public async Task InitializeAsync()
    {
        _registry = await RegistryStandIn.Start(_packages.Folder("registry"));
        string blicks = _packages.Folder("shell-blicks");
        _root = _packages.Folder("shell");
        foreach ((string version, string status, bool inShellFolder) in new[]
        {
            ("1.0.0", "Release", true), ("1.1.0", "Candidate", false), ("1.2.0", "Yanked", false), ("1.3.0-beta", "Release", false),
            ("1.5.0", "Release", true), ("2.0.0", "Release", true), ("3.0.0", "Release", false),
        })
        {
            string nupkg = _registry.Publish(version, status, version == "2.0.0" ? [("Acme.Shared", "[3.0.0, )")] : null);
            if (inShellFolder) File.Copy(nupkg, Path.Combine(blicks, Path.GetFileName(nupkg)));
        }
        File.WriteAllText(Path.Combine(_root, "nuget.config"), "<configuration><packageSources><clear /></packageSources></configuration>");
        File.WriteAllText(SettingsFile, new JsonObject
        {
            ["Blicks"] = new JsonObject
            {
                ["PackageDirectory"] = blicks,
                ["SharedPlatform"] = new JsonObject { ["Acme.Shared"] = "2.0.0" },
                ["Selection"] = new JsonObject { [Sample] = "1.0.0" },
            },
            ["BlicksAdmin"] = new JsonObject { ["Enabled"] = true, ["RegistryBaseURL"] = _registry.URL },
        }.ToJsonString());
    }

    /// <summary>Starts the Shell on a free loopback port, as its start command does, with any extra arguments.</summary>
    private async Task<(WebApplication Shell, AdminBrowser Browser)> Start(params string[] args)
    {
        WebApplication shell = await ShellHost.Build(["--urls", "http://127.0.0.1:0", "--contentRoot", _root, .. args]);
        await shell.StartAsync();
        _shells.Add(shell);
        return (shell, new AdminBrowser(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }, new Uri(shell.Urls.First())));
    }

    private static (string, string?)[] Assign(string version, string? pending = "") =>
        [("action", "assign"), ("blickId", Sample), ("version", version), ("pending", pending), ("expand", Sample)];

    /// <summary>How the page lists an entry of the working selection: with its remove form.</summary>
    private static string WorkingEntry(string version) => $"<li>{Sample} {version}<form";

    private JsonNode? Stored(string section) => JsonNode.Parse(File.ReadAllText(SettingsFile))!["Blicks"]![section];

    [Fact]
    public async Task LoadsTheSelectionGivesItsServicesAndServesThePage()
    {
        (WebApplication shell, AdminBrowser browser) = await Start();

        LoadedBlick loaded = Assert.Single(shell.Services.GetRequiredService<LoadedBlickSet>().Loaded);
        Assert.NotNull(shell.Services.GetService(loaded.Assembly.GetType("TELTATRO.Blicks.SampleBlick.SampleGreeting")!));
        Assert.Contains($"<li>{Sample} 1.0.0</li>", await browser.Page());
    }

    [Fact]
    public async Task NamesAPinnedBlickThatWasSkippedAtStartWithoutASafetyBanner()
    {
        (_, AdminBrowser browser) = await Start($"--Blicks:Selection:{Sample}=2.0.0");

        string page = await browser.Page();

        Assert.Contains($"<p class=\"notice\" role=\"alert\">This start skipped 1 pinned Blick(s), which did not load: {Sample} (2.0.0): ", page);
        Assert.Contains("Acme.Shared", page);
        Assert.DoesNotContain("safety check", page);
    }

    [Fact]
    public async Task AssignsADeliverableReleaseToTheWorkingSelection()
    {
        (_, AdminBrowser browser) = await Start();

        HttpResponseMessage response = await browser.Post(Working, Assign("1.5.0"));
        string page = await browser.Page(response.Headers.Location!.OriginalString["/_blicks/admin".Length..]);

        Assert.DoesNotContain("assignResult", response.Headers.Location.OriginalString);
        Assert.Contains(WorkingEntry("1.5.0"), page);
        Assert.Contains("1.5.0 (Release)", page);
    }

    [Theory]
    [InlineData("1.2.0", "TargetIsYanked")]
    [InlineData("1.1.0", "CandidateNotAllowedByPolicy")]
    [InlineData("1.3.0-beta", "TargetIsScratchCandidate")]
    [InlineData("1.0.99999999999", "TargetVersionMalformed")]
    [InlineData("3.0.0", "TargetNotDeliverable")]
    public async Task RefusesAnAssignmentAndShowsWhy(string version, string reason)
    {
        (_, AdminBrowser browser) = await Start();

        string page = await browser.PostAndFollow(Working, Assign(version));

        Assert.Contains($"<h2>{Sample} {version}: WouldBeRefused</h2>", page);
        Assert.Contains($"<p class=\"assign-reason\">{reason}</p>", page);
        Assert.DoesNotContain(WorkingEntry(version), page);
    }

    [Fact]
    public async Task RefusesASharedManifestMismatchAndOffersToAcceptTheSharedPackage()
    {
        (_, AdminBrowser browser) = await Start();

        string page = await browser.PostAndFollow(Working, Assign("2.0.0"));

        Assert.Contains("<p class=\"assign-reason\">DependencyMismatch</p>", page);
        Assert.Contains("Acme.Shared needs [3.0.0, ), the Shell provides 2.0.0", page);
        Assert.Contains("<PackageReference Include=\"Acme.Shared\" Version=\"3.0.0\" />", page);
        Assert.Contains("action=\"/_blicks/admin/accept-shared-packages\"", page);
    }

    [Fact]
    public async Task AnswersAnAssignmentWithoutABlickIDWithBadRequest()
    {
        (_, AdminBrowser browser) = await Start();

        Assert.Equal(HttpStatusCode.BadRequest, (await browser.Post(Working, ("action", "assign"), ("version", "1.0.0"))).StatusCode);
    }

    [Fact]
    public async Task RemovesAnEntryAndDiscardsTheWorkingSelection()
    {
        (_, AdminBrowser browser) = await Start();

        string removed = await browser.PostAndFollow(Working, ("action", "remove"), ("blickId", "Acme.Other"), ("pending", $"{Sample}|1.5.0;Acme.Other|2.0.0"));
        HttpResponseMessage discard = await browser.Post("/_blicks/admin/discard", ("pending", $"{Sample}|1.5.0"));
        string discarded = await browser.Page();

        Assert.Contains(WorkingEntry("1.5.0"), removed);
        Assert.DoesNotContain("Acme.Other", removed);
        Assert.Equal("/_blicks/admin", discard.Headers.Location!.OriginalString);
        Assert.Contains(WorkingEntry("1.0.0"), discarded);
    }

    [Fact]
    public async Task BlocksSavingAnEmptyOrRefusedSelection()
    {
        (_, AdminBrowser browser) = await Start();

        string empty = await browser.PostAndFollow("/_blicks/admin/save", ("pending", ""));
        string refused = await browser.PostAndFollow("/_blicks/admin/save", ("pending", $"{Sample}|1.2.0"));

        Assert.Contains("Nothing to save: the working selection is empty.", empty);
        Assert.Contains("Save blocked: an entry would be refused.", refused);
        Assert.Equal("1.0.0", Stored("Selection")![Sample]!.GetValue<string>());
    }

    [Fact]
    public async Task ShowsAFailedSaveInFixedWordsWhenTheStoredSelectionChangedUnderThePage()
    {
        (_, AdminBrowser browser) = await Start($"--Blicks:Selection:{Sample}=1.5.0");

        string page = await browser.PostAndFollow("/_blicks/admin/save", ("pending", $"{Sample}|1.0.0"));

        Assert.Contains("Save failed: could not save the selection — see the server log for details.", page);
        Assert.Equal("1.0.0", Stored("Selection")![Sample]!.GetValue<string>());
    }

    [Fact]
    public async Task SavesASelectionAndNamesWhatCouldNotBeVerified()
    {
        (_, AdminBrowser browser) = await Start("--BlicksAdmin:RegistryBaseURL=http://127.0.0.1:9");

        string page = await browser.PostAndFollow("/_blicks/admin/save", ("pending", $"{Sample}|1.5.0"));

        Assert.Contains($"Saved. Could not be verified: {Sample}.", page);
        Assert.Contains($"<li>{Sample} 1.5.0</li>", page);
        Assert.Equal("1.5.0", Stored("Selection")![Sample]!.GetValue<string>());
    }

    [Fact]
    public async Task AcceptsTheSharedPackageThenRestartsTheShell()
    {
        (WebApplication shell, AdminBrowser browser) = await Start();
        await browser.Page();

        HttpResponseMessage accepted = await browser.Post("/_blicks/admin/accept-shared-packages",
            ("blickId", Sample), ("version", "2.0.0"), ("pending", ""), ("expand", ""));
        (WebApplication restarted, AdminBrowser afterRestart) = await Start();
        string page = await afterRestart.Page(accepted.Headers.Location!.OriginalString["/_blicks/admin".Length..]);

        Assert.Contains("sharedPackagesAccepted=1&shellRestarted=1", accepted.Headers.Location.OriginalString);
        Assert.True(shell.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
        Assert.Equal("3.0.0", Stored("SharedPlatform")!["Acme.Shared"]!.GetValue<string>());
        Assert.Equal("3.0.0", restarted.Services.GetRequiredService<SharedPlatformManifest>().ProvidedVersion("Acme.Shared")?.ToString());
        Assert.Contains("Applied 1 package to the Shell's .csproj and its Blicks:SharedPlatform config.", page);
        Assert.Contains("Rebuilding and restarting the Shell now", page);
    }

    public async Task DisposeAsync()
    {
        foreach (WebApplication shell in _shells) await shell.DisposeAsync();
        await _registry.DisposeAsync();
        _packages.Dispose();
    }
}
