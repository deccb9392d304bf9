/*
 * Maps the Blicks admin page and the POST routes behind it, which edit a working selection, save
 * it, and accept shared-package changes followed by a Shell restart. The working selection lives
 * only in the `pending` query or form value: each POST decodes it, changes or checks it, and
 * answers with a 302 redirect to the page (a GET) carrying `pending`, `expand` and result keys.
 * Every assign, save and accept step reruns the preflight through BlickSelectionEvaluator on the
 * server before anything changes. Which routes are mapped is decided once, at mapping time, from
 * the options and the registered services.
 */
using TELTATRO.Blicks.Admin.UI.Components;
using TELTATRO.Blicks.Admin.UI.Configuration;
using TELTATRO.Blicks.Admin.UI.Preflight;
using TELTATRO.Blicks.Admin.UI.Registry;
using TELTATRO.Blicks.Admin.UI.Restart;
using TELTATRO.Blicks.Admin.UI.Selection;
using TELTATRO.Blicks.Admin.UI.SharedPackages;
using TELTATRO.Blicks.Contracts.Registry.Classification;
using TELTATRO.Blicks.Resolver.Manifest;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace TELTATRO.Blicks.Admin.UI;

/// <summary>
/// Endpoint registration for the Blicks admin/provisioning UI. Owns the single
/// rendering path (<see cref="MapBlicksAdmin"/>) and the write path for the selection set.
/// </summary>
public static class BlicksAdminEndpointRouteBuilderExtensions
{
    /// <summary>Pattern of the Blicks admin UI page.</summary>
    public const string RoutePattern = "/_blicks/admin";

    /// <summary>Mutates the in-progress pending selection (add or remove) without persisting.</summary>
    public const string WorkingRoutePattern = "/_blicks/admin/working";

    /// <summary>Discards the in-progress pending selection.</summary>
    public const string DiscardRoutePattern = "/_blicks/admin/discard";

    /// <summary>Saves the pending selection.</summary>
    public const string SaveRoutePattern = "/_blicks/admin/save";

    /// <summary>Applies the operator-accepted shared-package changes then restarts the Shell.</summary>
    public const string AcceptSharedPackagesRoutePattern = "/_blicks/admin/accept-shared-packages";

    /// <summary>
    /// Maps the Blicks admin page and registers the single rendering path plus the
    /// write path. Returns <c>null</c> when
    /// <see cref="BlicksAdminOptions.Enabled"/> is <c>false</c>.
    /// </summary>
    public static IEndpointConventionBuilder? MapBlicksAdmin(
        this IEndpointRouteBuilder endpoints)
    {
        // Options are read once when routes are mapped, so changing Enabled afterwards neither
        // adds nor removes routes.
        var options = endpoints.ServiceProvider.GetRequiredService<IOptions<BlicksAdminOptions>>().Value;
        if (!options.Enabled)
        {
            // Returning null maps nothing at all, the write routes included, so callers must
            // handle a null builder.
            return null;
        }

        // Only this GET page's builder is returned, so conventions a caller chains onto the result
        // reach the page and not the POST routes below.
        var entry = endpoints.MapGet(
                RoutePattern,
                () => new RazorComponentResult<AdminPage>())
            .RequireAuthorization("BlicksAdmin");

        // The write path is wired only when the selection commands are registered.
        if (endpoints.ServiceProvider.GetService<IBlickSelectionCommands>() is not null)
        {
            // The check uses the root provider at mapping time, while each handler resolves its
            // services per request from its parameter list.
            MapWriteEndpoints(endpoints);
        }

        // The shared-packages Accept+Restart endpoint needs the acceptance commands.
        if (endpoints.ServiceProvider.GetService<ISharedPackageAcceptanceCommands>() is not null)
        {
            // Without acceptance commands the page still renders, but posts to the accept route
            // match no endpoint.
            MapAcceptSharedPackagesEndpoint(endpoints);
        }

        return entry;
    }

    /// <summary>
    /// Renders the carried expand state as the query-string suffix (URL-escaped) shared by every
    /// state-preserving redirect. Empty when nothing is expanded, keeping the default URL unchanged.
    /// </summary>
    private static string ExpandQuery(string? expand)
    {
        // An empty result yields "" so the URL stays as it was; otherwise the suffix starts with
        // '&' because every caller puts it after `?pending=...`.
        var expanded = CatalogExpansionState.Decode(expand);
        return expanded.Count == 0
            ? ""
            : "&expand=" + Uri.EscapeDataString(CatalogExpansionState.Encode(expanded));
    }

    /// <summary>
    /// All three write routes need the BlicksAdmin policy and end in non-permanent redirects with
    /// preserveMethod false, so the browser comes back with a GET and a refresh does not repost the
    /// form.
    /// </summary>
    private static void MapWriteEndpoints(IEndpointRouteBuilder endpoints)
    {
        endpoints.MapPost(
                WorkingRoutePattern,
                async (
                    [FromForm] string? action,
                    [FromForm] string? blickId,
                    [FromForm] string? version,
                    [FromForm] string? pending,
                    [FromForm] string? expand,
                    HttpContext httpContext,
                    IBlickRegistryReadClient registryClient,
                    IBlickSelectionPreflight preflightChecker,
                    IOptions<BlicksAdminOptions> options) =>
                {
                    // The working selection comes only from the form; nothing is stored on the
                    // server between edits.
                    var working = WorkingSelectionCodec.Decode(pending);
                    // Stays empty when the preflight outcome is OK, so the redirect then carries
                    // no assign result.
                    var carriedPreflight = "";

                    // The action is compared case-insensitively, so "Assign" and "ASSIGN" both
                    // take this branch.
                    if (string.Equals(action, "assign", StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.IsNullOrWhiteSpace(blickId) || string.IsNullOrWhiteSpace(version))
                        {
                            return Results.BadRequest("blickId and version are required to assign.");
                        }

                        // Validation runs after the blank checks and before any registry call, so
                        // a malformed id never reaches the registry client.
                        if (!BlickIdentity.IsValidBlickID(blickId) || !BlickIdentity.IsValidVersion(version))
                        {
                            return Results.BadRequest("Invalid blickId or version.");
                        }

                        // Preflight happens here, server-side - never client-side, never in the page.
                        var lookup = await registryClient.Blick(blickId, httpContext.RequestAborted);
                        var preflight = await BlickSelectionEvaluator.Evaluate(
                            blickId,
                            version,
                            lookup,
                            preflightChecker,
                            options.Value.AllowCandidateSelections,
                            true,
                            httpContext.RequestAborted);

                        // A non-applicable result is carried forward so the page
                        // can render it off the query string.
                        if (preflight.Outcome != PreflightOutcome.OK)
                        {
                            // blickId, candidateVersion and the encoded result are each escaped
                            // because they become query values that the page reads back.
                            carriedPreflight =
                                $"&blickId={Uri.EscapeDataString(blickId)}"
                                + $"&candidateVersion={Uri.EscapeDataString(version)}"
                                + $"&assignResult={Uri.EscapeDataString(
                                    PreflightResultCodec.Encode(preflight))}";
                        }

                        // Only a refusal leaves the working selection unchanged; other non-OK
                        // outcomes, such as Unverifiable, still make the assignment and also carry
                        // their result forward.
                        if (preflight.Outcome == PreflightOutcome.WouldBeRefused)
                        {
                            return Results.Redirect(
                                $"{RoutePattern}?pending={Uri.EscapeDataString(
                                    WorkingSelectionCodec.Encode(working))}"
                                + ExpandQuery(expand) + carriedPreflight,
                                permanent: false, preserveMethod: false);
                        }

                        working.RemoveAll(entry =>
                            string.Equals(entry.BlickID, blickId, StringComparison.OrdinalIgnoreCase));
                        working.Add(new DesiredBlickSelectionEntry(blickId, version));
                    }
                    else if (string.Equals(action, "remove", StringComparison.OrdinalIgnoreCase))
                    {
                        // A remove needs only the id; any posted version is ignored.
                        if (string.IsNullOrWhiteSpace(blickId))
                        {
                            return Results.BadRequest("blickId is required to remove.");
                        }

                        // No version to validate on remove - removal is by identity alone.
                        if (!BlickIdentity.IsValidBlickID(blickId))
                        {
                            return Results.BadRequest("Invalid blickId.");
                        }

                        // Removing an id that is not in the selection is not an error; the
                        // redirect just re-encodes the same list.
                        working.RemoveAll(entry =>
                            string.Equals(entry.BlickID, blickId, StringComparison.OrdinalIgnoreCase));
                    }
                    else
                    {
                        // A missing or unknown action returns 400 and does not redirect, so the
                        // pending state is not sent back to the page.
                        return Results.BadRequest("action must be 'assign' or 'remove'.");
                    }

                    // The selection is re-encoded after the change, and carriedPreflight is
                    // appended, so a non-refused warning is shown next to the updated list.
                    return Results.Redirect(
                        $"{RoutePattern}?pending={Uri.EscapeDataString(
                            WorkingSelectionCodec.Encode(working))}"
                        + ExpandQuery(expand) + carriedPreflight,
                        permanent: false, preserveMethod: false);
                })
            .RequireAuthorization("BlicksAdmin");

        // The redirect goes to the bare page URL with no pending or expand value, which is how the
        // working selection is dropped.
        endpoints.MapPost(
                DiscardRoutePattern,
                ([FromForm] string? pending) =>
                {
                    // Discards the in-progress selection without writing anywhere.
                    return Results.Redirect(RoutePattern, permanent: false, preserveMethod: false);
                })
            .RequireAuthorization("BlicksAdmin");

        // Save order: reject an empty selection, preflight the changed entries, call Save, then
        // mark success. Any earlier exit returns before anything is written.
        endpoints.MapPost(
                SaveRoutePattern,
                async (
                    [FromForm] string? pending,
                    [FromForm] string? expand,
                    HttpContext httpContext,
                    ICurrentBlickSelection currentSelection,
                    IBlickRegistryReadClient registryClient,
                    IBlickSelectionPreflight preflightChecker,
                    IBlickSelectionCommands commands,
                    IOptions<BlicksAdminOptions> options,
                    SaveSucceededMarker saveSucceededMarker) =>
                {
                    // The selection is decoded and re-encoded once, and every redirect below
                    // reuses that escaped value, so the operator's working list survives both a
                    // blocked and a failed save.
                    var desired = WorkingSelectionCodec.Decode(pending);
                    var encodedPending = Uri.EscapeDataString(WorkingSelectionCodec.Encode(desired));
                    var expandQuery = ExpandQuery(expand);
                    var cancellationToken = httpContext.RequestAborted;
                    // The round-trip "O" format contains colons, so it is escaped; using it as the
                    // value of saved or saveBlocked makes each outcome URL distinct.
                    var nowUtc = Uri.EscapeDataString(DateTime.UtcNow.ToString("O"));

                    // An empty selection is blocked before any registry call, with
                    // saveBlockedReason=empty; a preflight refusal further down sets saveBlocked
                    // with no reason key.
                    if (desired.Count == 0)
                    {
                        return Results.Redirect(
                            $"{RoutePattern}?pending={encodedPending}&saveBlocked={nowUtc}&saveBlockedReason=empty"
                            + expandQuery,
                            permanent: false, preserveMethod: false);
                    }

                    // Preflight runs server-side at save time. Every entry whose planned pin is
                    // not already the running pin is preflighted: WouldBeRefused blocks the save;
                    // Unverifiable entries are reported alongside the success.
                    var running = await currentSelection.Current(cancellationToken);
                    var toPreflight = desired.Where(entry => !running.Any(
                            runningEntry => string.Equals(
                                    runningEntry.BlickID, entry.BlickID, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(
                                    runningEntry.PinnedVersion, entry.Version, StringComparison.Ordinal)))
                        .ToList();
                    // Collects ids only; the redirect lists them comma-joined under
                    // `unverifiable`.
                    var unverifiableIds = new List<string>();
                    foreach (var entry in toPreflight)
                    {
                        var lookup = await registryClient.Blick(entry.BlickID, cancellationToken);
                        var preflight = await BlickSelectionEvaluator.Evaluate(
                            entry.BlickID,
                            entry.Version,
                            lookup,
                            preflightChecker,
                            options.Value.AllowCandidateSelections,
                            true,
                            cancellationToken);
                        // The first refused entry ends the loop and blocks the save, so later
                        // entries are not evaluated and nothing is written.
                        if (preflight.Outcome == PreflightOutcome.WouldBeRefused)
                        {
                            return Results.Redirect(
                                $"{RoutePattern}?pending={encodedPending}&saveBlocked={nowUtc}" + expandQuery,
                                permanent: false, preserveMethod: false);
                        }

                        if (preflight.Outcome == PreflightOutcome.Unverifiable)
                        {
                            unverifiableIds.Add(entry.BlickID);
                        }
                    }

                    // Save-context attribution: the authenticated account name, or no
                    // attribution, and the running selection serialized.
                    var savedBy = httpContext.User.Identity?.IsAuthenticated == true
                        ? httpContext.User.Identity.Name
                        : null;
                    // The running selection is captured before Save and mapped into desired-entry
                    // form, so the save context records what was replaced.
                    var previousSelection = WorkingSelectionCodec.Encode(running
                        .Select(entry => new DesiredBlickSelectionEntry(entry.BlickID, entry.PinnedVersion)));

                    // Save is reached only once no entry was refused; Unverifiable entries do not
                    // stop it.
                    var result = await commands.Save(
                        desired,
                        new SaveContext(savedBy, previousSelection),
                        cancellationToken);

                    // The failure redirect keeps the pending list, so the operator can retry
                    // without rebuilding it.
                    if (!result.Succeeded)
                    {
                        // The value is a fixed operator-facing message, never result.Error itself.
                        var errorCode = Uri.EscapeDataString(OperatorFacingSaveError(result.Error));
                        return Results.Redirect(
                            $"{RoutePattern}?pending={encodedPending}&saveError={errorCode}"
                            + expandQuery,
                            permanent: false, preserveMethod: false);
                    }

                    // The marker is set only after a successful Save and before the redirect is
                    // built.
                    saveSucceededMarker.MarkSucceeded();
                    // With no unverifiable entries no key is added; with ids X and Y the suffix is
                    // `&unverifiable=X%2CY`, because the comma is escaped too.
                    var unverifiableQuery = unverifiableIds.Count == 0
                        ? ""
                        : "&unverifiable="
                          + Uri.EscapeDataString(string.Join(',', unverifiableIds));
                    return Results.Redirect(
                        $"{RoutePattern}?pending={encodedPending}&saved={nowUtc}{unverifiableQuery}"
                        + expandQuery,
                        permanent: false, preserveMethod: false);
                })
            .RequireAuthorization("BlicksAdmin");
    }

    /// <summary>
    /// Runs the DependencyMismatch re-check, then shared-package acceptance, then an optional Shell
    /// restart, reporting each outcome on the redirect.
    /// </summary>
    private static void MapAcceptSharedPackagesEndpoint(IEndpointRouteBuilder endpoints)
    {
        // Resolved once at mapping time; when no restart command is registered, acceptance still
        // runs and the redirect has neither shellRestarted nor shellRestartError.
        var restartCommand = endpoints.ServiceProvider.GetService<IShellRestartCommand>();

        endpoints.MapPost(
                AcceptSharedPackagesRoutePattern,
                async (
                    [FromForm] string? blickId,
                    [FromForm] string? version,
                    [FromForm] string? pending,
                    [FromForm] string? expand,
                    HttpContext httpContext,
                    IBlickRegistryReadClient registryClient,
                    IBlickSelectionPreflight preflightChecker,
                    ISharedPackageAcceptanceCommands acceptanceCommands,
                    IOptions<BlicksAdminOptions> options) =>
                {
                    // Both values are required even though only the re-check uses them; nothing is
                    // accepted without a specific target.
                    if (string.IsNullOrWhiteSpace(blickId) || string.IsNullOrWhiteSpace(version))
                    {
                        return Results.BadRequest("blickId and version are required.");
                    }

                    if (!BlickIdentity.IsValidBlickID(blickId) || !BlickIdentity.IsValidVersion(version))
                    {
                        return Results.BadRequest("Invalid blickId or version.");
                    }

                    var cancellationToken = httpContext.RequestAborted;
                    var expandQuery = ExpandQuery(expand);
                    // The target goes on every redirect below, so the page can show the result
                    // against the same blick and version.
                    var carriedTarget =
                        $"&blickId={Uri.EscapeDataString(blickId)}"
                        + $"&candidateVersion={Uri.EscapeDataString(version)}";

                    // The operator's planned selection is re-preflighted here, server-side: the
                    // authoritative DependencyMismatch (with its shared-package mismatch data)
                    // is recomputed rather than trusted from the form. Nothing is written
                    // unless the re-check reproduces exactly that reason.
                    var lookup = await registryClient.Blick(blickId, cancellationToken);
                    // The mismatch data used below comes from this fresh evaluation, never from
                    // the posted form.
                    var preflight = await BlickSelectionEvaluator.Evaluate(
                        blickId,
                        version,
                        lookup,
                        preflightChecker,
                        options.Value.AllowCandidateSelections,
                        true,
                        cancellationToken);
                    // The encoded preflight result is attached whether or not acceptance goes
                    // ahead.
                    var carriedResult = "&assignResult=" + Uri.EscapeDataString(
                        PreflightResultCodec.Encode(preflight));

                    // Any outcome other than a refusal for DependencyMismatch, including OK,
                    // redirects without calling Accept or Restart.
                    if (preflight.Outcome != PreflightOutcome.WouldBeRefused
                        || preflight.Reason != PreflightRefusalReason.DependencyMismatch)
                    {
                        return Results.Redirect(
                            $"{RoutePattern}?pending={Uri.EscapeDataString(pending ?? "")}"
                            + expandQuery + carriedTarget + carriedResult,
                            permanent: false, preserveMethod: false);
                    }

                    // Mismatches whose required range gives no floor are dropped. With three
                    // mismatches and one unresolvable range, two packages are accepted and the
                    // redirect reports sharedPackagesAccepted=2.
                    var packages = preflight.Mismatches
                        .Select(mismatch => (
                            mismatch.PackageID,
                            Floor: SyncShellManifest.ResolveFloor(mismatch.RequiredRange)))
                        .Where(resolved => resolved.Floor is not null)
                        .Select(resolved => new ResolvedSharedPackage(resolved.PackageID, resolved.Floor!))
                        .ToList();

                    // Shared-package acceptance first, then the Shell restart. A failed
                    // acceptance stops before the restart; a failed restart after a successful
                    // acceptance is reported.
                    var acceptance = await acceptanceCommands.Accept(packages, cancellationToken);
                    string outcomeQuery;
                    // A failed acceptance skips the restart entirely, so only the accept error is
                    // reported.
                    if (!acceptance.Success)
                    {
                        outcomeQuery = "&sharedPackagesAcceptError="
                            + Uri.EscapeDataString(OperatorFacingAcceptError(acceptance.Error));
                    }
                    else
                    {
                        // The count is taken from the filtered list, not from the number of
                        // mismatches.
                        outcomeQuery = $"&sharedPackagesAccepted={packages.Count}";
                        if (restartCommand is not null)
                        {
                            var restart = await restartCommand.Restart(cancellationToken);
                            // The restart outcome is appended after the accepted count, so a
                            // failed restart still shows that the acceptance succeeded.
                            outcomeQuery += restart.Success
                                ? "&shellRestarted=1"
                                : "&shellRestartError="
                                  + Uri.EscapeDataString(OperatorFacingRestartError(restart.Error));
                        }
                    }

                    // Here `pending` is the raw form value escaped as it is, not decoded and
                    // re-encoded as on the working and save routes; a missing value becomes an
                    // empty `pending=`.
                    return Results.Redirect(
                        $"{RoutePattern}?pending={Uri.EscapeDataString(pending ?? "")}"
                        + expandQuery + carriedTarget + carriedResult + outcomeQuery,
                        permanent: false, preserveMethod: false);
                })
            .RequireAuthorization("BlicksAdmin");
    }

    // Operator-facing, fixed wording. Never the raw result.Error.
    private static string OperatorFacingSaveError(string? error) =>
        string.IsNullOrWhiteSpace(error)
            ? "could not save the selection — no detail was reported; see the server log."
            : "could not save the selection — see the server log for details.";

    /// <summary>
    /// As with the other two messages, the error only picks between two fixed wordings and never
    /// appears in the URL.
    /// </summary>
    private static string OperatorFacingAcceptError(string? error) =>
        string.IsNullOrWhiteSpace(error)
            ? "could not apply the shared-package changes — no detail was reported; see "
              + "the server log."
            : "could not apply the shared-package changes — see the server log for details.";

    // Wording carries no server-local path or executor detail.
    private static string OperatorFacingRestartError(string? error) =>
        string.IsNullOrWhiteSpace(error)
            ? "the changes were applied but the Shell restart failed — no detail was "
              + "reported; see the server log."
            : "the changes were applied but the Shell restart failed — see the server log "
              + "for details.";
}
