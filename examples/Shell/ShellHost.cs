/*
 * The host's part of the Blicks libraries, as a small Shell does it and no more: at start it
 * resolves and loads the configured selection, then embeds the Admin UI with the services a host
 * owns. Everything comes from appsettings.json (Blicks:* and BlicksAdmin:*) and the example's own
 * nuget.config.
 */
using TELTATRO.Blicks.Admin.UI;
using TELTATRO.Blicks.Admin.UI.Catalog;
using TELTATRO.Blicks.Admin.UI.Deliverability;
using TELTATRO.Blicks.Admin.UI.Preflight;
using TELTATRO.Blicks.Admin.UI.Restart;
using TELTATRO.Blicks.Admin.UI.Selection;
using TELTATRO.Blicks.Admin.UI.SharedPackages;
using TELTATRO.Blicks.Contracts;
using TELTATRO.Blicks.Resolver;
using TELTATRO.Blicks.Resolver.Loading;
using TELTATRO.Blicks.Resolver.Manifest;
using TELTATRO.Blicks.Resolver.Selection;
using TELTATRO.Blicks.Resolver.Sources;
using TELTATRO.Common.Logging;

namespace TELTATRO.Blicks.Shell;

public static class ShellHost
{
    /// <summary>Builds the Shell: its Blicks resolved, loaded and given their services, the Admin UI mapped.</summary>
    public static async Task<WebApplication> Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        IConfiguration configuration = builder.Configuration;
        string contentRoot = builder.Environment.ContentRootPath;
        var logger = new ConsoleLogger();

        // Blicks:Source picks the registry; anything else means the package folder.
        bool fromRegistry = string.Equals(configuration["Blicks:Source"], "BlickServer", StringComparison.OrdinalIgnoreCase);
        string packageDirectory = Path.GetFullPath(configuration["Blicks:PackageDirectory"] ?? "blicks", contentRoot);
        BlickSource source = fromRegistry
            ? new BlickServerSource(configuration["Blicks:RegistryURL"] ?? "", configuration["Blicks:APIKey"], null, logger)
            : new LocalPathSource(packageDirectory);
        var policy = new HostResolverPolicy(AllowPrerelease: false, AllowCandidates: false, RequireContentHash: true);
        var options = new ResolverOptions
        {
            Sources = [source],
            DependencyOnlySources = NuGetConfigFeeds.Load(contentRoot, logger, policy.RequireContentHash),
            SharedPlatform = SharedPlatformManifest.FromVersions(Entries(configuration, "Blicks:SharedPlatform")),
            AllowPrerelease = policy.AllowPrerelease,
            AllowCandidates = policy.AllowCandidates,
            RequireContentHash = policy.RequireContentHash,
            FailFast = false,
            Logger = logger,
        };

        SelectedVersions selection = SelectedVersions.Of(
            [.. Entries(configuration, AppSettingsCurrentBlickSelection.SectionName).Select(entry => (entry.Key, entry.Value))]);
        LoadedBlickSet loaded = await new BlickResolver().ResolveAndLoad(selection, options);
        foreach (LoadedBlick blick in loaded.Loaded)
        {
            Console.WriteLine($"Loaded Blick {blick.BlickID} {blick.Version} ({blick.Blick.Name}): {string.Join(", ", blick.Blick.GetNavItems().Routes())}");
            blick.Blick.ConfigureServices(builder.Services);
        }
        foreach (string skipped in loaded.Unresolved)
        {
            Console.WriteLine($"Skipped Blick {skipped}");
        }

        builder.Services.AddSingleton(loaded);
        builder.Services.AddSingleton<IErrorLogger>(logger);
        builder.Services.AddSingleton(options.SharedPlatform);
        builder.Services.AddSingleton(policy);
        builder.Services.AddSingleton(new DependencyOnlyFeedSources(options.DependencyOnlySources));
        builder.Services.AddSingleton<IBlickDeliverabilityProbe>(new ResolverSourceDeliverabilityProbe(
            source, fromRegistry ? "registry" : "package folder", options.CacheDirectory, logger, source.Origin));
        if (!fromRegistry)
        {
            builder.Services.AddSingleton<IBlickCatalogSource>(new PackageFolderBlickCatalogSource(packageDirectory, logger));
        }

        string settingsFile = Path.Combine(contentRoot, "appsettings.json");
        builder.Services.AddSingleton<IBlickSelectionCommands>(new AppSettingsSelectionCommands(settingsFile, configuration));
        builder.Services.AddSingleton<ISharedPackageAcceptanceCommands>(new AppSettingsSharedPackageCommands(settingsFile));
        builder.Services.AddSingleton<IShellRestartCommand, StopAppRestartCommand>();
        // The page lists the stored selection as running; a pinned Blick that this start skipped
        // is named here, so the page does not pass it off as loaded.
        builder.Services.AddSingleton(loaded.Unresolved.Count == 0
            ? DiscardedSelectionNotice.None
            : DiscardedSelectionNotice.For($"This start skipped {loaded.Unresolved.Count} pinned Blick(s), which did not load: {string.Join("; ", loaded.Unresolved)}."));
        builder.Services.AddBlicksAdmin(configuration);
        builder.Services.AddRazorComponents();
        // This local example admits every request to the admin page; a real Shell puts its own
        // sign-in behind the "BlicksAdmin" policy.
        builder.Services.AddAuthorization(authorization => authorization.AddPolicy("BlicksAdmin", admin => admin.RequireAssertion(_ => true)));

        WebApplication app = builder.Build();
        app.UseAntiforgery();
        app.MapBlicksAdmin();
        return app;
    }

    /// <summary>A configuration section's entries: key to non-empty value.</summary>
    private static Dictionary<string, string> Entries(IConfiguration configuration, string section) =>
        configuration.GetSection(section).GetChildren()
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Value))
            .ToDictionary(entry => entry.Key, entry => entry.Value!, StringComparer.OrdinalIgnoreCase);
}
