/*
 * Resolves each selected Blick version from an ordered list of package sources, checks the package
 * hash, unpacks the package and its dependency closure into a per-version folder under the layout
 * directory, and loads it into its own BlickLoadContext. ResolveAndLoad runs the entries in
 * parallel through ResolveOne, which resolves, verifies, reuses or extracts the layout, pulls the
 * closure and loads, in that order; results are then gathered back by index. DryRunClosure walks
 * the same closure with metadata-only lookups and classifies each dependency instead of extracting
 * it. The only state shared across calls is on disk: the cache and layout directories, and the
 * .blick-version marker that gates layout reuse and dates folders for the stale-version sweep.
 */
using System.Collections.Concurrent;
using System.Reflection;
using NuGet.Versioning;
using TELTATRO.Blicks.Contracts;
using TELTATRO.Blicks.Contracts.Registry.Classification;
using TELTATRO.Blicks.Contracts.Registry.Integrity;
using TELTATRO.Blicks.Resolver.Closure;
using TELTATRO.Blicks.Resolver.Loading;
using TELTATRO.Blicks.Resolver.Manifest;
using TELTATRO.Blicks.Resolver.Packages;
using TELTATRO.Blicks.Resolver.Selection;
using TELTATRO.Blicks.Resolver.Sources;
using TELTATRO.Common.Logging;

namespace TELTATRO.Blicks.Resolver;

/// <summary>
/// Holds no mutable state of its own; everything a run needs lives in locals and in the options
/// passed in, so concurrent workers inside ResolveAndLoad share only the options object and the
/// directories on disk.
/// </summary>
public sealed class BlickResolver
{
    /// <summary>
    /// Per-entry result of the parallel phase. Loaded is set only on success. Missing carries the
    /// entry with no error, meaning no source had the package or its assembly held no usable IBlick
    /// type. Failed carries the entry and the caught exception, whose message ends up in the
    /// skipped list.
    /// </summary>
    private sealed record LoadOutcome(LoadedBlick? Loaded, SelectedVersion? Entry, Exception? Error)
    {
        public static LoadOutcome Success(LoadedBlick loaded) => new(loaded, null, null);
        public static LoadOutcome Missing(SelectedVersion entry) => new(null, entry, null);
        public static LoadOutcome Failed(SelectedVersion entry, Exception error) => new(null, entry, error);
    }

    /// <summary>
    /// Marker file at the root of a version folder. Line one is the version and line two is the
    /// base64 SHA-512 of the nupkg it was built from. It is written only after a complete closure,
    /// read by LayoutIsCurrent, and its timestamp drives the sweep age check.
    /// </summary>
    private const string LayoutMarkerName = ".blick-version";
    /// <summary>
    /// Minimum age before a sibling version folder may be swept. Example: a marker last written 40
    /// minutes ago gives an age of 0:40, which is below 1:00, so the folder survives this run and
    /// is reconsidered on a later one.
    /// </summary>
    private static readonly TimeSpan SweepMinimumAge = TimeSpan.FromHours(1);
    /// <summary>
    /// Package id that every closure walk drops and that is handed to each BlickLoadContext and to
    /// the bundled-assembly preflight, so all three treat the same name as the host's contract.
    /// </summary>
    private readonly string _contractAssemblyName = BlickClosureExclusions.ContractAssemblyName;

    /// <summary>Resolves and loads every Blick the selected-versions source names, in
    /// parallel. What one source cannot deliver, the next delivers; what no source delivers is
    /// reported and skipped.</summary>
    /// <remarks>
    /// The number of entries processed at once is bounded by <see cref="ParallelOptions.MaxDegreeOfParallelism"/>.
    /// Results are collected by each entry's position and concatenated afterwards, so the output order
    /// does not depend on completion order. A failed entry is recorded and never affects its siblings.
    /// </remarks>
    public async Task<LoadedBlickSet> ResolveAndLoad(SelectedVersions selectedVersions, ResolverOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(selectedVersions);
        ArgumentNullException.ThrowIfNull(options);

        // Checked before any directory is created, so a configuration with no sources fails
        // without touching disk.
        if (options.Sources.Count == 0)
        {
            throw new BlickResolutionException("No Blick sources were configured; the resolver has nowhere to pull from.");
        }

        IErrorLogger logger = options.EffectiveLogger;
        // Both roots are created up front because the parallel workers write beneath them;
        // CreateDirectory does nothing when a directory already exists.
        Directory.CreateDirectory(options.CacheDirectory);
        Directory.CreateDirectory(options.LayoutDirectory);

        // Deduplicated before indexing, so each Blick id is handled by exactly one worker and gets
        // at most one version folder in this run.
        IReadOnlyList<SelectedVersion> distinctEntries = DistinctEntries(selectedVersions.Items, logger);

        // A ConcurrentDictionary because workers write at the same time. Every index whose worker
        // finishes without an escaping exception gets exactly one outcome, which the collection
        // loop below relies on when it indexes the dictionary directly.
        ConcurrentDictionary<int, LoadOutcome> outcomes = new();
        List<(SelectedVersion Entry, int Index)> indexedEntries = distinctEntries
            .Select((entry, index) => (Entry: entry, Index: index))
            .ToList();

        // Math.Max clamps zero or negative settings to 1, so a MaxParallelism of 0 or -1 runs the
        // entries one at a time instead of throwing or running unbounded.
        await Parallel.ForEachAsync(
            indexedEntries,
            new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, options.MaxParallelism),
                CancellationToken = cancellationToken,
            },
            async (item, token) =>
            {
                // Exceptions are split three ways. A hash mismatch, cancellation and any
                // BlickResolutionException escape and end the whole ForEachAsync. Every other
                // exception is logged and stored as a Failed outcome, so the sibling entries carry
                // on.
                try
                {
                    // Null means that no source had a matching version, or that the loaded
                    // assembly held no usable IBlick type; both cases become Missing with no error
                    // text.
                    LoadedBlick? loaded = await ResolveOne(item.Entry, options, logger, token);
                    outcomes[item.Index] = loaded is null
                        ? LoadOutcome.Missing(item.Entry)
                        : LoadOutcome.Success(loaded);
                }
                catch (BlickHashMismatchException)
                {
                    throw; // a tampered nupkg is not an outage to be logged and skipped
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex) when (ex is not BlickResolutionException)
                {
                    logger.AddToErrorLog(ex, $"[BlickResolver] Failed to resolve/load Blick '{item.Entry.BlickID}' ({item.Entry.PackageVersion}).");
                    outcomes[item.Index] = LoadOutcome.Failed(item.Entry, ex);
                }
            });

        List<LoadedBlick> loaded = new();
        List<string> skipped = new();

        // The results are rebuilt by walking the index list rather than the dictionary, so both
        // loaded and skipped follow the order of the selection.
        foreach ((SelectedVersion entry, int index) in indexedEntries)
        {
            LoadOutcome outcome = outcomes[index];
            if (outcome.Loaded is not null)
            {
                loaded.Add(outcome.Loaded);
            }
            else
            {
                // Example: entry Foo at 1.2.0 that failed with message "boom" becomes "Foo
                // (1.2.0): boom", while a Missing entry becomes just "Foo (1.2.0)".
                skipped.Add($"{entry.BlickID} ({entry.PackageVersion}){(outcome.Error is null ? string.Empty : ": " + outcome.Error.Message)}");
            }
        }

        // Fail-fast counts Missing and Failed entries alike. When it throws, the assemblies of the
        // Blicks that did load are already in their contexts, but nothing is returned or logged as
        // loaded and no sweep runs.
        if (options.FailFast && skipped.Count > 0)
        {
            throw new BlickResolutionException(
                $"Fail-fast: {skipped.Count} of {distinctEntries.Count} selected Blick version(s) could not be delivered — "
                + $"{string.Join("; ", skipped)}. Refusing to start with a partial Blick set.");
        }

        // Logged only after the fail-fast check passes, so the system log never reports loads from
        // a run that is then refused.
        foreach (LoadedBlick item in loaded)
        {
            logger.AddToSystemLog($"[BlickResolver] Loaded Blick '{item.Blick.Name}' v{item.Version} "
                                + $"({item.Assembly.GetName().Name}) into {item.Context.Name}.");
        }

        if (options.SweepStaleVersions)
        {
            // Delete-after-replace: every directory under a delivered Blick other than the one now in
            // use. Done after the new layout is fully resolved + loaded; Blicks that failed this run are
            // not swept, so their old version stays usable.
            SweepStaleVersions(loaded, options.LayoutDirectory, logger);
        }

        // The skipped list travels with the result, so the caller sees what was left out even when
        // FailFast is off.
        return new LoadedBlickSet(loaded, options.LayoutDirectory, skipped);
    }

    /// <summary>Dry runs what <see cref="ResolveAndLoad"/> would do for a single root: resolves the
    /// same version the Loader would pull, runs the same recursive dependency-closure accumulation
    /// (with the same shared-platform guard), and classifies every package that closure would touch —
    /// without unpacking anything into the layout directory.</summary>
    public async Task<ClosureReport> DryRunClosure(string blickID, string versionConstraint, ResolverOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Same source guard as ResolveAndLoad. The root is resolved from the primary sources only,
        // while dependencies are looked up across the combined list.
        if (options.Sources.Count == 0)
        {
            throw new BlickResolutionException("No Blick sources were configured; the resolver has nowhere to pull from.");
        }

        (BlickSource? rootSource, ResolvedPackage? root) = await ResolveAcrossSources(
            options.Sources, blickID, versionConstraint, preferHighest: true, options, cancellationToken);

        // A null root means no source answered with a match; a source set that was unreachable
        // everywhere has already thrown inside ResolveAcrossSources. The report then holds a
        // single Missing row for the root, with no version.
        if (root is null)
        {
            return new ClosureReport(
                blickID,
                null,
                new[] { new ClosureDependencyReport(blickID, null, null, ClosureDisposition.Missing, null, "Could not be resolved from any configured source.") });
        }

        // Integrity check against the feed's sidecar.
        VerifyHash(rootSource!, root, options);

        // Private overrides are read once, from the root package only, and applied to every
        // dependency in the closure.
        IReadOnlySet<string> privateOverrides = BlickPackageMetadata.ReadPrivateOverrides(root.NupkgPath);
        // The root's edges are read from the package already fetched and passed in, so the
        // metadata walk does not query the feed for the root a second time.
        IReadOnlyList<PackageDependency> rootDependencies = rootSource!.ReadDependencies(root);
        Dictionary<string, List<string>> constraints = await AccumulateConstraintsMetadataOnly(
            root.ID,
            rootDependencies,
            options,
            privateOverrides,
            cancellationToken);

        // Record where each resolved dependency came from, so a dependency that is not itself a
        // standalone nupkg anywhere can fall back to "is it bundled INSIDE a package that is?".
        var resolvedByID = new Dictionary<string, (BlickSource Source, DependencyOnlyResolution Resolution)>(StringComparer.OrdinalIgnoreCase)
        {
            // The root is seeded as a candidate bundler, so a dependency shipped inside the
            // Blick's own lib/ folder is found by the second pass.
            [root.ID] = (rootSource!, new DependencyOnlyResolution(root.ID, root.Version, rootDependencies)),
        };

        // Rows for shared and resolved dependencies are added in constraint order during the first
        // pass; unresolved ids are held back and their rows appended after the bundled-copy
        // search.
        var entries = new List<ClosureDependencyReport>();
        var unresolvedIDs = new List<string>();

        foreach ((string dependencyID, List<string> declaredRanges) in constraints)
        {
            // Ranges repeated by several declaring packages collapse here, so an id asked for as
            // '[1.0,)' by two packages shows that range only once.
            List<string> ranges = declaredRanges.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Shared platform packages are never independently fetched — the Shell already has the
            // assembly — except for a private override, where the Blick carries its own copy. Only a
            // shared platform package that the Shell does NOT satisfy is reported as a conflict.
            if (options.SharedPlatform.Provides(dependencyID) && !privateOverrides.Contains(dependencyID))
            {
                // A shared package with no known provided version shows '(unknown)' in its row
                // instead of failing.
                string? providedVersion = options.SharedPlatform.ProvidedVersion(dependencyID)?.ToString() ?? "(unknown)";
                // Unlike the load path, a conflict becomes a SharedMismatch row instead of an
                // exception, so one dry run reports every mismatch at once.
                List<string> conflictingRanges = ranges.Where(range => !options.SharedPlatform.Satisfies(dependencyID, range)).ToList();
                entries.Add(conflictingRanges.Count == 0
                    ? new ClosureDependencyReport(dependencyID, providedVersion, "Shell (shared platform)", ClosureDisposition.SharedFromShell)
                    : new ClosureDependencyReport(dependencyID, providedVersion, "Shell (shared platform)", ClosureDisposition.SharedMismatch,
                        Detail: $"Needs {string.Join(" / ", conflictingRanges)} but the Shell shares {providedVersion}."));
                continue;
            }

            (BlickSource? resolvedSource, DependencyOnlyResolution? resolution) = await ResolveDependencyMetadataOnly(
                CombinedSources(options),
                dependencyID,
                ranges,
                options,
                cancellationToken);

            // A resolved row records the highest version found across all ranges and the origin of
            // the source that served it, and the pair also becomes another candidate bundler in
            // resolvedByID.
            if (resolution is not null)
            {
                resolvedByID[dependencyID] = (resolvedSource!, resolution);
                entries.Add(new ClosureDependencyReport(dependencyID, resolution.Version, resolvedSource!.Origin, ClosureDisposition.DeliveredFromSource));
            }
            else if (BlickLoadContext.IsFrameworkAssembly(dependencyID))
            {
                // Framework assemblies are considered only after every source failed to serve the
                // id, so a package with a framework name that a feed does publish is reported as
                // delivered.
                entries.Add(new ClosureDependencyReport(dependencyID, null, "runtime", ClosureDisposition.SharedFromShell, Detail: "Framework assembly, bound from the shared runtime."));
            }
            else
            {
                // Neither served nor a framework assembly: deferred, because the bundled-copy
                // search needs the full set of resolved packages first.
                unresolvedIDs.Add(dependencyID);
            }
        }

        // Second pass: a dependency no source serves as its own standalone nupkg may still be
        // deliverable as a bundled copy inside another already-resolved package. Verify by reading the
        // candidate package's own lib/ entries (cached across dependencies, since a given candidate
        // nupkg is shared).
        if (unresolvedIDs.Count > 0)
        {
            // Maps a candidate id to its downloaded nupkg path, or to null when the candidate
            // could not be fetched, so each candidate is downloaded and hash-checked at most once,
            // however many unresolved ids probe it.
            var bundlerNupkgCache = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            foreach (string dependencyID in unresolvedIDs)
            {
                (string CoveredBy, string Origin)? bundledCopy = await FindBundledCopyMember(
                    dependencyID,
                    resolvedByID,
                    bundlerNupkgCache,
                    options,
                    cancellationToken);

                // A bundled row carries no version, since only a lib/ name was matched, and names
                // the covering package in CoveredBy.
                entries.Add(bundledCopy is null
                    ? new ClosureDependencyReport(dependencyID, ResolvedVersion: null, SourceOrigin: null, ClosureDisposition.Missing, Detail: "Could not be resolved from any configured source and is not bundled inside a sibling dependency.")
                    : new ClosureDependencyReport(dependencyID, ResolvedVersion: null, bundledCopy.Value.Origin, ClosureDisposition.BundledInside, BundledInsideMemberID: bundledCopy.Value.CoveredBy));
            }
        }

        // root.Version is the version the load path would pick, because both paths resolve the
        // root through ResolveAcrossSources with preferHighest on over the primary sources.
        return new ClosureReport(blickID, root.Version, entries);
    }

    /// <summary>Searches every already-analyzed closure member's own nupkg for a bundled copy of
    /// <paramref name="dependencyID"/> (a <c>lib/</c> entry matching the name, case-insensitively).
    /// Returns the covering package's id + origin, or null when no already-analyzed member bundles it.
    /// Reads (and hash-verifies) each candidate's nupkg on demand, caching the path across dependencies
    /// that share the same candidate.</summary>
    private async Task<(string CoveredBy, string Origin)?> FindBundledCopyMember(
        string dependencyID,
        IReadOnlyDictionary<string, (BlickSource Source, DependencyOnlyResolution Resolution)> resolvedByID,
        Dictionary<string, string?> nupkgCache,
        ResolverOptions options,
        CancellationToken cancellationToken)
    {
        // Candidates are tried in dictionary enumeration order and the first bundler wins; a
        // dependency is never counted as bundling itself.
        foreach ((string candidateID, (BlickSource candidateSource, DependencyOnlyResolution candidateResolution)) in resolvedByID)
        {
            if (string.Equals(candidateID, dependencyID, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!nupkgCache.TryGetValue(candidateID, out string? candidateNupkg))
            {
                // Asks the candidate's own source for the exact version already chosen, with
                // prerelease and candidates allowed and preferHighest off, in the same argument
                // order as the call in ResolveAcrossSources. A transport failure here is not
                // caught and propagates out of DryRunClosure.
                ResolvedPackage? candidatePackage = await candidateSource.Resolve(
                    candidateID,
                    candidateResolution.Version,
                    true,
                    true,
                    false,
                    options.CacheDirectory,
                    cancellationToken);
                if (candidatePackage is not null)
                {
                    // Verified before its lib/ list is read, so a candidate whose hash does not
                    // match throws instead of being reported as a bundler.
                    VerifyHash(candidateSource, candidatePackage, options);
                }
                candidateNupkg = candidatePackage?.NupkgPath;
                // Null is cached too, so an unavailable candidate is not asked for again when the
                // next unresolved id is checked.
                nupkgCache[candidateID] = candidateNupkg;
            }

            // The dependency id is compared case-insensitively against the names
            // ReadLibAssemblyNames returns for the candidate's lib/ entries.
            if (candidateNupkg is not null
                && BlickLayout.ReadLibAssemblyNames(candidateNupkg).Contains(dependencyID, StringComparer.OrdinalIgnoreCase))
            {
                return (candidateID, candidateSource.Origin);
            }
        }

        return null;
    }

    /// <summary>Deletes every directory under a delivered Blick except the version now in use.</summary>
    /// <remarks>
    /// Each candidate sibling is deleted only once its <see cref="LayoutMarkerName">marker file</see>
    /// (or, without one, the directory itself) is at least <see cref="SweepMinimumAge"/> old, so a
    /// version directory that may still be in use by a concurrently-running host is left for a later sweep.
    /// </remarks>
    internal static void SweepStaleVersions(IReadOnlyList<LoadedBlick> loaded, string layoutDirectory, IErrorLogger logger)
    {
        // Only Blicks loaded in this run are visited, and only inside their own id folder, so
        // folders of Blicks that failed or were skipped are never touched.
        foreach (LoadedBlick item in loaded)
        {
            string blickRoot = Path.Combine(layoutDirectory, item.BlickID);
            if (!Directory.Exists(blickRoot))
            {
                continue;
            }

            // Both sides are normalised to full paths, so a relative layout root or a trailing
            // separator cannot make the in-use folder look like a sibling. Example:
            // layout/Foo/2.0.0 is kept while layout/Foo/1.5.0 becomes a candidate.
            string versionRoot = Path.GetFullPath(Path.Combine(layoutDirectory, item.BlickID, item.Version));
            foreach (string directory in Directory.EnumerateDirectories(blickRoot))
            {
                if (string.Equals(Path.GetFullPath(directory), versionRoot, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (DateTime.UtcNow - LastWrittenUtc(directory) < SweepMinimumAge)
                {
                    continue; // recently written; may still be loaded by another host, try again later
                }

                DeleteSweptSibling(directory, item.BlickID, logger);
            }
        }
    }

    private static void DeleteSweptSibling(string versionDirectory, string blickID, IErrorLogger logger)
    {
        try
        {
            // The marker goes first. If the recursive delete then fails part-way, the leftover
            // folder has no marker, so LayoutIsCurrent never reuses it and ResolveOne re-extracts
            // it should that version be selected again.
            string markerPath = Path.Combine(versionDirectory, LayoutMarkerName);
            if (File.Exists(markerPath))
            {
                File.Delete(markerPath);
            }

            Directory.Delete(versionDirectory, recursive: true);
            logger.AddToSystemLog($"[Layout] Swept stale layout '{versionDirectory}' — Blick '{blickID}' no longer runs this version.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A layout can still be held open by another process. Warn and move on — never fail a
            // Blick that loaded fine over a stale directory another process still holds.
            logger.AddWarningToErrorLog($"[Layout] Could not sweep stale layout '{versionDirectory}' for Blick '{blickID}' — likely still held open by another process. Leaving it for a later boot: {ex.Message}");
        }
    }

    private static DateTime LastWrittenUtc(string versionDirectory)
    {
        // Reuse the layout marker's own timestamp when a complete layout already wrote one,
        // otherwise fall back to the directory's own last-write time.
        string markerPath = Path.Combine(versionDirectory, LayoutMarkerName);
        return File.Exists(markerPath) ? File.GetLastWriteTimeUtc(markerPath) : Directory.GetLastWriteTimeUtc(versionDirectory);
    }

    /// <summary>
    /// Keyed case-insensitively on the id, and the first occurrence wins. Example: [Foo 1.0, foo
    /// 2.0, Foo 1.0] keeps Foo 1.0, warns once for foo 2.0, and drops the last entry silently
    /// because its version equals the kept one.
    /// </summary>
    private static IReadOnlyList<SelectedVersion> DistinctEntries(IReadOnlyList<SelectedVersion> entries, IErrorLogger logger)
    {
        var seen = new Dictionary<string, SelectedVersion>(StringComparer.OrdinalIgnoreCase);
        var distinct = new List<SelectedVersion>();
        foreach (SelectedVersion entry in entries)
        {
            if (seen.TryGetValue(entry.BlickID, out SelectedVersion? existing))
            {
                if (!string.Equals(existing.PackageVersion, entry.PackageVersion, StringComparison.OrdinalIgnoreCase))
                {
                    logger.AddWarningToErrorLog($"[BlickResolver] Selection lists Blick '{entry.BlickID}' more than once ('{existing.PackageVersion}' and '{entry.PackageVersion}'); keeping the first and ignoring the rest.");
                }
                continue;
            }
            seen[entry.BlickID] = entry;
            distinct.Add(entry);
        }
        return distinct;
    }

    /// <summary>
    /// Runs the whole pipeline for one entry: resolve across the primary sources, verify the hash,
    /// read overrides, validate the id and version, reuse or extract the layout, pull the closure,
    /// write the marker when the closure is complete, then load. It returns null when nothing is
    /// found or no IBlick type exists; other failures throw to the caller.
    /// </summary>
    private async Task<LoadedBlick?> ResolveOne(SelectedVersion entry, ResolverOptions options, IErrorLogger logger, CancellationToken cancellationToken)
    {
        (BlickSource? source, ResolvedPackage? resolved) = await ResolveFromSources(entry, options, cancellationToken);
        if (resolved is null)
        {
            // Not an error by itself — with several sources the honest meaning is "none of them has it".
            return null;
        }

        logger.AddToSystemLog($"[Feed] {entry.BlickID} {resolved.Version}: pulled {Path.GetFileName(resolved.NupkgPath)} from {source!.Origin}.");

        // A .sha512 sidecar published next to a .nupkg is checked here before the package is unpacked.
        // A mismatch throws — running a tampered Blick is never a graceful fallback.
        VerifyHash(source, resolved, options);
        // Used only for the log line, which says verified when the package carries an expected
        // hash and is a .nupkg; a real mismatch has already thrown from VerifyHash above.
        bool hashChecked = !string.IsNullOrEmpty(resolved.ExpectedHash) && resolved.NupkgPath.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase);
        logger.AddToSystemLog(hashChecked
            ? $"[Feed] {entry.BlickID} {resolved.Version}: content hash verified (SHA-512 .sha512 sidecar)."
            : $"[Feed] {entry.BlickID} {resolved.Version}: loose source, no content hash to verify.");

        // Read from the nupkg on disk and reused for the closure walk, the bundled-assembly
        // preflight and the load context.
        IReadOnlySet<string> privateOverrides = BlickPackageMetadata.ReadPrivateOverrides(resolved.NupkgPath);
        if (privateOverrides.Count > 0)
        {
            logger.AddToSystemLog($"[Manifest] {entry.BlickID} {resolved.Version}: private override(s) — {string.Join(", ", privateOverrides)} kept isolated (carries its own copy, not the Shell's shared one).");
        }

        // The same shared set goes to the load context and to the bundled-assembly preflight, so
        // both judge assemblies against one list.
        IReadOnlySet<string> sharedPlatformAssemblies = options.SharedPlatform.PackageIDs;

        // The selected-versions source may have been hand-edited, so both the Blick id and the resolved
        // version are validated here before either value is used to build a layout path.
        if (!BlickIdentity.IsValidBlickID(entry.BlickID))
        {
            // A BlickResolutionException escapes the per-entry catch in ResolveAndLoad, so it
            // aborts the whole run, not just this entry; the same holds for the version check and
            // the extraction wrapper below.
            throw new BlickResolutionException($"Blick id '{entry.BlickID}' is not a valid identifier — refusing to resolve it (the selected-versions source may have been hand-edited with an unsafe value).");
        }
        if (!BlickIdentity.IsValidVersion(resolved.Version))
        {
            throw new BlickResolutionException($"Blick '{entry.BlickID}' resolved to version '{resolved.Version}', which is not a valid version string — refusing to build a layout path from it (the selected-versions source may have been hand-edited with an unsafe value).");
        }

        // Version folders make "stale version" structurally detectable; an existing layout is reused
        // only when its marker names this version and the nupkg's exact content.
        string blickDirectory = Path.Combine(options.LayoutDirectory, entry.BlickID, resolved.Version);
        // Reuse needs both a matching marker and the entry assembly on disk. If the marker matches
        // but the dll is gone, ExistingLayout returns null and control falls through to a fresh
        // extraction.
        if (LayoutIsCurrent(blickDirectory, resolved.Version, resolved.NupkgPath))
        {
            BlickLayout? existing = ExistingLayout(entry.BlickID, blickDirectory);
            if (existing is not null)
            {
                logger.AddToSystemLog($"[Layout] {entry.BlickID} {resolved.Version}: reusing already-unpacked layout at {blickDirectory}.");
                // The reuse path skips the closure pull entirely, because a marker exists only for
                // layouts whose closure was complete when it was written.
                return LoadBlick(existing, entry.BlickID, resolved.Version, logger, sharedPlatformAssemblies, privateOverrides);
            }
        }
        BlickLayout layout;
        try
        {
            // WrittenFiles lists what the Blick's own package put into the folder; the closure
            // step uses it to accept a dependency the Blick ships itself.
            layout = BlickLayout.Extract(entry.BlickID, resolved.NupkgPath, blickDirectory);
        }
        catch (IOException ioEx)
        {
            // A file in the target layout directory is most likely still held open by another process.
            // Surface an actionable message instead of the raw I/O error.
            throw new BlickResolutionException(
                $"Could not extract Blick '{entry.BlickID}' {resolved.Version} into '{blickDirectory}': {ioEx.Message} "
                + "This usually means another process still holds a file open — restart the shell (or free the file) and try again.",
                ioEx);
        }

        // A null WrittenFiles is replaced by an empty set, so no unresolved dependency can then be
        // excused as shipped by the Blick. Shared-platform mismatch and unresolved-package
        // exceptions thrown here propagate out of ResolveOne.
        bool closureComplete = await PullAndExtractClosure(source!, resolved, blickDirectory, layout.WrittenFiles ?? new HashSet<string>(), options, privateOverrides, logger, cancellationToken);

        // Counts every file under the version folder, Blick and dependencies together, for the log
        // line only.
        int fileCount = Directory.EnumerateFiles(blickDirectory, "*", SearchOption.AllDirectories).Count();
        logger.AddToSystemLog($"[Layout] {entry.BlickID} {resolved.Version}: unpacked Blick + dependency closure → {blickDirectory} ({fileCount} file(s)).");

        if (closureComplete)
        {
            // The marker is written last, after extraction and a complete closure, so a crash
            // before this line leaves a folder that the next start will not reuse.
            WriteLayoutMarker(blickDirectory, resolved.Version, resolved.NupkgPath);
        }
        else
        {
            logger.AddWarningToErrorLog($"[Layout] {entry.BlickID} {resolved.Version}: layout is INCOMPLETE (see the closure warnings above) — reuse marker withheld, so the next start re-extracts and re-checks instead of silently reusing a layout with missing dependencies.");
        }

        return LoadBlick(layout, entry.BlickID, resolved.Version, logger, sharedPlatformAssemblies, privateOverrides);
    }

    /// <summary>Resolves the selected Blick package across the configured sources, preferring the
    /// highest version that matches the entry's constraint.</summary>
    private static Task<(BlickSource? Source, ResolvedPackage? Package)> ResolveFromSources(
        SelectedVersion entry, ResolverOptions options, CancellationToken cancellationToken)
        => ResolveAcrossSources(options.Sources, entry.BlickID, entry.PackageVersion, preferHighest: true, options, cancellationToken);

    /// <summary>Asks each source in order for a package and returns the first that has it. A source
    /// that is unreachable does not stop the search — the next might have it. Only when no source
    /// answered at all does it throw; when at least one reachable source answered "no package", the
    /// result is (null, null).</summary>
    private static async Task<(BlickSource? Source, ResolvedPackage? Package)> ResolveAcrossSources(
        IReadOnlyList<BlickSource> sources, string packageID, string versionConstraint, bool preferHighest, ResolverOptions options, CancellationToken cancellationToken)
    {
        // Sources are asked in list order and the first hit wins, so an earlier source shadows a
        // later one even if the later one holds a higher version.
        var transportErrors = new List<Exception>();
        // Set once any source was reachable and answered not-found; a single such answer turns an
        // otherwise all-failed search into a plain (null, null).
        bool anyQueriedNotFound = false;
        foreach (BlickSource source in sources)
        {
            try
            {
                ResolvedPackage? package = await source.Resolve(packageID, versionConstraint, options.AllowPrerelease, options.AllowCandidates, preferHighest, options.CacheDirectory, cancellationToken);
                if (package is not null)
                {
                    return (source, package);
                }

                anyQueriedNotFound = true;
            }
            catch (Exception ex) when (ex is not BlickHashMismatchException && ex is not OperationCanceledException)
            {
                transportErrors.Add(ex);
            }
        }

        // Unreachable across EVERY source: throw, so "transport dead" is not mistaken for
        // "genuinely nothing matches".
        if (transportErrors.Count > 0 && !anyQueriedNotFound)
        {
            Exception innerException = transportErrors.Count == 1 ? transportErrors[0] : new AggregateException(transportErrors);
            string origins = string.Join(", ", sources.Select(source => source.Origin));
            throw new BlickResolutionException($"All source(s) [{origins}] were unreachable for '{packageID}'.", innerException);
        }

        return (null, null);
    }

    /// <summary>Walks the Blick's dependency closure and pulls + unpacks every dependency that is not
    /// the Shell's own. A shared platform package is never privately duplicated; the Shell's version must
    /// satisfy every range the closure declares on it. A third-party dependency that no source delivers
    /// and the Blick does not ship itself refuses the load. Returns false when a dependency could not be
    /// extracted completely.</summary>
    private async Task<bool> PullAndExtractClosure(
        BlickSource rootSource,
        ResolvedPackage root,
        string blickDirectory,
        IReadOnlySet<string> filesWrittenByBlick,
        ResolverOptions options,
        IReadOnlySet<string> privateOverrides,
        IErrorLogger logger,
        CancellationToken cancellationToken)
    {
        Dictionary<string, List<string>> constraints =
            await AccumulateConstraints(rootSource, root, options, privateOverrides, cancellationToken);

        // Stays true unless an extraction reports an incomplete closure; shared-platform
        // mismatches and unresolved packages throw instead of clearing it.
        bool complete = true;
        var unresolved = new List<(string ID, string Range)>();

        foreach ((string dependencyID, List<string> ranges) in constraints)
        {
            // Shared platform packages are never privately duplicated, except for a private override,
            // where the Blick carries its own copy. Otherwise the Shell's own version must satisfy every
            // range the closure asked for.
            if (options.SharedPlatform.Provides(dependencyID) && !privateOverrides.Contains(dependencyID))
            {
                // Distinct is applied after filtering, so the message lists each failing range
                // once. Example: the Shell provides 8.0.0 and two packages ask for '[9.0,)'; the
                // exception shows '[9.0,)' once.
                List<string> conflictingRanges = ranges
                    .Where(range => !options.SharedPlatform.Satisfies(dependencyID, range))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (conflictingRanges.Count > 0)
                {
                    NuGetVersion? providedVersion = options.SharedPlatform.ProvidedVersion(dependencyID);
                    throw new SharedPlatformMismatchException(
                        $"Shared-platform mismatch: Blick '{root.ID}' needs {dependencyID} {string.Join(" / ", conflictingRanges)} "
                        + $"but the Shell shares {providedVersion}. A shared platform package is never privately "
                        + $"duplicated — refusing to load '{root.ID}'. Rebuild it against {providedVersion}, or bump "
                        + $"the Shell's platform manifest (Sync-ShellManifest) and rebuild the Blicks.");
                }

                // A satisfied shared package is neither fetched nor extracted; the Shell's copy is
                // used.
                continue;
            }

            // Searched across every configured source together, highest satisfiable version wins.
            (BlickSource? dependencySource, ResolvedPackage? dependency) = await ResolveDependency(
                CombinedSources(options),
                dependencyID,
                ranges,
                options,
                cancellationToken);
            // Not found in any combined source: framework names are dropped, and anything else
            // waits until the Blick's own files can be checked after the loop.
            if (dependency is null)
            {
                // A framework assembly binds from the shared runtime. Anything else is checked against the
                // Blick's own bundled files once the whole closure has been walked.
                if (!BlickLoadContext.IsFrameworkAssembly(dependencyID))
                {
                    unresolved.Add((dependencyID, string.Join(" / ", ranges.Distinct(StringComparer.OrdinalIgnoreCase))));
                }
                continue;
            }

            // The hash is checked before ReadLibAssemblyNames opens the package, so nothing from
            // an unverified nupkg is read or extracted.
            VerifyHash(dependencySource!, dependency, options);
            // Collects the shared assemblies this dependency carries in its lib/ folder, except
            // those the Blick privately overrides.
            HashSet<string> bundledSharedPlatformConflicts = BlickLayout.ReadLibAssemblyNames(dependency.NupkgPath)
                .Where(assemblyName => options.SharedPlatform.Provides(assemblyName)
                                 && !privateOverrides.Contains(assemblyName))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (bundledSharedPlatformConflicts.Count > 0)
            {
                // A dependency can ship shared platform assemblies inside its own bundled lib/ payload
                // without declaring them. For such an assembly the closure has no range of its own, so
                // the dependency's own ranges must still be satisfied by the Shell's provided version.
                HashSet<string> assembliesNeedingBundlerRangeCheck = bundledSharedPlatformConflicts
                    .Where(assemblyName => !constraints.ContainsKey(assemblyName))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                if (assembliesNeedingBundlerRangeCheck.Count > 0)
                {
                    // The dependency's ranges are checked against the Shell's provided version of
                    // each bundled assembly. Example: dependency X asked for with '[2.0,)' bundles
                    // Y, which the Shell provides at 1.5.0; Satisfies(Y, '[2.0,)') is false, so
                    // '[2.0,)' is kept and the load is refused.
                    List<string> dependencyRanges = ranges
                        .Where(range => assembliesNeedingBundlerRangeCheck
                            .Any(assemblyName => !options.SharedPlatform.Satisfies(assemblyName, range)))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    if (dependencyRanges.Count > 0)
                    {
                        string providedDetail = string.Join(", ", assembliesNeedingBundlerRangeCheck
                            .Select(assemblyName => $"{assemblyName} {options.SharedPlatform.ProvidedVersion(assemblyName)}"));

                        throw new SharedPlatformMismatchException(
                            $"Shared-platform mismatch: Blick '{root.ID}' needs {dependencyID} {string.Join(" / ", dependencyRanges)}, "
                            + $"which ships shared assembly(ies) the Shell provides at [{providedDetail}]. "
                            + $"A shared platform package is never privately duplicated — refusing to load '{root.ID}'. "
                            + $"Rebuild it against the Shell's versions, or bump the Shell's platform manifest and rebuild the Blicks.");
                    }
                }
            }

            // The bundled shared names are passed along to the extraction. A false result marks
            // the layout incomplete, but the loop keeps going, so every remaining dependency is
            // still extracted.
            bool dependencyClosureComplete = BlickLayout.ExtractDependency(dependency.NupkgPath, blickDirectory, logger, bundledSharedPlatformConflicts);
            if (!dependencyClosureComplete)
            {
                complete = false;
            }
        }

        // A package the Blick itself ships as a bundled dll is not a gap.
        List<(string ID, string Range)> missing = unresolved
            .Where(package => !filesWrittenByBlick.Contains(package.ID + ".dll", StringComparer.OrdinalIgnoreCase))
            .ToList();

        if (missing.Count > 0)
        {
            // Each id is listed with its ranges joined by ' / ', for example 'Foo (1.0 / [1.2,))'.
            string packages = string.Join(", ", missing.Select(package => package.ID + " (" + package.Range + ")"));
            string origins = string.Join(", ", CombinedSources(options).Select(source => source.Origin));
            throw new UnresolvedPackageException(
                $"Refusing to load Blick '{root.ID}': it declares third-party package(s) {packages} that could not be resolved from any of [{origins}] "
                + "and are not on the Shell's shared-package list (Blicks:SharedPlatform). "
                + "The Blick would fail at first use with a FileNotFoundException. Fix it one of two ways: "
                + "publish the package to the registry, or add it to the Shell's shared-package list — add the package id to Blicks:SharedPlatform, and the assembly name too when it differs from the package id. "
                + "LocalPath dev: if the package was just added, the package folder's dependency closure is stale — re-run the repo's prepare-blicks script.");
        }

        return complete;
    }

    /// <summary>Walks <paramref name="root"/>'s package closure (its own nuspec dependency edges, then each
    /// one's own edges, transitively) and records, for every package ID, every range it was declared with
    /// anywhere in the closure. Each package ID is walked exactly once; the contract assembly is skipped,
    /// and a shared platform package's own edges are not followed unless a private override makes the
    /// Blick carry its own copy.</summary>
    private async Task<Dictionary<string, List<string>>> AccumulateConstraints(
        BlickSource rootSource,
        ResolvedPackage root,
        ResolverOptions options,
        IReadOnlySet<string> privateOverrides,
        CancellationToken cancellationToken)
    {
        // constraints collects ranges per id, walked stops an id from being queried twice, and
        // pending is a breadth-first queue of packages whose edges still need reading. Seeding
        // walked with the root stops a cycle that leads back to the root from being walked again.
        var constraints = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var walked = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root.ID };
        var pending = new Queue<(BlickSource Source, ResolvedPackage Package)>();
        pending.Enqueue((rootSource, root));

        while (pending.Count > 0)
        {
            (BlickSource currentSource, ResolvedPackage current) = pending.Dequeue();
            // Edges are read through the source that served the package, so each edge list comes
            // from the same place as its package.
            foreach (PackageDependency dependency in currentSource.ReadDependencies(current))
            {
                if (string.Equals(dependency.ID, _contractAssemblyName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Record EVERY range declared on this dependency ID across the whole closure; resolution
                // happens once per package in PullAndExtractClosure.
                if (!constraints.TryGetValue(dependency.ID, out List<string>? ranges))
                {
                    constraints[dependency.ID] = ranges = new List<string>();
                }
                // The range is recorded before the walked check, so every declaring edge
                // contributes its range even when the id has already been walked.
                ranges.Add(dependency.Range);

                // A shared platform package's own transitive edges are host-owned, not this Blick's
                // delivery — unless the Blick privately carries it.
                if (options.SharedPlatform.Provides(dependency.ID) && !privateOverrides.Contains(dependency.ID))
                {
                    continue;
                }

                // Each package ID is walked (and queried for its own nuspec edges) exactly once.
                if (!walked.Add(dependency.ID))
                {
                    continue;
                }

                (BlickSource? nextSource, ResolvedPackage? next) = await ResolveAcrossSources(
                    CombinedSources(options),
                    dependency.ID,
                    dependency.Range,
                    preferHighest: false,
                    options,
                    cancellationToken);
                // The next package is resolved with preferHighest off, using only the range of the
                // first edge that reached this id; edges met later add ranges but do not change
                // which version's edges are walked. An id no source has keeps its ranges, but its
                // own edges are not walked.
                if (next is not null)
                {
                    pending.Enqueue((nextSource!, next));
                }
            }
        }

        return constraints;
    }

    /// <summary>Metadata-only counterpart to <see cref="AccumulateConstraints"/> — never unpacks or
    /// hash-verifies anything, and never follows a shared platform package's own transitive closure
    /// unless the Blick privately carries it.</summary>
    private static async Task<Dictionary<string, List<string>>> AccumulateConstraintsMetadataOnly(
        string rootID,
        IReadOnlyList<PackageDependency> rootDependencies,
        ResolverOptions options,
        IReadOnlySet<string> privateOverrides,
        CancellationToken cancellationToken)
    {
        var constraints = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var walked = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { rootID };
        // Queues edge lists rather than packages, because the metadata-only lookup returns the
        // dependencies directly and nothing is fetched for extraction.
        var pending = new Queue<IReadOnlyList<PackageDependency>>();
        pending.Enqueue(rootDependencies);

        while (pending.Count > 0)
        {
            IReadOnlyList<PackageDependency> dependencies = pending.Dequeue();
            foreach (PackageDependency dependency in dependencies)
            {
                if (string.Equals(dependency.ID, BlickClosureExclusions.ContractAssemblyName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!constraints.TryGetValue(dependency.ID, out List<string>? ranges))
                {
                    constraints[dependency.ID] = ranges = new List<string>();
                }
                ranges.Add(dependency.Range);

                // Same rule as AccumulateConstraints above: a shared platform package's own edges are
                // not followed unless the Blick privately carries it.
                if (options.SharedPlatform.Provides(dependency.ID) && !privateOverrides.Contains(dependency.ID))
                {
                    continue;
                }

                if (!walked.Add(dependency.ID))
                {
                    continue;
                }

                (_, DependencyOnlyResolution? next) = await ResolveAcrossSourcesMetadataOnly(
                    CombinedSources(options),
                    dependency.ID,
                    dependency.Range,
                    preferHighest: false,
                    options,
                    cancellationToken);
                if (next is not null)
                {
                    pending.Enqueue(next.Dependencies);
                }
            }
        }

        return constraints;
    }

    /// <summary>
    /// Primary sources come first, so a combined search asks them before the dependency-only ones;
    /// with no dependency-only sources the primary list is returned as is.
    /// </summary>
    private static IReadOnlyList<BlickSource> CombinedSources(ResolverOptions options) =>
        options.DependencyOnlySources.Count == 0
            ? options.Sources
            : [.. options.Sources, .. options.DependencyOnlySources];

    /// <summary>Resolves a closure dependency once per distinct range declared on it anywhere in the
    /// closure and keeps the highest version found.</summary>
    private static async Task<(BlickSource? Source, ResolvedPackage? Package)> ResolveDependency(
        IReadOnlyList<BlickSource> sources,
        string dependencyID,
        IReadOnlyList<string> ranges,
        ResolverOptions options,
        CancellationToken cancellationToken)
    {
        (BlickSource? bestSource, ResolvedPackage? best, NuGetVersion? bestVersion) = (null, null, null);

        // Example: ranges '[1.0,)', '[1.0,)' and '[2.0,)' give two queries; if they return 1.4.0
        // and 2.1.0, then 2.1.0 replaces 1.4.0 as the result.
        foreach (string rangeQuery in ranges.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            (BlickSource? resolvedSource, ResolvedPackage? result) = await ResolveAcrossSources(
                sources,
                dependencyID,
                rangeQuery,
                preferHighest: false,
                options,
                cancellationToken);
            if (result is null)
            {
                continue;
            }

            // A version NuGet cannot parse is only a fallback: ??= leaves an earlier choice in
            // place, and since bestVersion stays null, any later parseable result still replaces
            // it.
            if (!NuGetVersion.TryParse(result.Version, out NuGetVersion? version))
            {
                best ??= result;
                bestSource ??= resolvedSource;
                continue;
            }

            if (bestVersion is null || version > bestVersion)
            {
                best = result;
                bestSource = resolvedSource;
                bestVersion = version;
            }
        }

        // Returns (null, null) when no range found anything in any source.
        return (bestSource, best);
    }

    /// <summary>Metadata-only counterpart to <see cref="ResolveDependency"/> — same all-ranges-and-highest-
    /// wins rule, no unpack or hash verification.</summary>
    private static async Task<(BlickSource? Source, DependencyOnlyResolution? Resolution)> ResolveDependencyMetadataOnly(
        IReadOnlyList<BlickSource> sources,
        string dependencyID,
        IReadOnlyList<string> ranges,
        ResolverOptions options,
        CancellationToken cancellationToken)
    {
        (BlickSource? bestSource, DependencyOnlyResolution? best, NuGetVersion? bestVersion) = (null, null, null);

        foreach (string rangeQuery in ranges.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            (BlickSource? resolvedSource, DependencyOnlyResolution? result) = await ResolveAcrossSourcesMetadataOnly(
                sources,
                dependencyID,
                rangeQuery,
                preferHighest: false,
                options,
                cancellationToken);
            if (result is null)
            {
                continue;
            }

            if (!NuGetVersion.TryParse(result.Version, out NuGetVersion? version))
            {
                best ??= result;
                bestSource ??= resolvedSource;
                continue;
            }

            if (bestVersion is null || version > bestVersion)
            {
                best = result;
                bestSource = resolvedSource;
                bestVersion = version;
            }
        }

        return (bestSource, best);
    }

    /// <summary>Metadata-only counterpart to <see cref="ResolveAcrossSources"/> — same transport-failure
    /// aggregation contract (never retries, surfaces a fully-unreachable feed rather than collapsing it
    /// into "nothing matches").</summary>
    private static async Task<(BlickSource? Source, DependencyOnlyResolution? Resolution)> ResolveAcrossSourcesMetadataOnly(
        IReadOnlyList<BlickSource> sources,
        string packageID,
        string versionConstraint,
        bool preferHighest,
        ResolverOptions options,
        CancellationToken cancellationToken)
    {
        var transportErrors = new List<Exception>();
        bool anyQueriedNotFound = false;
        foreach (BlickSource source in sources)
        {
            try
            {
                DependencyOnlyResolution? resolution = await source.ResolveDependenciesOnly(
                    packageID,
                    versionConstraint,
                    options.AllowPrerelease,
                    options.AllowCandidates,
                    preferHighest,
                    options.CacheDirectory,
                    cancellationToken);
                if (resolution is not null)
                {
                    return (source, resolution);
                }

                anyQueriedNotFound = true;
            }
            catch (Exception ex) when (ex is not BlickHashMismatchException && ex is not OperationCanceledException)
            {
                transportErrors.Add(ex);
            }
        }

        if (transportErrors.Count > 0 && !anyQueriedNotFound)
        {
            Exception innerException = transportErrors.Count == 1 ? transportErrors[0] : new AggregateException(transportErrors);
            string origins = string.Join(", ", sources.Select(source => source.Origin));
            throw new BlickResolutionException($"All source(s) [{origins}] were unreachable for '{packageID}'.", innerException);
        }

        return (null, null);
    }

    private static void VerifyHash(BlickSource source, ResolvedPackage package, ResolverOptions options)
    {
        // Runs before any package content is read or unpacked, in both the load and the dry-run
        // paths; the expected hash comes from the source's resolution. An absent hash is refused
        // only when the options require content hashes as well as the source.
        PackageHash.Verify(package.NupkgPath, package.ExpectedHash, options.RequireContentHash && RequireHash(source, package.NupkgPath));
    }

    /// <summary>
    /// True only for a .nupkg from a source that both publishes content hashes and demands one when
    /// it is absent; loose files and sources without hashes pass false.
    /// </summary>
    private static bool RequireHash(BlickSource source, string nupkgPath)
    {
        return nupkgPath.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase)
            && source.ProvidesContentHash
            && source.RequireHashWhenAbsent;
    }

    // Layout reuse — keyed on version AND exact package content: the marker (written after a CLEAN
    // closure only) names the version it was built from and carries the nupkg's own SHA-512. The
    // content half is what makes a re-published package under an UNCHANGED version actually take
    // effect instead of reloading the stale layout: any re-published nupkg is a different hash, so the
    // marker mismatches and the layout re-extracts. This is consistency, not a security boundary.
    private static bool LayoutIsCurrent(string blickDirectory, string version, string nupkgPath)
    {
        string markerPath = Path.Combine(blickDirectory, LayoutMarkerName);
        // A missing nupkg also counts as not current, because the content half of the check cannot
        // be computed without it.
        if (!File.Exists(markerPath) || !File.Exists(nupkgPath))
        {
            return false;
        }

        string[] lines = File.ReadAllLines(markerPath);
        // Example: a marker holding '2.0.0' and hash H is reused for version 2.0.0 when the nupkg
        // hashes to H, while a re-published 2.0.0 with another hash fails the second comparison.
        // The version compares case-insensitively and the base64 hash ordinally, since base64 is
        // case-sensitive.
        return lines.Length >= 2
            && string.Equals(lines[0].Trim(), version, StringComparison.OrdinalIgnoreCase)
            && string.Equals(lines[1].Trim(), PackageHash.ComputeBase64Sha512(nupkgPath), StringComparison.Ordinal);
    }

    private static void WriteLayoutMarker(string blickDirectory, string version, string nupkgPath)
    {
        // Overwrites any earlier marker; the version-then-hash line order must match what
        // LayoutIsCurrent reads.
        File.WriteAllText(
            Path.Combine(blickDirectory, LayoutMarkerName),
            version + Environment.NewLine + PackageHash.ComputeBase64Sha512(nupkgPath));
    }

    /// <summary>
    /// Rebuilds a layout from the files an earlier extraction left: the entry assembly is
    /// '&lt;name&gt;.dll' and an optional static-asset folder '&lt;name&gt;.wwwroot' sits beside
    /// it. WrittenFiles stays null because the reuse path never consults it.
    /// </summary>
    private static BlickLayout? ExistingLayout(string assemblyName, string blickDirectory)
    {
        string assemblyPath = Path.Combine(blickDirectory, assemblyName + ".dll");
        if (!File.Exists(assemblyPath))
        {
            return null;
        }

        string wwwRoot = Path.Combine(blickDirectory, assemblyName + ".wwwroot");
        return new BlickLayout(
            assemblyName,
            assemblyPath,
            Directory.Exists(wwwRoot) ? wwwRoot : null,
            WrittenFiles: null);
    }

    private LoadedBlick? LoadBlick(BlickLayout layout, string blickID, string version, IErrorLogger logger, IReadOnlySet<string> sharedPlatformAssemblies, IReadOnlySet<string> privateOverrides)
    {
        WarnOnUnreachableBundledReferences(layout, sharedPlatformAssemblies, privateOverrides, logger);
        // A new context is created for every load, so two Blicks never share one; the contract
        // name, shared set and overrides are handed to it.
        var context = new BlickLoadContext(layout.AssemblyPath, _contractAssemblyName, sharedPlatformAssemblies, privateOverrides);
        Assembly assembly = context.LoadFromAssemblyPath(layout.AssemblyPath);

        // Only the first qualifying type is instantiated; FindBlickTypes is lazy, so enumeration
        // stops there and any further IBlick types in the assembly are ignored.
        foreach (Type type in FindBlickTypes(assembly, logger))
        {
            var blick = (IBlick)Activator.CreateInstance(type)!;
            return new LoadedBlick(blick, assembly, version, context, blickID, layout.WwwrootPath);
        }

        // Reached when no type qualifies; ResolveAndLoad then records the entry as Missing.
        logger.AddToErrorLog($"[BlickResolver] Assembly '{layout.AssemblyName}' contains no public IBlick implementation — skipping.");
        return null;
    }

    /// <summary>Warns when BlickLoadContext will never reach a bundled copy of one of this Blick's own
    /// referenced assemblies.</summary>
    private void WarnOnUnreachableBundledReferences(
        BlickLayout layout,
        IReadOnlySet<string> sharedPlatformAssemblies,
        IReadOnlySet<string> privateOverrides,
        IErrorLogger logger)
    {
        // The preflight inspects the folder holding the entry assembly; its findings are logged as
        // warnings only and never stop the load.
        string? dllFolder = Path.GetDirectoryName(Path.GetFullPath(layout.AssemblyPath));
        foreach (BundledAssemblyGap gap in BundledAssemblyPreflight.Validate(layout.AssemblyName, dllFolder, sharedPlatformAssemblies, privateOverrides, _contractAssemblyName))
        {
            logger.AddWarningToErrorLog($"[Bundled] {gap.Remediation}");
        }
    }

    private static IEnumerable<Type> FindBlickTypes(Assembly assembly, IErrorLogger logger)
    {
        Type[] types;
        try
        {
            // GetTypes fails when some types cannot be loaded; the exception's Types array then
            // holds the types that did load, with nulls for the rest.
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException rtlEx)
        {
            logger.AddToErrorLog(rtlEx, $"[BlickResolver] Partial type load for '{assembly.GetName().Name}'; using the types that did load.");
            types = rtlEx.Types.Where(type => type is not null).ToArray()!;
        }

        // GetConstructor(Type.EmptyTypes) finds only a public parameterless instance constructor,
        // which ensures Activator.CreateInstance in LoadBlick has one to call. The filter is
        // deferred and runs inside the caller's loop.
        return types.Where(type => type is not null
            && !type.IsAbstract
            && !type.IsInterface
            && typeof(IBlick).IsAssignableFrom(type)
            && type.GetConstructor(Type.EmptyTypes) is not null);
    }
}
