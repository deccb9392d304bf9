using TELTATRO.Blicks.Admin.UI.Deliverability;
using TELTATRO.Blicks.Resolver.Sources;
using Microsoft.Extensions.Hosting;
using System.Net.Http;


namespace TELTATRO.Blicks.Admin.UI.Preflight;

/// <summary>
/// The custom-Blicks selection preflight's inputs.
/// </summary>
/// <param name="Environment">The selection's host environment.</param>
/// <param name="HttpClient">The client the manifest probes use.</param>
/// <param name="DeliverabilityProbe">An owned-feed deliverability gate probe, or <c>null</c> when
/// none is wired.</param>
/// <param name="CacheDirectory">The installed download cache, or <c>null</c>.</param>
/// <param name="DependencyOnlySources">Named sources used for dependencies only.</param>
/// <param name="AllowPrerelease">Whether prerelease versions are admitted. Default OFF.</param>
/// <param name="AllowCandidates">Whether candidate versions are admitted. Default OFF.</param>
/// <param name="RequireContentHash">Whether a content hash is required. Default ON.</param>
/// <param name="ClosureCheckTimeout">The wall budget for the closure check. Default <c>null</c>: unbounded.</param>
internal sealed record BlickSelectionPreflightSettings(IHostEnvironment? Environment = null, HttpClient? HttpClient = null,
    IBlickDeliverabilityProbe? DeliverabilityProbe = null, string? CacheDirectory = null,
    IReadOnlyList<BlickSource>? DependencyOnlySources = null, bool AllowPrerelease = false,
    bool AllowCandidates = false, bool RequireContentHash = true, TimeSpan? ClosureCheckTimeout = null);
