namespace TELTATRO.Blicks.Admin.UI.Preflight;

/// <summary>The server-side check of a candidate version before it may join the selection.</summary>
public interface IBlickSelectionPreflight
{
    Task<PreflightResult> Evaluate(string blickID, string candidateVersion, bool includeDeliverability = true, CancellationToken cancellationToken = default);
}
