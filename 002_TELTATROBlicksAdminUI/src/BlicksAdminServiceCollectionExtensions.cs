/*
 * Registers the admin library's services on a host's service collection: it binds options from
 * configuration, wires a typed HTTP registry read client, and adds default services that any
 * earlier host registration overrides. Before the library adds its own default, it records whether
 * the host registered a DiscardedSelectionNotice, since afterwards one would always be present.
 * When first resolved, a factory builds the write-surface safety notice by checking which optional
 * services exist, logging the detailed gaps and returning banner text, and a hosted startup check
 * is added alongside it. Host registrations meant to replace the defaults must be made before
 * AddBlicksAdmin is called.
 */
using TELTATRO.Blicks.Admin.UI.Catalog;
using TELTATRO.Blicks.Admin.UI.Configuration;
using TELTATRO.Blicks.Admin.UI.Deliverability;
using TELTATRO.Blicks.Admin.UI.Preflight;
using TELTATRO.Blicks.Admin.UI.Registry;
using TELTATRO.Blicks.Admin.UI.Safety;
using TELTATRO.Blicks.Admin.UI.Selection;
using TELTATRO.Blicks.Contracts.Registry.Protocol;
using TELTATRO.Blicks.Resolver;
using TELTATRO.Blicks.Resolver.Manifest;
using TELTATRO.Blicks.Resolver.Sources;
using TELTATRO.Common.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace TELTATRO.Blicks.Admin.UI;

/// <summary>
/// DI registration for the portable Blicks admin library. Resolver-source reads use
/// <see cref="RegistryBlickCatalogSource"/>/<see cref="IBlickRegistryReadClient"/>; live/local
/// mode is a per-request SELECTION (see <see cref="ICurrentBlickSelection"/>), not a
/// client-wiring choice made here.
/// </summary>
public static class BlicksAdminServiceCollectionExtensions
{
    /// <summary>
    /// Registers the Blicks admin UI services onto an existing service collection.
    /// Call alongside your existing <see cref="ICurrentBlickSelection"/> implementation.
    /// </summary>
    public static IServiceCollection AddBlicksAdmin(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // The HTTP client factory and the preflight both read the bound values through IOptions,
        // so they see the same configuration.
        services.Configure<BlicksAdminOptions>(configuration.GetSection(BlicksAdminOptions.SectionName));

        services.AddHttpClient<IBlickRegistryReadClient, BlickRegistryReadClient>((serviceProvider, client) =>
        {
            var options = serviceProvider.GetRequiredService<IOptions<BlicksAdminOptions>>().Value;
            // A null, empty or whitespace base URL leaves BaseAddress unset, so requests would
            // then need absolute URIs.
            if (!string.IsNullOrWhiteSpace(options.RegistryBaseURL))
            {
                client.BaseAddress = new Uri(options.RegistryBaseURL);
            }

            if (!string.IsNullOrWhiteSpace(options.RegistryAPIKey))
            {
                // The API key header is sent only when a key is configured; otherwise registry
                // requests go out without it.
                client.DefaultRequestHeaders.Add(BlickServerHeaders.APIKey, options.RegistryAPIKey);
            }

            // Every registry request gets a fixed three-second timeout that is not read from
            // options.
            client.Timeout = TimeSpan.FromSeconds(3);
        });

        // Default resolver-source catalog source. An app that already registered its
        // own IBlickCatalogSource keeps it (TryAddSingleton).
        services.TryAddSingleton<IBlickCatalogSource>(serviceProvider =>
            new RegistryBlickCatalogSource(
                serviceProvider.GetRequiredService<IBlickRegistryReadClient>()));

        // This must run before TryAddSingleton(DiscardedSelectionNotice.None) below, because after
        // that line the check would always find a registration and the discarded-selection gap
        // could never be reported.
        var hostChecksForDiscardedSelections = services.Any(descriptor => descriptor.ServiceType == typeof(DiscardedSelectionNotice));

        // Each TryAdd below keeps an earlier host registration and otherwise falls back to a
        // no-op, empty or NotStated instance.
        services.TryAddSingleton<IErrorLogger>(NoOpErrorLogger.Instance);
        services.TryAddSingleton(SharedPlatformManifest.Empty);

        services.TryAddSingleton<ICurrentBlickSelection, AppSettingsCurrentBlickSelection>();
        services.TryAddSingleton(DiscardedSelectionNotice.None);
        services.TryAddSingleton(CatalogSourceMismatchNotice.None);
        services.TryAddSingleton(SelectionStorageDescription.NotStated);
        services.TryAddSingleton(SharedPlatformManifestDescription.NotStated);

        services.TryAddSingleton<SaveSucceededMarker>();

        // This is AddSingleton rather than TryAdd, so it is added even after a host registration,
        // and resolving a single IBlickSelectionPreflight returns the last registration.
        services.AddSingleton<IBlickSelectionPreflight>(serviceProvider =>
        {
            // With no HostResolverPolicy registered, prerelease and candidates are disallowed and
            // a content hash is required (false, false, true).
            var hostResolverPolicy = serviceProvider.GetService<HostResolverPolicy>();

            return new BlickSelectionPreflight(
                serviceProvider.GetRequiredService<IOptions<BlicksAdminOptions>>(),
                serviceProvider.GetRequiredService<SharedPlatformManifest>(),
                serviceProvider.GetRequiredService<IErrorLogger>(),
                new BlickSelectionPreflightSettings(
                    serviceProvider.GetService<IHostEnvironment>(),
                    null,
                    serviceProvider.GetService<IBlickDeliverabilityProbe>(),
                    null,
                    serviceProvider.GetService<DependencyOnlyFeedSources>()?.Sources,
                    hostResolverPolicy?.AllowPrerelease ?? false,
                    hostResolverPolicy?.AllowCandidates ?? false,
                    hostResolverPolicy?.RequireContentHash ?? true));
        });

        // The notice is built when it is first resolved, so it also sees services registered after
        // this call. The flag captured earlier is passed in because by then the provider always
        // holds a DiscardedSelectionNotice.
        services.AddSingleton(serviceProvider => BuildWriteSurfaceSafetyNotice(serviceProvider, hostChecksForDiscardedSelections));
        services.AddHostedService<WriteSurfaceSafetyStartupCheck>();

        return services;
    }

    /// <summary>
    /// Computes the page safety banner state. Everything this library consults for honesty about
    /// "whether Assign/Save can be trusted" is an OPTIONAL, swap-in service the consumer could have
    /// chosen not to wire.
    /// </summary>
    private static WriteSurfaceSafetyNotice BuildWriteSurfaceSafetyNotice(
        IServiceProvider serviceProvider,
        bool hostChecksForDiscardedSelections)
    {
        // Without a selection-commands service the page cannot Assign or Save, so no banner is
        // needed whatever else is missing.
        var blickSelectionCommandsConfigured = serviceProvider.GetService<IBlickSelectionCommands>() is not null;

        if (!blickSelectionCommandsConfigured)
        {
            return WriteSurfaceSafetyNotice.None;
        }

        var gaps = new List<string>();

        if (serviceProvider.GetService<IBlickDeliverabilityProbe>() is null)
        {
            // Gaps start lowercase so they read inside the log sentence and are capitalised only
            // for the banner.
            gaps.Add(
                "no IBlickDeliverabilityProbe is registered — Assign/Save will check shared-manifest "
                + "compatibility only and will NEVER verify the target shell can actually deliver the "
                + "bytes (see "
                + "TELTATRO.Blicks.Admin.UI.Deliverability.ResolverSourceDeliverabilityProbe)");
        }

        if (!hostChecksForDiscardedSelections)
        {
            gaps.Add(
                "no DiscardedSelectionNotice is registered — if a prior boot discarded this shell's "
                + "saved selection, this page will show the fallback state with no indication the pin "
                + "was reverted");
        }

        // When both optional services are present, nothing is logged and no banner is shown.
        if (gaps.Count == 0)
        {
            return WriteSurfaceSafetyNotice.None;
        }

        // Raw detail to the diagnostic log; the page gets an explicit, actionable, yet generic banner.
        serviceProvider.GetRequiredService<IErrorLogger>().AddToErrorLog(
            "[BlicksAdmin] This app can Assign/Save a Blick selection " +
            $"({nameof(IBlickSelectionCommands)} is registered) but is missing {gaps.Count} safety " +
            $"check(s) that affect what Assign/Save can honestly promise: {string.Join("; ", gaps)}.",
            LogMetaData.None);

        // With two gaps, the banner reads "This app's Assign/Save is missing 2 safety check(s)…"
        // followed by each gap capitalised, ending in a period and separated by spaces. gap[0]
        // relies on every gap being non-empty, which both literals are.
        return WriteSurfaceSafetyNotice.For(
            $"This app's Assign/Save is missing {gaps.Count} safety check(s), so results here may not " +
            "be trustworthy: " + string.Join(
                " ",
                gaps.Select(gap => char.ToUpperInvariant(gap[0]) + gap[1..] + ".")));
    }
}
