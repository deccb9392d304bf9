namespace TELTATRO.Blicks.Admin.UI.Selection;

/// <summary>
/// The host's write side for the selection. Registering it is what makes MapBlicksAdmin map the
/// page's write routes.
/// </summary>
public interface IBlickSelectionCommands
{
    /// <summary>Stores <paramref name="desired"/> as the Shell's selection.</summary>
    Task<BlickSelectionSaveResult> Save(IReadOnlyList<DesiredBlickSelectionEntry> desired, SaveContext context, CancellationToken cancellationToken = default);
}

/// <summary>Whether a save was stored, and the host's own reason when it was not.</summary>
public sealed record BlickSelectionSaveResult(bool Succeeded, string? Error);
