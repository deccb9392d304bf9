namespace TELTATRO.Blicks.Admin.UI.Preflight;

using TELTATRO.Blicks.Admin.UI.Configuration;
using TELTATRO.Blicks.Admin.UI.Deliverability;
using TELTATRO.Blicks.Resolver;
using TELTATRO.Blicks.Resolver.Closure;
using TELTATRO.Blicks.Resolver.Manifest;
using TELTATRO.Blicks.Resolver.Packages;
using TELTATRO.Blicks.Resolver.Sources;
using TELTATRO.Common.Logging;
using Microsoft.Extensions.Options;

/// <summary>
/// Default runtime <see cref="IBlickSelectionPreflight"/>. It resolves the candidate's own nupkg
/// from the registry's Blick source into this evaluator's own dedicated cache directory (see
/// <c>_cacheDirectory</c>) and reads the declared dependencies without loading the package. It
/// then validates them against this app's shared-platform manifest via
/// <see cref="SharedManifestPreflight"/> (share-or-fail). When a deliverability probe is
/// configured, it also checks that the candidate and its dependency closure can be delivered
/// from this Shell's configured sources. A candidate version the registry does not resolve is
/// refused as <see cref="PreflightRefusalReason.TargetVersionNotFound"/>.
/// </summary>
/// <param name="settings">
/// The optional settings, grouped into one parameter — see
/// <see cref="BlickSelectionPreflightSettings"/>. <c>null</c> stands for an all-defaults set: no
/// deliverability probe, no prerelease or Candidate versions, a content hash required and a
/// 30-second closure check.
/// </param>
internal sealed class BlickSelectionPreflight(
    IOptions<BlicksAdminOptions> options,
    SharedPlatformManifest manifest,
    IErrorLogger logger,
    BlickSelectionPreflightSettings? settings = null) : IBlickSelectionPreflight, IDisposable
{
    /// <summary>
    /// Caps the deliverability probe of the candidate itself; see <see cref="ProbeWithTimeout"/>.
    /// </summary>
    private static readonly TimeSpan DeliverabilityProbeTimeout = TimeSpan.FromSeconds(5);

    private readonly BlickSelectionPreflightSettings _settings =
        settings ?? new();
    private readonly IReadOnlyList<BlickSource> _dependencyOnlySources = settings?.DependencyOnlySources ?? [];
    private readonly TimeSpan _closureCheckTimeout = settings?.ClosureCheckTimeout ?? TimeSpan.FromSeconds(30);
    private BlickServerSource? _source;
    private readonly Lock _sourceLock = new();
    private readonly string _cacheDirectory = settings?.CacheDirectory ?? Path.Combine(
        Path.GetTempPath(),
        "b3-blicks-admin-preflight",
        string.IsNullOrWhiteSpace(settings?.Environment?.ApplicationName)
            ? "default"
            : settings.Environment.ApplicationName);

    public async Task<PreflightResult> Evaluate(
        string blickID,
        string candidateVersion,
        bool includeDeliverability = true,
        CancellationToken cancellationToken = default)
    {
        string registryBaseURL = options.Value.RegistryBaseURL;
        if (string.IsNullOrWhiteSpace(registryBaseURL))
        {
            return PreflightResult.Unverifiable("No registry is configured (BlicksAdmin:RegistryBaseURL is unset).");
        }

        // The candidate itself is fetched permissively, because its lifecycle standing is checked
        // by the caller. This app's own AllowPrerelease/AllowCandidates/RequireContentHash policy
        // is forwarded into the dependency-closure dry run below.
        try
        {
            var source = Source(registryBaseURL);
            ResolvedPackage? resolved = await source.Resolve(
                blickID, candidateVersion, true, true,
                true, _cacheDirectory, cancellationToken);
            if (resolved is null)
            {
                return PreflightResult.Refused(
                    PreflightRefusalReason.TargetVersionNotFound,
                    $"Version {candidateVersion} was not found in the registry.");
            }

            // Deliverability of the candidate itself comes first, before its dependencies are
            // read or validated: a Blick the host can't load is the more decisive verdict. It is
            // skipped when the caller does not ask for it or no probe is configured.
            var probeDeliverability = includeDeliverability && _settings.DeliverabilityProbe is not null;
            var deliverabilityIndeterminate = false;
            if (probeDeliverability)
            {
                DeliverabilityAnswer deliverability = await ProbeWithTimeout(blickID, candidateVersion, cancellationToken);
                if (deliverability.Status == DeliverabilityStatus.NotDeliverable)
                {
                    return PreflightResult.Refused(
                        PreflightRefusalReason.TargetNotDeliverable,
                        NotDeliverableDetail(blickID, candidateVersion, deliverability),
                        fixes: NotDeliverableFixes(blickID, candidateVersion, deliverability));
                }

                deliverabilityIndeterminate = deliverability.Status == DeliverabilityStatus.Indeterminate;
            }

            var privateOverrides = BlickPackageMetadata.ReadPrivateOverrides(resolved.NupkgPath);
            IReadOnlyList<PackageDependency> orderedDependencies = source.ReadDependencies(resolved);
            var directDependencyIDs = orderedDependencies.Select(dependency => dependency.ID).ToList();
            IReadOnlyList<SharedManifestMismatch> mismatches = SharedManifestPreflight.Validate(
                blickID, orderedDependencies, manifest, privateOverrides);
            if (mismatches.Count > 0)
            {
                var refusalMismatches = mismatches
                    .Select(mismatch => new PreflightMismatch(
                        mismatch.PackageID, mismatch.RequiredRange, mismatch.ProvidedVersion))
                    .ToList();
                var detail =
                    $"{blickID}@{candidateVersion} declares shared-platform packages this Shell's manifest " +
                    "can't satisfy (share-or-fail): " +
                    string.Join("; ", refusalMismatches.Select(mismatch =>
                        $"{mismatch.PackageID} needs {mismatch.RequiredRange}, Shell provides {mismatch.ProvidedVersion}")) +
                    ".";
                return PreflightResult.Refused(
                    PreflightRefusalReason.DependencyMismatch, detail, refusalMismatches);
            }

            if (probeDeliverability)
            {
                ClosureReport? closure = await DryRunClosureWithTimeout(blickID, candidateVersion, cancellationToken);
                if (closure is null)
                {
                    deliverabilityIndeterminate = true;
                }
                else
                {
                    IReadOnlyList<ClosureDependencyReport> rows = closure.Dependencies;
                    var manifestConflicts = rows
                        .Where(row => row.Disposition == ClosureDisposition.SharedMismatch)
                        .ToList();
                    if (manifestConflicts.Count > 0)
                    {
                        var detail =
                            $"{blickID}@{candidateVersion}'s dependency closure declares shared-platform " +
                            "packages this Shell's manifest can't satisfy (share-or-fail): " +
                            string.Join("; ", manifestConflicts.Select(row => $"{row.DependencyID} — {row.Detail}")) +
                            ".";
                        return PreflightResult.Refused(
                            PreflightRefusalReason.DependencyMismatch,
                            detail,
                            closureRows: rows,
                            directDependencyIDs: directDependencyIDs);
                    }

                    var undeliverable = rows
                        .Where(row => row.Disposition == ClosureDisposition.Missing)
                        .ToList();
                    if (undeliverable.Count > 0)
                    {
                        var idList = string.Join(", ", undeliverable.Select(row => row.DependencyID));
                        return PreflightResult.Refused(
                            PreflightRefusalReason.DependencyNotDeliverable,
                            $"Not deliverable from any of this Shell's configured sources, and not covered by " +
                            $"its shared-platform manifest: {idList}. These are ordinary NuGet packages — a " +
                            $"Blick source only hosts Blick packages, so only a configured NuGet feed or the " +
                            $"application itself can supply them.",
                            closureRows: rows,
                            directDependencyIDs: directDependencyIDs);
                    }

                    var bundledRescues = rows
                        .Where(row => row.Disposition == ClosureDisposition.BundledInside)
                        .ToList();
                    if (bundledRescues.Count > 0)
                    {
                        var bundledDetail = BundledRescueDetail(blickID, candidateVersion, bundledRescues);
                        return PreflightResult.Unverifiable(bundledDetail, rows, directDependencyIDs);
                    }

                    if (deliverabilityIndeterminate)
                    {
                        return PreflightResult.Unverifiable("Deliverability could not be fully confirmed for this candidate or one of its dependencies.", rows, directDependencyIDs);
                    }

                    return PreflightResult.Ok(rows, directDependencyIDs);
                }
            }

            return deliverabilityIndeterminate
                ? PreflightResult.Unverifiable("Deliverability could not be fully confirmed for this candidate or one of its dependencies.")
                : PreflightResult.Ok();
        }
        catch (OperationCanceledException exception)
        {
            // Either the caller's own request was cancelled or the registry call itself timed out.
            var reason = cancellationToken.IsCancellationRequested
                ? "The pre-flight check was cancelled before it finished — the caller's own request " +
                    "was aborted or timed out, likely while still materializing this candidate's dependencies."
                : "The pre-flight check timed out waiting on the registry.";
            logger.AddWarningToErrorLog(
                $"[BlicksAdmin] Pre-flight check for {blickID}@{candidateVersion} did not finish " +
                $"({exception.GetType().Name}: {exception.Message}) — showing unverifiable.");
            return PreflightResult.Unverifiable(reason);
        }
        catch (HttpRequestException exception)
        {
            // An infrastructure failure (DNS, connection refused, transport cut off) is reported
            // as unverifiable rather than surfacing a raw exception, since this method's return
            // contract is graded, not boolean.
            logger.AddWarningToErrorLog(
                $"[BlicksAdmin] Pre-flight check for {blickID}@{candidateVersion} could not reach the registry " +
                $"({exception.GetType().Name}: {exception.Message}) — showing unverifiable.");
            return PreflightResult.Unverifiable(
                $"The registry was unreachable or refused the request ({exception.Message}).");
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException)
        {
            // File I/O or a malformed package archive.
            logger.AddWarningToErrorLog(
                $"[BlicksAdmin] Pre-flight check for {blickID}@{candidateVersion} could not read the candidate package " +
                $"({exception.GetType().Name}: {exception.Message}) — showing unverifiable.");
            return PreflightResult.Unverifiable($"The candidate's package could not be read ({exception.Message}).");
        }
        catch (Exception exception)
        {
            logger.AddToErrorLog(exception, $"[BlicksAdmin] Pre-flight check for {blickID}@{candidateVersion} failed unexpectedly.");
            return PreflightResult.Unverifiable($"The pre-flight check failed unexpectedly ({exception.GetType().Name}: {exception.Message}) — see the server log.");
        }
    }

    /// <summary>
    /// Why the candidate's own nupkg is not deliverable from this Shell's configured resolver
    /// sources. The registry this page browses is usually a different source from the one this
    /// Shell resolves Blick packages from. Naming the configured source kind makes that mismatch
    /// plain instead of leaving an opaque nothing-found outcome.
    /// </summary>
    private static string NotDeliverableDetail(
        string blickID,
        string candidateVersion,
        DeliverabilityAnswer answer) =>
        $"This Shell resolves Blicks from its {answer.SourceKind}{LocationSuffix(answer)}, and " +
        $"{blickID}@{candidateVersion} is not there — the registry this page browses is a " +
        $"different source from where the Shell actually loads Blicks.";

    /// <summary>
    /// The concrete choice behind a NotDeliverable refusal: make the candidate deliverable, or
    /// repoint the Shell. See <see cref="PreflightResult.Fixes"/>.
    /// </summary>
    private static List<string> NotDeliverableFixes(
        string blickID,
        string candidateVersion,
        DeliverabilityAnswer answer)
    {
        if (IsFolderSource(answer.SourceKind))
        {
            var location = answer.SourceLocation ?? "the Shell's configured package folder";
            return
            [
                "Point the Shell at the registry instead: set Blicks:Source=BlickServer plus " +
                    "Blicks:RegistryURL and Blicks:APIKey, then restart — the Blick's own " +
                    "declared dependencies must also be deliverable from there.",
                $"Or add {blickID}.{candidateVersion}.nupkg to {location}, then restart the Shell.",
            ];
        }

        return
        [
            $"Make {blickID}@{candidateVersion} available at the Shell's configured " +
            $"{answer.SourceKind}{LocationSuffix(answer)}, or point the Shell at a registry " +
            $"that has it (Blicks:RegistryURL), then restart.",
        ];
    }

    private static bool IsFolderSource(string sourceKind) =>
        sourceKind.Contains("folder", StringComparison.OrdinalIgnoreCase) ||
        sourceKind.Contains("feed", StringComparison.OrdinalIgnoreCase);

    /// <summary>A parenthesized source location, or nothing when the source has none to name.</summary>
    private static string LocationSuffix(DeliverabilityAnswer answer) =>
        string.IsNullOrWhiteSpace(answer.SourceLocation) ? "" : $" ({answer.SourceLocation})";

    /// <summary>
    /// Runs one deliverability probe under its own short linked-cancellation budget, separate
    /// from the caller's own <paramref name="cancellationToken"/>. A probe that does not answer
    /// in time yields an "unknown" answer, not a hang.
    /// </summary>
    private async Task<DeliverabilityAnswer> ProbeWithTimeout(
        string packageID,
        string versionOrRange,
        CancellationToken cancellationToken)
    {
        var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(DeliverabilityProbeTimeout);
        Task<DeliverabilityAnswer> probeTask = ProbeSafely(packageID, versionOrRange, timeoutSource.Token);
        Task completed = await Task.WhenAny(probeTask, Task.Delay(DeliverabilityProbeTimeout, cancellationToken));
        if (ReferenceEquals(completed, probeTask) && !probeTask.IsCanceled)
        {
            timeoutSource.Dispose();
            return await probeTask;
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Still running, or ended cancelled without the caller asking: keep its own linked
        // timeout source alive until the task itself finishes, then dispose it there instead of
        // here.
        _ = probeTask.ContinueWith(
            _ => timeoutSource.Dispose(),
            TaskScheduler.Default);
        return DeliverabilityAnswer.Unknown(
            "configured",
            $"The deliverability probe timed out checking {packageID}.");
    }

    /// <summary>
    /// Turns a probe that throws for any reason other than cancellation into an explicit
    /// "could not determine" answer rather than a refusal.
    /// </summary>
    private async Task<DeliverabilityAnswer> ProbeSafely(
        string packageID,
        string versionOrRange,
        CancellationToken probeToken)
    {
        try
        {
            return await _settings.DeliverabilityProbe!.CanDeliver(packageID, versionOrRange, probeToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            logger.AddWarningToErrorLog(
                $"[BlicksAdmin] Deliverability probe for {packageID}@{versionOrRange} failed " +
                $"({exception.Message}) — showing unverifiable.");
            return DeliverabilityAnswer.Unknown("configured", "The deliverability probe failed.");
        }
    }

    /// <summary>
    /// Runs only the candidate's dependency-closure dry run, under its own linked-cancellation
    /// budget that is separate from the caller's own <paramref name="cancellationToken"/>.
    /// Returns <see langword="null"/> when the budget runs out before the dry run finishes, or
    /// when the dry run fails (see <see cref="DryRunClosureSafely"/>). Only the caller's own
    /// cancellation propagates.
    /// </summary>
    private async Task<ClosureReport?> DryRunClosureWithTimeout(
        string blickID,
        string candidateVersion,
        CancellationToken cancellationToken)
    {
        var resolverOptions = new ResolverOptions
        {
            Sources = [Source(options.Value.RegistryBaseURL)],
            DependencyOnlySources = _dependencyOnlySources,
            SharedPlatform = manifest,
            CacheDirectory = _cacheDirectory,
            // Forwarded verbatim from settings rather than left at the resolver's own defaults.
            AllowPrerelease = _settings.AllowPrerelease,
            AllowCandidates = _settings.AllowCandidates,
            RequireContentHash = _settings.RequireContentHash
        };

        var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(_closureCheckTimeout);
        Task<ClosureReport?> dryRunTask = DryRunClosureSafely(blickID, candidateVersion, resolverOptions, timeoutSource.Token);
        Task completed = await Task.WhenAny(dryRunTask, Task.Delay(_closureCheckTimeout, cancellationToken));
        if (ReferenceEquals(completed, dryRunTask) && !dryRunTask.IsCanceled)
        {
            timeoutSource.Dispose();
            return await dryRunTask;
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Still running, or ended cancelled without the caller asking: keep its own linked
        // timeout source alive until the task itself finishes (successfully or not — the
        // now-ignored task result is never observed), then dispose it there instead of here.
        _ = dryRunTask.ContinueWith(
            _ => timeoutSource.Dispose(),
            TaskScheduler.Default);
        return null;
    }

    /// <summary>
    /// Any failure of the dry run other than cancellation makes the check inconclusive
    /// (<see langword="null"/>) rather than a refusal. Cancellation still propagates unchanged.
    /// </summary>
    private async Task<ClosureReport?> DryRunClosureSafely(
        string blickID,
        string candidateVersion,
        ResolverOptions options,
        CancellationToken probeToken)
    {
        try
        {
            var resolver = new BlickResolver();
            return await resolver.DryRunClosure(blickID, candidateVersion, options, probeToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            logger.AddWarningToErrorLog(
                $"[BlicksAdmin] Dependency-closure check for {blickID}@{candidateVersion} failed " +
                $"({exception.Message}) — showing unverifiable.");
            return null;
        }
    }

    /// <summary>
    /// Summarizes every dependency that is satisfied only by a copy bundled inside another
    /// member, in one detail text.
    /// </summary>
    private static string BundledRescueDetail(
        string blickID,
        string candidateVersion,
        IReadOnlyList<ClosureDependencyReport> bundled)
    {
        var detail = string.Join("; ", bundled.Select(row =>
            $"{row.DependencyID} ships bundled inside {row.BundledInsideMemberID}"));
        return
            $"{blickID}@{candidateVersion} declares {string.Join(", ", bundled.Select(row => row.DependencyID))}, " +
            $"which this Shell's configured sources cannot deliver as standalone packages — but " +
            $"{detail}, and this Shell's load context resolves it by assembly name at load time, " +
            $"so the candidate would still boot. The bundled copy's version is unverified: a bundled " +
            $"DLL carries no NuGet version contract of its own.";
    }

    /// <summary>
    /// Created on first use rather than eagerly, with the first caller's registry URL, this
    /// app's registry API key and the settings' <see cref="HttpClient"/>.
    /// </summary>
    private BlickServerSource Source(string registryBaseURL)
    {
        if (_source is not null)
        {
            return _source;
        }

        lock (_sourceLock)
        {
            return _source ??= new BlickServerSource(
                registryBaseURL,
                options.Value.RegistryAPIKey,
                _settings.HttpClient,
                logger);
        }
    }

    public void Dispose() => _source?.Dispose();
}
