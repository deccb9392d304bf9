/*
 * Renders a Blazor section that turns a preflight's shared-package mismatches into a pasteable
 * .csproj block, followed by either an accept form, an outcome note or an error, depending on the
 * parameters. Each mismatch's required range is reduced to a floor version. Mismatches with no
 * floor are skipped, and if none remain nothing is rendered. The form posts the blick ID, version
 * and two encoded state strings to the accept endpoint, and the outcome comes back on a later
 * render through AcceptedCount, AcceptError and the restart parameters.
 */
using TELTATRO.Blicks.Admin.UI.Preflight;
using TELTATRO.Blicks.Resolver.Manifest;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace TELTATRO.Blicks.Admin.UI.Components;

public class SharedPackagesAcceptanceSection : ComponentBase
{
    /// <summary>
    /// Its Mismatches drive everything this component renders, so it must be set before the first
    /// render; Packages dereferences it directly.
    /// </summary>
    [Parameter, EditorRequired] public PreflightResult Result { get; set; } = null!;
    [Parameter, EditorRequired] public string BlickID { get; set; } = "";
    [Parameter, EditorRequired] public string Version { get; set; } = "";
    /// <summary>
    /// EncodedWorking and EncodedExpandState are passed through unchanged as the hidden "pending"
    /// and "expand" form fields.
    /// </summary>
    [Parameter, EditorRequired] public string EncodedWorking { get; set; } = "";
    [Parameter, EditorRequired] public string EncodedExpandState { get; set; } = "";
    [Parameter] public bool CommandsAvailable { get; set; }
    [Parameter] public bool RestartAvailable { get; set; }
    /// <summary>
    /// A non-null value means an accept has already run; it outranks AcceptError and hides the
    /// form.
    /// </summary>
    [Parameter] public int? AcceptedCount { get; set; }
    [Parameter] public string? AcceptError { get; set; }
    /// <summary>
    /// Read only when AcceptedCount is set; ShellRestarted outranks ShellRestartError.
    /// </summary>
    [Parameter] public bool ShellRestarted { get; set; }
    [Parameter] public string? ShellRestartError { get; set; }

    /// <summary>
    /// Rebuilt on every access: each mismatch's RequiredRange is reduced to a floor version and
    /// mismatches with no floor are dropped, so three mismatches with one unresolvable range give
    /// two packages.
    /// </summary>
    private List<ResolvedSharedPackage> Packages =>
        Result.Mismatches
            .Select(mismatch => (mismatch.PackageID, Version: SyncShellManifest.ResolveFloor(mismatch.RequiredRange)))
            .Where(resolved => resolved.Version is not null)
            .Select(resolved => new ResolvedSharedPackage(resolved.PackageID, resolved.Version!))
            .ToList();

    /// <summary>
    /// Built from the same filtered list as the count in the label, so the block and the count
    /// always describe the same packages.
    /// </summary>
    private string CsprojBlock => SyncShellManifest.FormatAsCsprojBlock(Packages);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no resolvable packages the component emits nothing, not even the wrapper div.
        if (Packages.Count == 0)
        {
            return;
        }

        // Sequence numbers are fixed per call site so the renderer can diff output between
        // renders; each conditional branch below uses its own distinct range.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "shared-packages-acceptance");

        builder.OpenElement(2, "p");
        builder.AddAttribute(3, "class", "shared-packages-acceptance-label");
        builder.AddContent(4, "Accept ");
        builder.AddContent(5, Packages.Count);
        builder.AddContent(6, " shared package");
        // A count of 1 reads "shared package" and a count of 2 reads "shared packages".
        builder.AddContent(7, Packages.Count == 1 ? "" : "s");
        builder.AddMarkupContent(8, " — paste into the Shell's .csproj:");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n        ");

        builder.OpenElement(10, "pre");
        builder.AddAttribute(11, "class", "shared-packages-acceptance-block");
        builder.OpenElement(12, "code");
        builder.AddContent(13, CsprojBlock);
        builder.CloseElement();
        builder.CloseElement();

        // The three outcomes are exclusive and checked in order: a completed accept, then an
        // accept error, then the form, which also needs CommandsAvailable; if none applies, only
        // the label and block are shown.
        if (AcceptedCount is int accepted)
        {
            builder.OpenElement(14, "p");
            builder.AddAttribute(15, "class", "shared-packages-accepted-note");
            builder.AddAttribute(16, "role", "status");
            builder.AddContent(17, "Applied ");
            builder.AddContent(18, accepted);
            builder.AddContent(19, " package");
            builder.AddContent(20, accepted == 1 ? "" : "s");
            builder.AddContent(21, " to the Shell's .csproj and its Blicks:SharedPlatform config.");
            builder.CloseElement();

            // A restart success note wins over a restart error; with neither, the user is told to
            // restart the Shell by hand.
            if (ShellRestarted)
            {
                builder.AddMarkupContent(22, "<p class=\"shared-packages-accepted-note\" role=\"status\">Rebuilding and restarting the Shell now — this recompiles the project, so it can take a minute or more; reload this page once it's back up.</p>");
            }
            else if (ShellRestartError is string restartError)
            {
                builder.OpenElement(23, "p");
                builder.AddAttribute(24, "class", "shared-packages-accept-error-note");
                builder.AddAttribute(25, "role", "alert");
                builder.AddContent(26, "The automatic rebuild/restart failed: ");
                builder.AddContent(27, restartError);
                builder.AddMarkupContent(28, " — restart the Shell manually to load the new manifest.");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(29, "<p class=\"shared-packages-acceptance-hint\">Restart the Shell to load the new manifest.</p>");
            }
        }
        else if (AcceptError is string acceptError)
        {
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "class", "shared-packages-accept-error-note");
            builder.AddAttribute(32, "role", "alert");
            builder.AddContent(33, "Accept failed: ");
            builder.AddContent(34, acceptError);
            builder.CloseElement();
        }
        else if (CommandsAvailable)
        {
            // A plain HTML POST to the accept route rather than a Blazor event handler; the
            // AntiforgeryToken component adds the token field the post carries.
            builder.OpenElement(35, "form");
            builder.AddAttribute(36, "method", "post");
            builder.AddAttribute(37, "action", BlicksAdminEndpointRouteBuilderExtensions.AcceptSharedPackagesRoutePattern);
            builder.AddAttribute(38, "class", "accept-shared-packages-form");
            builder.OpenComponent<AntiforgeryToken>(39);
            builder.CloseComponent();
            builder.AddMarkupContent(40, "\n                ");

            builder.OpenElement(41, "input");
            builder.AddAttribute(42, "type", "hidden");
            builder.AddAttribute(43, "name", "blickId");
            builder.AddAttribute(44, "value", BlickID);
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n                ");

            builder.OpenElement(46, "input");
            builder.AddAttribute(47, "type", "hidden");
            builder.AddAttribute(48, "name", "version");
            builder.AddAttribute(49, "value", Version);
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n                ");

            // The encoded strings are echoed back verbatim; this component neither decodes nor
            // checks them.
            builder.OpenElement(51, "input");
            builder.AddAttribute(52, "type", "hidden");
            builder.AddAttribute(53, "name", "pending");
            builder.AddAttribute(54, "value", EncodedWorking);
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n                ");

            builder.OpenElement(56, "input");
            builder.AddAttribute(57, "type", "hidden");
            builder.AddAttribute(58, "name", "expand");
            builder.AddAttribute(59, "value", EncodedExpandState);
            builder.CloseElement();
            builder.AddMarkupContent(60, "\n                ");

            builder.OpenElement(61, "button");
            builder.AddAttribute(62, "type", "submit");
            builder.AddAttribute(63, "class", "accept-shared-packages-button");
            builder.AddMarkupContent(64, "Accept — write to Shell's .csproj &amp; config");
            // AddContent HTML-encodes its text, so a raw "&" is correct here, whereas the markup
            // string on the line above must spell it "&amp;".
            builder.AddContent(65, RestartAvailable ? " & rebuild/restart" : "");
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(66, "\n            ");

            builder.OpenElement(67, "p");
            builder.AddAttribute(68, "class", "shared-packages-acceptance-hint");
            // The hint wording follows RestartAvailable so that it matches what the button label
            // promises.
            builder.AddContent(69, RestartAvailable
                ? "Also rebuilds and restarts the Shell automatically once the files are written — a new package reference only takes effect after a real rebuild, not just a restart."
                : "Still requires a Shell rebuild + restart to take effect — this only writes the files.");
            builder.CloseElement();
        }

        // Closes the wrapper div opened at the top; every branch above closes its own elements
        // first, so this nesting holds.
        builder.CloseElement();
    }
}
