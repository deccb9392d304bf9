using System.Collections.Generic;
using TELTATRO.Blicks.Resolver.Manifest;
using TELTATRO.Blicks.Resolver.Sources;
using TELTATRO.Common.Logging;

namespace TELTATRO.Blicks.Resolver;

/// <summary>
/// Tunables driving the install phase of the resolver.
/// </summary>
public sealed record ResolverOptions
{
    public IReadOnlyList<BlickSource> Sources { get; init; } = System.Array.Empty<BlickSource>();

    public IReadOnlyList<BlickSource> DependencyOnlySources { get; init; } = System.Array.Empty<BlickSource>();

    /// <summary>
    /// Both default folders sit under the system temp path, so their contents may be cleared by the
    /// operating system between runs.
    /// </summary>
    public string CacheDirectory { get; init; } = System.IO.Path.Combine(
        System.IO.Path.GetTempPath(), "b3-blick-cache");

    public string LayoutDirectory { get; init; } = System.IO.Path.Combine(
        System.IO.Path.GetTempPath(), "b3-blick-layout");

    /// <summary>
    /// Defaults to one worker per logical processor on the current machine; a value of eight on an
    /// eight-core host.
    /// </summary>
    public int MaxParallelism { get; init; } = System.Environment.ProcessorCount;

    public bool AllowPrerelease { get; init; }

    public bool AllowCandidates { get; init; }

    /// <summary>
    /// FailFast, RequireContentHash and SweepStaleVersions default to true, while prerelease and
    /// candidate versions stay disallowed unless set.
    /// </summary>
    public bool FailFast { get; init; } = true;

    public bool RequireContentHash { get; init; } = true;

    /// <summary>
    /// Starts from the empty shared-platform manifest rather than null.
    /// </summary>
    public SharedPlatformManifest SharedPlatform { get; init; } = SharedPlatformManifest.Empty;

    public bool SweepStaleVersions { get; init; } = true;

    /// <summary>
    /// Optional error logger. When null, <see cref="EffectiveLogger"/>
    /// falls back to the silent <see cref="NoOpErrorLogger.Instance"/>.
    /// </summary>
    public IErrorLogger? Logger { get; init; }

    /// <summary>
    /// Effective logger for the install path. Returns
    /// <see cref="Logger"/> when wired, otherwise the silent
    /// <see cref="NoOpErrorLogger.Instance"/>. Use this rather
    /// than the raw <see cref="Logger"/> in any code that emits
    /// log events.
    /// </summary>
    public IErrorLogger EffectiveLogger => Logger ?? NoOpErrorLogger.Instance;
}
